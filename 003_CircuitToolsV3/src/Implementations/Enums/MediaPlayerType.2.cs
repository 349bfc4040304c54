/*
 * Media player back ends to choose between, each with a localised description.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum MediaPlayerType
{
    [LocalizableDescription("MediaPlayerType_VLC", typeof(Properties.Resources))]
    VLC,
    [LocalizableDescription("MediaPlayerType_FFME", typeof(Properties.Resources))]
    FFME
}
