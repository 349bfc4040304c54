using Melmevo.DataTypes;
using Melmevo.Maths;
using System;
using System.Runtime.Versioning;

namespace CircuitToolsV3.Implementations.Classes
{
    [AttributeUsage(AttributeTargets.Method)]
    internal class ChannelKeysAttribute : Attribute
    {
        public ChannelKeysAttribute(params string[] channelKeys)
        {
            ChannelKeys = channelKeys;
        }

        /// <summary>
        /// Gets or sets the collection of channel key strings associated with the method.
        /// </summary>
        public string[] ChannelKeys { get; set; }
    }
}
