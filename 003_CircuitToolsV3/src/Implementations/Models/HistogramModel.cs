/*
 * Holds the settings for one histogram: the channel, the sources and sectors it covers, the axis
 * orientation, the sort order and the optional binning values. It is a plain property bag that
 * raises no change notifications.
 */
using CircuitToolsV3.Implementations.Enums;
using System.Windows.Controls;

namespace CircuitToolsV3.Implementations.Models
{
    internal class HistogramModel
    {
        public ChannelTypes ChannelType { get; set; }
        public string ChannelName { get; set; } = string.Empty;
        public List<string> Sources { get; set; } = new List<string>();
        public List<int> Sectors { get; set; } = new List<int>();
        public Orientation Orientation { get; set; }
        public HistogramSortOrder SortOrder { get; set; }
        public int? NumberOfRanges { get; set; }
        public double? StartFrom { get; set; }
        public double? Interval { get; set; }
        public bool AbsoluteValues { get; set; }
        public bool IsBusy { get; set; }
    }
}
