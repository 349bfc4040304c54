/*
 * Map providers to choose from, with None as the zero default and each member carrying a localised
 * description key.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum MapProviderType
{
    [LocalizableDescription("MapProvider_None", typeof(Properties.Resources))]
    None,
    [LocalizableDescription("MapProvider_Google", typeof(Properties.Resources))]
    Google,
    [LocalizableDescription("MapProvider_Azure", typeof(Properties.Resources))]
    Bing,
    [LocalizableDescription("MapProvider_Azure", typeof(Properties.Resources))]
    Azure
}
