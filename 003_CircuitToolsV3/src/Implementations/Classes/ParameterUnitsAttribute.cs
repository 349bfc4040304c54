/*
 * Written for this project: marks a maths channel parameter whose value is in the units of a named
 * input channel (the pedal overlap targets are in brake pressure and throttle position units).
 * MathsChannelService links such a parameter to that channel's mapping row.
 */
using System;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.Classes
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ParameterUnitsAttribute : Attribute
    {
        public ParameterUnitsAttribute(NamedChannels sourceChannel)
        {
            this.SourceChannel = sourceChannel;
        }

        /// <summary>
        /// The named channel whose units the parameter takes.
        /// </summary>
        public NamedChannels SourceChannel { get; }
    }
}
