/*
 * Carries a SectorGenerationMode as Value, passed through unchanged; the private constructor
 * leaves Create as the only way to build instances.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class SectorGenerationModeMessage : ValueChangedMessage<SectorGenerationMode>
{
    private SectorGenerationModeMessage(SectorGenerationMode sectorGenerationMode) : base(sectorGenerationMode)
    {
    }

    public static SectorGenerationModeMessage Create(SectorGenerationMode sectorGenerationMode)
    {
        return new(sectorGenerationMode);
    }
}
