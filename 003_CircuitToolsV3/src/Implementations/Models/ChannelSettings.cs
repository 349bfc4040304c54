/*
 * A mutable bag of settings describing one channel's type, orientation, ranges, name, sources and
 * sectors.
 */
using System.Windows.Controls;
using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Implementations.Models;

internal class ChannelSettings
{
    #region Public Properties

    public ChannelTypes         ChannelType     { get; set; }
    public Orientation          Orientation     { get; set; }
    /// <summary>
    /// The three range settings are nullable, so null means not set rather than zero.
    /// </summary>
    public int?                 NumberOfRanges  { get; set; }
    public double?              StartFrom       { get; set; }
    public double?              Interval        { get; set; }
    /// <summary>
    /// The name and both lists start out empty rather than null, so callers can add to them without
    /// a null check unless something assigns null later.
    /// </summary>
    public string               ChannelName     { get; set; }       = string.Empty;
    public List<string>         Sources         { get; set; }       = [];
    public List<int>            Sectors         { get; set; }       = [];
    public bool                 AbsoluteValues  { get; set; }
    public bool                 IsBusy          { get; set; }

    #endregion
}
