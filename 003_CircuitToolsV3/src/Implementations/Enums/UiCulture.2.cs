/*
 * Interface languages, each with a localised description, with English marked Default.
 */
using CircuitToolsV3.Implementations.Classes;
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum UiCulture
{
    [LocalizableDescription("UiLanguage_English", typeof(Properties.Resources))]
    [Default]
    English,
    [LocalizableDescription("UiLanguage_French", typeof(Properties.Resources))]
    French,
    [LocalizableDescription("UiLanguage_German", typeof(Properties.Resources))]
    German,
    [LocalizableDescription("UiLanguage_Italian", typeof(Properties.Resources))]
    Italian,
    [LocalizableDescription("UiLanguage_Portuguese", typeof(Properties.Resources))]
    Portuguese,
    [LocalizableDescription("UiLanguage_Spanish", typeof(Properties.Resources))]
    Spanish,

    /// <summary>
    /// English to Spanish take 0 to 5. Undefined is fixed at 0x4000, so appending a language leaves
    /// Undefined's value unchanged and clear of the others.
    /// </summary>
    Undefined = 0x4000
}
