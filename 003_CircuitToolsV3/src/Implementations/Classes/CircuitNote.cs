/*
 * Defines saved circuit notes: each is an immutable record placed by latitude and longitude and
 * optionally tied to a sample index, and the metadata wrapper holds the list with a version
 * starting at 1.
 */
using System.Collections.Generic;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// A note saved for a circuit. EndpointLat/EndpointLon is the geographic end of the
/// leader line drawn from the label to the track.
/// </summary>
public sealed record CircuitNote
{
    /// <summary>
    /// Init-only members mean an edited note is a new instance made with a with-expression, which
    /// must replace the old one in the list.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public int? SampleIndex { get; init; }
    public double EndpointLat { get; init; }
    public double EndpointLon { get; init; }
    public string Text { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so a note can be stored with only its leader-line endpoint and no label position.
    /// </summary>
    public double? LabelLat { get; init; }
    public double? LabelLon { get; init; }
}

public sealed class CircuitNotesMetadata
{
    public int Version { get; set; } = 1;
    public List<CircuitNote> Notes { get; set; } = [];
}
