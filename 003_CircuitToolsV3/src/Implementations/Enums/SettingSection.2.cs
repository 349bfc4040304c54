/*
 * Sections of the settings, one for each area: general, laps and sectors, video, chart and track
 * map, each with a localised description.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum SettingSection
{
    [LocalizableDescription("SettingSection_General", typeof(Properties.Resources))]
    General,
    [LocalizableDescription("SettingSection_LapsAndSectors", typeof(Properties.Resources))]
    LapsAndSectors,
    [LocalizableDescription("SettingSection_Video", typeof(Properties.Resources))]
    Video,
    [LocalizableDescription("SettingSection_Chart", typeof(Properties.Resources))]
    Chart,
    [LocalizableDescription("SettingSection_TrackMap", typeof(Properties.Resources))]
    TrackMap
}
