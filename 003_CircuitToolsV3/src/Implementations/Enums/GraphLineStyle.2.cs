/*
 * How graph lines are drawn, smooth or sharp, each with a localised description.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum GraphLineStyle
{
    [LocalizableDescription("GraphLineStyle_Smooth", typeof(Properties.Resources))]
    Smooth,
    [LocalizableDescription("GraphLineStyle_Sharp", typeof(Properties.Resources))]
    Sharp
}
