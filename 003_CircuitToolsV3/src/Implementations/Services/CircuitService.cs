/*
 * Finds circuits near a GPS position in an XML start/finish database kept under the common
 * application data folder. For each matching circuit it builds a model holding its split points
 * and an outline image, which is either rendered from a .cir trace or loaded from a PNG. It also
 * finds the fastest valid sample in a recording, reports the database version, and produces lap
 * timings by passing consecutive samples through the virtual-gate lap timer. Lap timing and
 * outline building both depend on static shared state (Global.Instance splits and gate width, and
 * the BasePoint origin). They temporarily overwrite that state and put the saved values back
 * before returning.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Properties;
using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.DataTypes;
using ParsedData = Melmevo.FileRoutines.MelmevoDataFile.ParsedData;
using Melmevo.LapTiming;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Ellipse = System.Windows.Shapes.Ellipse;
using Point = System.Windows.Point;
using Polyline = System.Windows.Shapes.Polyline;
using Size = System.Windows.Size;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Holds no instance fields, so every result comes from the files on disk, the arguments, and the
/// static Global and BasePoint state that some methods change for a while.
/// </summary>
public class CircuitService : ServiceBase, ICircuitService
{
    /// <summary>
    /// Converts minutes of arc to metres; longitude differences are first multiplied by
    /// BasePoint.Ratio. For example, a latitude difference of 0.1 minutes gives 0.1 × 1853.3404 ≈
    /// 185.3 m.
    /// </summary>
    private const double MetresPerMinute = 1853.3404;

    /// <summary>
    /// The path is rebuilt on every access. The XML file has country elements that contain circuit
    /// elements, and each circuit has splitinfo children.
    /// </summary>
    private static string StartFinishDatabase => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Melmevo",
        "Start Finish DataBase",
        "StartFinishDataBase.xml");

    /// <summary>
    /// Each country has its own subfolder here, and PNG outlines sit in that subfolder's
    /// "pngimages" folder, named after the circuit.
    /// </summary>
    private static string TrackmapDatabase => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Melmevo",
        "DataBaseTrackmapFiles");

    /// <summary>
    /// Each country has its own subfolder here holding "&lt;circuit name&gt;.cir" trace files.
    /// </summary>
    private static string TrackOutlines => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Melmevo",
        "CIR Files");

    /// <inheritdoc cref="ICircuitService.FindIndexOfFastestSample" />
    public int FindIndexOfFastestSample(ParsedData parsedData)
    {
        // Find the earliest index where all channels have
        // good data
        var minIndex = new List<int>
        {
            parsedData.Data.Satellites.FindIndex(s => s > Satellites.Four),
            parsedData.Data.LatitudeMinutes.FindIndex(l => (double)l != 0.0),
            parsedData.Data.LongitudeMinutes.FindIndex(l => (double)l != 0.0)
        }.Max();

        // Max picks the latest of the three first-good indices, so it is negative only when no
        // channel ever qualifies. For example, 3, 7 and 5 give a search start of 7. The count
        // check keeps Skip from producing an empty sequence, which would make Max throw. The
        // search that follows returns the first sample, at or after this start, whose speed
        // matches the maximum within the tolerance.
        if (minIndex < 0 || parsedData.Data.SpeedKilometresPerHour.Count <= minIndex) return -1;

        // Find the max speed that's available
        var maxSpeed = parsedData.Data.SpeedKilometresPerHour.Skip(minIndex).Max();

        // Return the first index where the speed is at the maximum.
        return parsedData.Data.SpeedKilometresPerHour.FindIndex(minIndex, s => Maths.Compare(s, maxSpeed, 0.00000000001) == ValueIs.Equal);
    }

    /// <inheritdoc cref="ICircuitService.GetCircuitsNear" />
    public List<ICircuitModel> GetCircuitsNear(double latitude, double longitude, bool includeCombos = false)
    {
        // The database is read from disk again on every call. When the file is absent the caller
        // gets an empty list, not an exception.
        if (string.IsNullOrEmpty(StartFinishDatabase) || !File.Exists(StartFinishDatabase))
        {
            // If there is not mention of any start/finish.xml file return an empty list.
            return [];
        }

        // Parse the XML and find the circuits within a 10% expansion of the recorded location.
        return XDocument.Load(StartFinishDatabase).Descendants(XName.Get("circuit"))
            .Where(x => (includeCombos || x.Attribute(XName.Get("combo")) == null) && IsNearLocation(x))
            .Select(x =>
            {
                // Each matching circuit element gets its own model instance from the service
                // locator, and the model is filled in below.
                var circuitModel = IServiceHelper.GetService<ICircuitModel>();

                // The name also forms the PNG and .cir file names below. A circuit without a name
                // therefore looks for files named after the fallback resource text.
                var circuitName = x.Attribute(XName.Get("name"))?.Value ?? Resources.NotRecognized;
                // A missing length attribute converts to 0. Text that is not a number makes
                // Convert.ToInt32 throw.
                var circuitLength = Convert.ToInt32(x.Attribute(XName.Get("length"))?.Value);
                // Every child of every splitinfo element becomes a SplitPoint. The element's own
                // name is parsed case-insensitively as the SplitType, so an unknown tag name makes
                // Enum.Parse throw. Missing coordinate attributes, and ones that fail to parse,
                // become 0.
                var startFinishPoints = x.Descendants(XName.Get("splitinfo")).Descendants()
                    .Select(c => new SplitPoint(
                        (SplitType)Enum.Parse(typeof(SplitType), c.Name.LocalName, true),
                        c.Attribute(XName.Get("name"))?.Value,
                        new LongitudeMinutes(
                            ParseDoubleOrZero(c.Attribute(XName.Get("long"))?.Value ?? "0.0")),
                        new LatitudeMinutes(
                            ParseDoubleOrZero(c.Attribute(XName.Get("lat"))?.Value ?? "0.0")),
                        new LongitudeMinutes(
                            ParseDoubleOrZero(c.Attribute(XName.Get("oldlong"))?.Value ?? "0.0")),
                        new LatitudeMinutes(
                            ParseDoubleOrZero(c.Attribute(XName.Get("oldlat"))?.Value ?? "0.0")))).ToList();
                // First throws if the circuit is not nested inside a country element. A country
                // without a name gives an empty folder segment.
                var countryName = x.Ancestors("country").First().Attribute("name")?.Value ?? string.Empty;
                // Despite its name, cirPath points to the PNG image, while circuitBitmapPath
                // points to the .cir trace.
                var cirPath = Path.Combine(TrackmapDatabase, countryName, "pngimages", $"{circuitName}.png");
                var circuitBitmapPath = Path.Combine(TrackOutlines, countryName, $"{circuitName}.cir");
                // The outline geometry is centred on the first StartFinish split and the first
                // Finish split. When either one is missing, a default point is used for it.
                var circuitData = LoadCircuitData(
                    IServiceHelper.GetService<IFileService>().LoadCirFile(circuitBitmapPath),
                    startFinishPoints.FirstOrDefault(s => s.Type == SplitType.StartFinish),
                    startFinishPoints.FirstOrDefault(s => s.Type == SplitType.Finish));
                // World positions are kept only when a .cir file exists. A circuit with only a PNG
                // gets null.
                var worldPositions = File.Exists(circuitBitmapPath) ? circuitData?.WorldPosition : null;
                // Image preference: first an outline rendered from the .cir trace, then the PNG,
                // then null. A .cir file that yields no geometry still gives null here and does
                // not fall back to the PNG.
                var bitmap = File.Exists(circuitBitmapPath) ? LoadCircuitImageSource(circuitData)
                    : File.Exists(cirPath) ? new BitmapImage(new Uri(cirPath)) : null;

                circuitModel.SetCircuit(circuitName, circuitLength, worldPositions?.ToList(), startFinishPoints, countryName, bitmap);

                return circuitModel;
            }).ToList();

        // The local function captures the method's latitude and longitude. The min and max
        // attributes are read as "x,y" points, with X as longitude and Y as latitude.
        bool IsNearLocation(XElement xElement)
        {
            var min = Point.Parse(xElement.Attribute(XName.Get("min"))?.Value ?? string.Empty);
            var max = Point.Parse(xElement.Attribute(XName.Get("max"))?.Value ?? string.Empty);

            var longRange = new Range<double>(min.X, max.X);
            var latRange = new Range<double>(min.Y, max.Y);

            var contained = longRange.Contains(longitude) && latRange.Contains(latitude);

            // A position inside the stored bounds is accepted without widening them.
            if (contained) return contained;

            // Add a 10% to the min,max bounds for scenarios in circuits at the boundary of coordinates (Silverstone).
            var longOffset = longRange.Width * 0.1;
            // Each axis is widened by 10% of its width on both sides. For example, longitude
            // bounds 10 to 20 have a width of 10, an offset of 1, and become 9 to 21.
            var latOffset = latRange.Width * 0.1;

            longRange = new Range<double>(longRange.Min - longOffset, longRange.Max + longOffset);
            latRange = new Range<double>(latRange.Min - latOffset, latRange.Max + latOffset);

            contained = longRange.Contains(longitude) && latRange.Contains(latitude);

            return contained;
        }
    }

    /// <summary>
    /// Uses the invariant culture, so "51.5" parses the same on machines whose locale uses a comma
    /// as the decimal mark. Any text that fails to parse gives 0 instead of an exception.
    /// </summary>
    internal static double ParseDoubleOrZero(string value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;

        return 0;
    }

    /// <summary>
    /// Draws a 128-pixel-wide thumbnail of the track with start and finish markers. It returns null
    /// when there is no geometry or no WPF Application, for example in a host without a UI.
    /// Dispatcher.Invoke runs the drawing synchronously on the UI thread, which the WPF shapes and
    /// RenderTargetBitmap require, so the captured bitmap is set by the time it is returned.
    /// </summary>
    private static ImageSource? LoadCircuitImageSource(TrackGeometry? circuitData)
    {
        if (circuitData == null) return null;

        if (System.Windows.Application.Current == null) return null;

        RenderTargetBitmap? renderTargetBitmap = null;
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Find the size of the track, scale to 128 vertical pixels
            const int verticalSize = 128;
            // The longer side sets the scale. For example, a track 400 m wide and 200 m tall gives
            // a scale of 128/400 = 0.32, and a bitmap 128 × ceil(64) = 64 pixels.
            var scale = verticalSize / Math.Max(circuitData.TrackSizeMetres.X, circuitData.TrackSizeMetres.Y);
            var verticalSizeBitmap = (int)Math.Ceiling(circuitData.TrackSizeMetres.Y * scale);

            var polyline = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(35, 97, 146)), StrokeThickness = 1 };

            // Add all the coordinates into the polyline
            circuitData.TrackPosition.ToList().ForEach((p) =>
            {
                // Each point is in metres and is scaled into pixel space with the same factor as
                // the bitmap size.
                polyline.Points.Add(new Point(p.X * scale, p.Y * scale));
            });

            // Centre the track within the bitmap
            polyline.Measure(new Size(verticalSize, verticalSizeBitmap));
            // Half of the unused space on each axis becomes the offset that centres the polyline.
            // The markers reuse these offsets so they line up with the track.
            var xOffset = (verticalSize - polyline.DesiredSize.Width) / 2;
            var yOffset = (verticalSizeBitmap - polyline.DesiredSize.Height) / 2;

            polyline.Arrange(new Rect(xOffset, yOffset, verticalSize, verticalSizeBitmap));

            var startPosition = CreateMarker(circuitData.StartPosition, Brushes.LimeGreen);
            // A finish marker is drawn only when both coordinates differ from zero.
            // LoadCircuitData leaves a default (0, 0) point when a circuit has no Finish split.
            var hasFinishPosition = Maths.Compare(circuitData.FinishPosition.X, 0, 0.00000000001) != ValueIs.Equal && Maths.Compare(circuitData.FinishPosition.Y, 0, 0.00000000001) != ValueIs.Equal;
            // The bare Ellipse only fills the variable and is rendered only when hasFinishPosition
            // is true.
            var finishPosition = hasFinishPosition
                ? CreateMarker(circuitData.FinishPosition, Brushes.Red)
                : new Ellipse();

            // At 96 DPI one device-independent unit equals one pixel, so the shape coordinates map
            // directly onto the bitmap.
            renderTargetBitmap = new RenderTargetBitmap(
                verticalSize,
                verticalSizeBitmap,
                96,
                96,
                PixelFormats.Pbgra32);

            // Render order sets the layering, so the markers are drawn over the track line.
            renderTargetBitmap.Render(polyline);
            renderTargetBitmap.Render(startPosition);

            if (hasFinishPosition)
                renderTargetBitmap.Render(finishPosition);

            // Builds a 5 × 5 ellipse and arranges it so that its centre falls on the scaled
            // position plus the centring offsets. It relies on scale, xOffset and yOffset, which
            // are captured from the enclosing lambda.
            Ellipse CreateMarker(Point position, SolidColorBrush colour)
            {
                var point = new Ellipse();
                point.BeginInit();
                point.Height = 5.0;
                point.Width = 5.0;
                point.Stroke = colour;
                point.StrokeThickness = 5;
                point.Margin = new Thickness(0);
                point.EndInit();

                point.Measure(new Size(verticalSize, verticalSizeBitmap));
                // Subtracting half the measured size centres the marker on the point instead of
                // placing its top-left corner there.
                point.Arrange(new Rect(xOffset + position.X * scale - point.DesiredSize.Width / 2,
                    yOffset + position.Y * scale - point.DesiredSize.Height / 2,
                    point.DesiredSize.Width, point.DesiredSize.Height));

                return point;
            }
        });

        return renderTargetBitmap;
    }

    /// <summary>
    /// Turns a .cir trace into sizes and positions in metres measured from the trace's north-west
    /// corner. It negates the latitudes stored in the passed data in place, so the caller's lists
    /// are changed. It returns null when there is no data or no sample with enough satellites.
    /// </summary>
    private static TrackGeometry? LoadCircuitData(ParsedData? circuitData, ISplitDefinition? startFinish, ISplitDefinition? finish)
    {
        if (circuitData is null) return null;

        // Adjust min, max, lat, long to be as specific as possible.
        var min = new Point(circuitData.Data.LongitudeMinutes[0], -circuitData.Data.LatitudeMinutes[0]);
        // Latitude is negated so that north has the smaller Y, which matches screen coordinates
        // where Y grows downward.
        var max = new Point(circuitData.Data.LongitudeMinutes[0], -circuitData.Data.LatitudeMinutes[0]);

        var count = 0;
        // When there is no satellites channel, the latitude count sets the loop length and every
        // sample is used.
        var dataCount = circuitData.Data.Satellites?.Count ?? circuitData.Data.LatitudeMinutes.Count;
        for (var n = 0; n < dataCount; n++)
        {
            // Only samples with at least four satellites are used. All three passes apply this
            // same filter, so their output indices line up.
            if (circuitData.Data.Satellites == null || circuitData.Data.Satellites[n] >= Satellites.Four)
            {
                circuitData.Data.LatitudeMinutes[n] *= -1;

                count++;
                min.X = Math.Min(min.X, circuitData.Data.LongitudeMinutes[n]);
                max.X = Math.Max(max.X, circuitData.Data.LongitudeMinutes[n]);
                min.Y = Math.Min(min.Y, circuitData.Data.LatitudeMinutes[n]);
                max.Y = Math.Max(max.Y, circuitData.Data.LatitudeMinutes[n]);
            }
        }

        // Without a usable sample there is no extent to scale the outline by.
        if (count < 1)
            return null;

        // The shared BasePoint origin is saved so it can be put back once this trace's metres have
        // been computed.
        var originalPoint = new Point(BasePoint.Longitude, BasePoint.Latitude);

        // Compute launch site and then the relaive region (m) for each data point.
        BasePoint.Clear();
        // min.Y holds the negated largest latitude, so -min.Y is the northernmost latitude. The
        // origin therefore sits at the north-west corner, and the arguments are latitude first,
        // then longitude.
        BasePoint.Calculate(-min.Y, min.X);

        // Work out the size. Scaled to  meters.
        var trackWidth = Math.Abs((BasePoint.Longitude - max.X) * BasePoint.Ratio * MetresPerMinute - (BasePoint.Longitude - min.X) * BasePoint.Ratio * MetresPerMinute);
        // Both Y values are negated latitudes here, and the result is their span in metres.
        var trackHeight = Math.Abs((BasePoint.Latitude - max.Y) * MetresPerMinute - (BasePoint.Latitude - min.Y) * MetresPerMinute);
        var trackSize = new Point(trackWidth, trackHeight);

        // Simple converting each lat/long in to a relative position in metres.
        var trackRelativeWorld = new Point[count];
        count = 0;
        for (var n = 0; n < dataCount; n++)
        {
            if (circuitData.Data.Satellites == null || circuitData.Data.Satellites[n] >= Satellites.Four)
            {
                trackRelativeWorld[count].X = Math.Abs((BasePoint.Longitude - circuitData.Data.LongitudeMinutes[n]) * BasePoint.Ratio * MetresPerMinute);
                // The stored latitude is now negated, so this gives |latitude − origin latitude|
                // in metres, which grows southward from the top edge.
                trackRelativeWorld[count].Y = Math.Abs((-BasePoint.Latitude - circuitData.Data.LatitudeMinutes[n]) * MetresPerMinute);

                count++;
            }
        }

        // The third pass copies the raw minutes of the filtered samples, with latitude still
        // negated.
        var trackPositions = new Point[count];
        count = 0;
        for (var n = 0; n < dataCount; n++)
        {
            if (circuitData.Data.Satellites == null || circuitData.Data.Satellites[n] >= Satellites.Four)
            {
                trackPositions[count].X = circuitData.Data.LongitudeMinutes[n];
                trackPositions[count].Y = circuitData.Data.LatitudeMinutes[n];

                count++;
            }
        }

        // Calculate the relative position of the Start/Finish and the Start only points.
        var startFinishPosition = startFinish == null ? new Point() : new Point(
            Math.Abs((BasePoint.Longitude - startFinish.LongitudeMinutes) * BasePoint.Ratio * MetresPerMinute),
            Math.Abs((BasePoint.Latitude - startFinish.LatitudeMinutes) * MetresPerMinute));

        // Split coordinates are not negated, so they are compared directly with
        // BasePoint.Latitude.
        var finishPosition = new Point();
        if (finish != null)
        {
            finishPosition = new Point(
                Math.Abs((BasePoint.Longitude - finish.LongitudeMinutes) * BasePoint.Ratio * MetresPerMinute),
                Math.Abs((BasePoint.Latitude - finish.LatitudeMinutes) * MetresPerMinute));
        }

        // Restore the origin.
        if (Maths.Compare(originalPoint.X, 0, 0.00000000001) != ValueIs.Equal && Maths.Compare(originalPoint.Y, 0, 0.00000000001) != ValueIs.Equal)
        {
            BasePoint.Clear();
            BasePoint.Calculate(originalPoint.Y, originalPoint.X);
        }

        return new TrackGeometry(trackSize, startFinishPosition, finishPosition, trackRelativeWorld, trackPositions);
    }

    #region ICircuitService Members

    /// <inheritdoc cref="ICircuitService.GetLapData(ParsedData,SplitPoint,SplitPoint)"/>
    public LapData GetLapData(ParsedData parsedData, Melmevo.DataSource.SplitPoint startFinish, Melmevo.DataSource.SplitPoint? finish)
    {
        // The global splits and gate width are saved so they can be put back after timing with the
        // circuit's own gates.
        var oldSplits = Global.Instance.Splits.ToList();
        var oldGateWidth = Global.Instance.GateWidthMetres;

        // A split that GetEcefSplitPoint turns into null is left out of the list below.
        var startFinishPoint = SplitPoint.GetEcefSplitPoint(startFinish.LatitudeMinutes, startFinish.LongitudeMinutes, startFinish.LatitudeMinutesMinus10, startFinish.LongitudeMinutesMinus10, startFinish.GateWidth, startFinish.Type, startFinish.Name);
        var finishPoint = finish != null ? SplitPoint.GetEcefSplitPoint(finish.LatitudeMinutes, finish.LongitudeMinutes, finish.LatitudeMinutesMinus10, finish.LongitudeMinutesMinus10, finish.GateWidth, finish.Type, finish.Name) : null;

        // The Finish split goes into the list first and the StartFinish split second.
        List<SplitPoint> splitPoints = [];
        if (finishPoint != null)
            splitPoints.Add(finishPoint);

        if (startFinishPoint != null)
            splitPoints.Add(startFinishPoint);

        // Override the current split definitions and gate width with those stored against the circuit.
        Global.Instance.Splits = new ObservableCollection<SplitPoint>(splitPoints);
        // The gate width comes from the general settings, not from the split definitions.
        Global.Instance.GateWidthMetres = (DistanceMetres)IServiceHelper.GetService<IGeneralSettingsModel>().GateWidthMetres;

        // Calculate the virtual gate position and orientation for the current split definitions.
        LapTiming.CalculateVirtualGateInformation();

        // The overload below reads the globals set above, which is why the restore must wait until
        // it returns.
        var lapData = GetLapData(parsedData);

        // Restore the original splits and gate width
        Global.Instance.Splits = new ObservableCollection<SplitPoint>(oldSplits);
        // After the restore the gate information is recalculated again, so later timing uses the
        // user's own splits.
        Global.Instance.GateWidthMetres = oldGateWidth;

        // Calculate the virtual gate position and orientation for the current split definitions.
        LapTiming.CalculateVirtualGateInformation();

        return lapData;
    }

    /// <inheritdoc cref="ICircuitService.GetLapData(ParsedData)"/>
    public LapData GetLapData(ParsedData parsedData)
    {
        var launch = (SpeedKilometresPerHour)0.8;
        var gateTime = (TimeSeconds)5.0;
        // When any Finish split exists, runs are point to point and only a Finish crossing closes
        // one. Otherwise every StartFinish crossing closes the previous lap and opens the next.
        var isDragOrAotThrottleTest = Global.Instance.Splits.Any(s => s.Type == SplitType.Finish);

        var lapData = new LapData();

        lapData.LapCount = 0;

        var previousTime = 0.0;
        var previousDistance = 0.0;
        var recordStarted = false;
        // Starts at 1 because each step hands the gate check sample n together with sample n − 1.
        for (var n = 1; n < parsedData.Details.LineCount; n++)
        {
            var result = LapTiming.VirtualGate(
                launch,
                gateTime,
                parsedData.CalculatedData.ElapsedTimeSeconds[n],
                parsedData.Data.SpeedKilometresPerHour[n],
                new DataNowAndThen(parsedData.Data.LatitudeMinutes[n], parsedData.Data.LatitudeMinutes[n - 1]),
                new DataNowAndThen(parsedData.Data.LongitudeMinutes[n], parsedData.Data.LongitudeMinutes[n - 1]),
                new DataNowAndThen(parsedData.Data.HeightMetres[n], parsedData.Data.HeightMetres[n - 1]),
                new DataNowAndThen(parsedData.CalculatedData.ElapsedTimeSeconds[n], parsedData.CalculatedData.ElapsedTimeSeconds[n - 1]),
                new DataNowAndThen(parsedData.CalculatedData.DistanceMetres[n], parsedData.CalculatedData.DistanceMetres[n - 1])
            );

            if (result.Length == 0)
                continue;

            // Only start/finish and finish crossings matter. InterpolatedValues holds the crossing
            // time at index 0 and the crossing distance at index 1.
            foreach (var splitResult in result.Where(s => s.Split.Type is SplitType.StartFinish or SplitType.Finish))
            {
                var time = (TimeSeconds)splitResult.InterpolatedValues[0];
                var distance2 = (DistanceMetres)splitResult.InterpolatedValues[1];

                // Example in lap mode: crossings at 10 s, 95 s and 181 s produce laps of 85 s and
                // 86 s, with LapCount 2. EndIndex records n, the sample just after the crossing.
                if (recordStarted)
                {
                    if (!isDragOrAotThrottleTest || splitResult.Split.Type == SplitType.Finish)
                    {
                        lapData.Time.Add(time - previousTime);
                        lapData.Distance.Add(distance2 - previousDistance);
                        lapData.EndIndex.Add(n);
                        lapData.StartElapsed.Add(previousTime);
                        lapData.EndElapsed.Add(time);
                        recordStarted = false;
                        lapData.LapCount++;
                    }
                }

                // We're interested in when the vehicle passes the start line and when it passes the finish line
                switch (splitResult.Split.Type)
                {
                    case SplitType.StartFinish:
                        if (!recordStarted)
                        {
                            lapData.StartIndex.Add(n);
                        }
                        else
                        {
                            // In finish mode, a repeated StartFinish crossing before the Finish
                            // replaces the open run's start index and, below, its start time and
                            // distance, so the run is measured from the last start crossing.
                            lapData.StartIndex[^1] = n; // keep the last start position, don't jump to the next start point
                        }

                        previousTime = time;
                        previousDistance = distance2;
                        recordStarted = true;
                        break;
                }
            }
        }

        lapData.LapCount = Math.Max(0, lapData.LapCount);
        return lapData;
    }

    /// <inheritdoc cref="ICircuitService.GetCircuitDatabaseVersionString" />
    public string GetCircuitDatabaseVersionString()
    {
        // When the database file is absent, the not-installed text is returned and the file is
        // never loaded.
        if (!Path.Exists(StartFinishDatabase))
            return Resources.NotInstalled ?? "";

        var (version, created, populated) = GetCircuitDatabaseVersion();
        // Combines the version attribute, the count of circuit elements and the created attribute
        // into one localized line.
        return $"{Resources.Version}: {version}, {Resources.Circuits}: {populated}, {Resources.Created}: {created}";
    }

    /// <inheritdoc cref="ICircuitService.GetCircuitDatabaseVersion" />
    public (string VersionNumber, string CreatedDate, string PopulatedCircuits) GetCircuitDatabaseVersion()
    {
        // Loads the whole file for each call. First throws if the root database element is absent.
        // Missing attributes become empty strings, and the circuit count is returned as text.
        var databaseElement = XDocument.Load(StartFinishDatabase).Descendants(XName.Get("MelmevoStartFinishDatabase")).First();
        var version = databaseElement.Attribute(XName.Get("version"))?.Value ?? string.Empty;
        var created = databaseElement.Attribute(XName.Get("created"))?.Value ?? string.Empty;
        var populated = $"{databaseElement.Descendants(XName.Get("circuit")).Count()}";

        return (version, created, populated);
    }

    #endregion
}
