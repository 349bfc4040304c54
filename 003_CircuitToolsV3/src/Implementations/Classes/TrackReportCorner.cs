  /*
   * Describes a numbered track corner with a name, an editable note, an entry position in minutes
   * and an optional label position and sample link. The name, entry position and sample are fixed
   * once the object is created.
   */
  namespace CircuitToolsV3.Implementations.Classes {
      public sealed class TrackReportCorner {
          public int Number { get; set; }
          public string Name { get; init; } = string.Empty;
          /// <summary>Freehand text attached to the turn.</summary>
          public string Note { get; set; } = string.Empty;
          public double EntryLatMinutes { get; init; }
          public double EntryLonMinutes { get; init; }
          /// <summary>Optional placement for the map label (minutes).</summary>
          public double? LabelLat { get; set; }
          /// <summary>
          /// When either label coordinate is null, no label position has been given.
          /// </summary>
          public double? LabelLon { get; set; }
          /// <summary>Source sample this marker points at; null when unknown.</summary>
          public int? SampleIndex { get; init; }
      }
  }
