// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// A gate across the track: the position where it stands (<see cref="LatitudeMinutes"/>,
    /// <see cref="LongitudeMinutes"/>) and an earlier position on the path that leads to it
    /// (<see cref="LatitudeMinutesMinus10"/>, <see cref="LongitudeMinutesMinus10"/>), which gives the
    /// direction of travel. The gate is a line <see cref="GateWidth"/> metres long through the
    /// position, square to the direction of travel, from <see cref="GateStartPoint"/> (left of the
    /// driver) to <see cref="GateEndPoint"/> (right).
    /// </summary>
    public class SplitPoint : ISplitDefinition
    {
        public SplitPoint()
        {
            this.Name = string.Empty;
            this.GateWidth = DefaultGateWidth;
        }

        public SplitPoint(SplitType type, string name, LongitudeMinutes longitudeMinutes, LatitudeMinutes latitudeMinutes, LongitudeMinutes longitudeMinutesMinus10, LatitudeMinutes latitudeMinutesMinus10)
            : this()
        {
            this.Type = type;
            this.Name = name ?? string.Empty;
            this.LongitudeMinutes = longitudeMinutes;
            this.LatitudeMinutes = latitudeMinutes;
            this.LongitudeMinutesMinus10 = longitudeMinutesMinus10;
            this.LatitudeMinutesMinus10 = latitudeMinutesMinus10;
            this.CalculateGate(this.GateWidth);
        }

        /// <summary>Gate width, in metres, given to split points that are not told another.</summary>
        public static double DefaultGateWidth { get; set; } = 25.0;

        public SplitType Type { get; set; }

        public string Name { get; set; }

        public LatitudeMinutes LatitudeMinutes { get; private set; }

        public LongitudeMinutes LongitudeMinutes { get; private set; }

        public LatitudeMinutes LatitudeMinutesMinus10 { get; private set; }

        public LongitudeMinutes LongitudeMinutesMinus10 { get; private set; }

        /// <summary>
        /// The gate's place in a circuit's definition: 1 for the start (start/finish) line, 2 for a
        /// separate finish line, 0 for any other gate.
        /// </summary>
        public int PointNumber => this.Type switch
        {
            SplitType.StartFinish or SplitType.Start or SplitType.StartFinishStartOnly or SplitType.StartFinishLine
                or SplitType.AutoStartFinish or SplitType.CircuitStartFinish or SplitType.StartLoop => 1,
            SplitType.Finish or SplitType.FinishLine or SplitType.StartFinishSeparate => 2,
            _ => 0,
        };

        /// <summary>Gate width in metres.</summary>
        public double GateWidth { get; private set; }

        /// <summary>Left end of the gate, in metres on the plane of <see cref="Earth.ToPlane"/>.</summary>
        public GatePoint GateStartPoint { get; private set; }

        /// <summary>Right end of the gate, in metres on the plane of <see cref="Earth.ToPlane"/>.</summary>
        public GatePoint GateEndPoint { get; private set; }

        /// <summary>Earth-centred position of the gate, set for split points made by <see cref="GetEcefSplitPoint"/>.</summary>
        public Ecef? ReferenceEcef { get; private set; }

        /// <summary>Latitude (radians) along which the gate's plane touches the ellipsoid.</summary>
        internal double ReferenceLatitude => Earth.LatitudeRadians(this.LatitudeMinutes);

        /// <summary>Unit vector (east, north) of the direction of travel through the gate.</summary>
        internal GatePoint Direction { get; private set; }

        /// <summary>The gate's centre on its plane.</summary>
        internal GatePoint Centre { get; private set; }

        /// <summary>
        /// A split point at (latitude, longitude) crossed when coming from (latitudeMinus10,
        /// longitudeMinus10), with its earth-centred reference position set.
        /// </summary>
        public static SplitPoint GetEcefSplitPoint(LatitudeMinutes latitude, LongitudeMinutes longitude, LatitudeMinutes latitudeMinus10, LongitudeMinutes longitudeMinus10, double gateWidth, SplitType type = SplitType.Split, string name = "")
        {
            var splitPoint = new SplitPoint(type, name, longitude, latitude, longitudeMinus10, latitudeMinus10);
            splitPoint.ReferenceEcef = Earth.ToEcef(Earth.LatitudeRadians(latitude), Earth.LongitudeRadians(longitude), 0.0);
            splitPoint.CalculateGate(gateWidth);
            return splitPoint;
        }

        /// <summary>
        /// Reads a line of a data file's lap timing section:
        /// <c>type longitude latitude longitudeMinus10 latitudeMinus10 name…</c>, numbers in minutes
        /// with a dot as decimal separator, the name being the rest of the line. A first word that is
        /// no split type name (e.g. a number) counts as a plain <see cref="SplitType.Split"/> and the
        /// numbers start there. A missing earlier position repeats the gate position.
        /// </summary>
        public static SplitPoint Parse(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                throw new FormatException("An empty line holds no split point.");
            }

            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
            var type = SplitType.Split;
            if (Enum.TryParse(words[0], true, out SplitType parsedType) && !double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                type = parsedType;
                words.RemoveAt(0);
            }

            var numbers = words.TakeWhile(w => double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out _)).Take(4)
                .Select(w => double.Parse(w, NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
            if (numbers.Count < 2)
            {
                throw new FormatException($"A split point line needs a longitude and a latitude: '{line}'.");
            }

            var name = string.Join(" ", words.Skip(numbers.Count));
            var longitudeMinus10 = numbers.Count > 2 ? numbers[2] : numbers[0];
            var latitudeMinus10 = numbers.Count > 3 ? numbers[3] : numbers[1];
            return new SplitPoint(type, name, new LongitudeMinutes(numbers[0]), new LatitudeMinutes(numbers[1]), new LongitudeMinutes(longitudeMinus10), new LatitudeMinutes(latitudeMinus10));
        }

        /// <summary>
        /// Places the gate ends for a width in metres. Without an earlier position (none given, the
        /// same as the gate's, or 0, 0) the direction of travel is taken as north (the gate runs
        /// west to east).
        /// </summary>
        internal void CalculateGate(double gateWidthMetres)
        {
            this.GateWidth = gateWidthMetres;
            var reference = this.ReferenceLatitude;
            var centre = Earth.ToPlane(this.LatitudeMinutes, this.LongitudeMinutes, reference);
            var before = Earth.ToPlane(this.LatitudeMinutesMinus10, this.LongitudeMinutesMinus10, reference);
            var east = centre.East - before.East;
            var north = centre.North - before.North;
            var length = Math.Sqrt((east * east) + (north * north));
            var hasEarlier = this.LatitudeMinutesMinus10 != 0.0 || this.LongitudeMinutesMinus10 != 0.0;
            this.Direction = hasEarlier && length > 1e-6 ? new GatePoint(east / length, north / length) : new GatePoint(0.0, 1.0);
            this.Centre = centre;

            // Left of the direction of travel is the direction turned a quarter anticlockwise.
            var half = gateWidthMetres / 2.0;
            var leftEast = -this.Direction.North;
            var leftNorth = this.Direction.East;
            this.GateStartPoint = new GatePoint(centre.East + (leftEast * half), centre.North + (leftNorth * half));
            this.GateEndPoint = new GatePoint(centre.East - (leftEast * half), centre.North - (leftNorth * half));
        }
    }
}
