/*
 * Ways to form sectors: none, equal, by speed or user defined, each with a localised description.
 */
using CircuitToolsV3.Implementations.Classes;
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum SectorGenerationMode
{
    [LocalizableDescription("SectorGenerationMode_None", typeof(Properties.Resources))]
    None,
    [LocalizableDescription("SectorGenerationMode_Equal", typeof(Properties.Resources))]
    Equal,
    /// <summary>
    /// MaxSpeed is the member marked with the Default attribute, even though None holds value 0.
    /// </summary>
    [LocalizableDescription("SectorGenerationMode_MaxSpeed", typeof(Properties.Resources))]
    [Default]
    MaxSpeed,
    [LocalizableDescription("SectorGenerationMode_MaxMinSpeed", typeof(Properties.Resources))]
    AccelDecel,
    [LocalizableDescription("SectorGenerationMode_UserDefined", typeof(Properties.Resources))]
    UserDefined
}
