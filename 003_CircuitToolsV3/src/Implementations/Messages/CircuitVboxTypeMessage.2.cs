using System;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message containing circuit name and vbox type strings
    /// </summary>
    public class CircuitVboxTypeMessage : ValueChangedMessage<(string Circuitname, string VboxFile)>
    {
        private CircuitVboxTypeMessage((string Circuitname, string VboxFile) value)
            : base(value)
        {
        }

        /// <summary>
        /// Creates a new <see cref="CircuitVboxTypeMessage"/> with the input strings
        /// </summary>
        /// <param name="circuitName">The circuit</param>
        /// <param name="vboxType">The VBox Type</param>
        /// <returns>A new <see cref="CircuitVboxTypeMessage"/> instance.</returns>
        public static CircuitVboxTypeMessage Create(string circuitName, string vboxType)
        {
            return new CircuitVboxTypeMessage((circuitName, vboxType));
        }
    }
}
