/*
 * Whether sector times run from the previous sector or from the lap start.
 */
using CircuitToolsV3.Implementations.Classes;
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum SectorTimeFormat
{
    /// <summary>
    /// SectorToSector is both 0 and marked Default.
    /// </summary>
    [Default]
    [LocalizableDescription("SectorTimeFormat_SectorToSector", typeof(Properties.Resources))]
    SectorToSector = 0,

    [LocalizableDescription("SectorTimeFormat_StartToSector", typeof(Properties.Resources))]
    StartToSector = 1,
}
