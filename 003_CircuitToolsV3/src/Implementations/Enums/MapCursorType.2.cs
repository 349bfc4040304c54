/*
 * Cursor styles for the track map, running from None through fixed shapes to Custom, each with a
 * localised description.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum MapCursorType
{
    /// <summary>
    /// None is 0, the enum's default value.
    /// </summary>
    [LocalizableDescription("MapCursorType_None", typeof(Properties.Resources))]
    None,
    [LocalizableDescription("MapCursorType_Dot", typeof(Properties.Resources))]
    Dot,
    [LocalizableDescription("MapCursorType_Cross", typeof(Properties.Resources))]
    Cross,
    [LocalizableDescription("MapCursorType_Rectangle", typeof(Properties.Resources))]
    Rectangle,
    [LocalizableDescription("MapCursorType_Car", typeof(Properties.Resources))]
    Car,
    [LocalizableDescription("MapCursorType_Formula1", typeof(Properties.Resources))]
    Formula1,
    /// <summary>
    /// Custom is the last member, so its value is 6, one more than the five fixed shapes after
    /// None.
    /// </summary>
    [LocalizableDescription("MapCursorType_Custom", typeof(Properties.Resources))]
    Custom
}
