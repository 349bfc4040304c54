  /*
   * Holds one map point: its position in minutes, an opacity that defaults to fully opaque, a
   * padding flag and two acceleration readings.
   */
  namespace CircuitToolsV3.Implementations.Classes {
      public class TrackMapPoint {
          public double Latitude { get; set; }    // minutes
          public double Longitude { get; set; }   // minutes
          public double Opacity { get; set; } = 1.0;
          public bool IsPadding { get; set; }
  
          public double LongAcc { get; set; }
          public double ComboG  { get; set; }
      }
  }
