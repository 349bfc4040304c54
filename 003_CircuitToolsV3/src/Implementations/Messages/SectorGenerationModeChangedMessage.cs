using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages
{
    /// <summary>
    /// Represents a message indicating a change in the selected sector generation mode value.
    /// </summary>
    public class SectorGenerationModeChangedMessage : ValueChangedMessage<SectorGenerationMode>
    {
        private SectorGenerationModeChangedMessage(SectorGenerationMode sectorGenerationMode)
            : base(sectorGenerationMode)
        {
        }

        /// <summary>
        /// Creates a new <see cref="SectorGenerationModeChangedMessage"/> with the input value.
        /// </summary>
        /// <param name="sectorGenerationMode">The desired <see cref="SectorGenerationMode"/> to indicate the desired mode has changed to.</param>
        /// <returns>A new <see cref="SectorGenerationModeChangedMessage"/> instance indicating the SectorGenerationMode has changed value.</returns>
        public static SectorGenerationModeChangedMessage Create(SectorGenerationMode sectorGenerationMode)
        {
            return new SectorGenerationModeChangedMessage(sectorGenerationMode);
        }
    }
}
