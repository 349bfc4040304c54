/*
 * Views that can be picked: sessions, graph, video, map and Reset, each with a localised
 * description.
 */
using Melmevo.Core;

namespace CircuitToolsV3.Implementations.Enums;

public enum Views
{
    /// <summary>
    /// None is 0 and is the one member with no description.
    /// </summary>
    None,
    [LocalizableDescription("Views_Sessions", typeof(Properties.Resources))]
    Sessions,
    [LocalizableDescription("Views_Graph", typeof(Properties.Resources))]
    Graph,
    [LocalizableDescription("Views_Video", typeof(Properties.Resources))]
    Video,
    [LocalizableDescription("Views_Map", typeof(Properties.Resources))]
    Map,
    [LocalizableDescription("Views_Reset", typeof(Properties.Resources))]
    Reset
}
