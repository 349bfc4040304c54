// A replacement written for this project: the outside maths-channel library cannot be had.
namespace Melmevo.MathsChannel
{
    using System;

    /// <summary>Marks a method that calculates built-in maths channels, naming the channel keys it fills.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class MathsChannelCalculationAttribute : Attribute
    {
        public MathsChannelCalculationAttribute(params string[] channelKeys)
        {
            this.ChannelKeys = channelKeys ?? Array.Empty<string>();
        }

        public string[] ChannelKeys { get; }
    }
}
