using System.Collections.ObjectModel;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services;
using Melmevo.DataSource;
using Melmevo.LapTiming;
using ParsedData = Melmevo.FileRoutines.MelmevoDataFile.ParsedData;

namespace CircuitToolsV3.Tests
{
    /// <summary>
    /// Reading Data/track.vbo as the program does (FileService.LoadVbo) and timing its laps through the
    /// start/finish in its [laptiming] section (SessionService.ToEcefSplitPoint, CircuitService.GetLapData).
    /// The file: a circle of 30 m radius driven anticlockwise at 4 samples a second, three laps, the
    /// start/finish at its east point. (SessionModel cannot be made on Linux: it holds a list of WPF
    /// SortDescription, so SessionService.CreateSessionModel is not run here.)
    /// </summary>
    public class VboLapTimingTests
    {
        private readonly string folder = Program003.NewFolder();

        private ParsedData Load(string path) => new FileService(null, new ChannelSettingsModel(), this.folder).LoadVbo(path);

        private static SplitPoint FileStartFinish(ParsedData data) =>
            SessionService.ToEcefSplitPoint(SplitPoint.Parse(data.Details.ExtraSections.Single(s => s.Title == "laptiming").Lines[0]));

        private static LapData TimeLaps(ParsedData data, params SplitPoint[] gates)
        {
            Global.Instance.Splits = new ObservableCollection<SplitPoint>(gates);
            Global.Instance.GateWidthMetres = 25.0;
            LapTiming.CalculateVirtualGateInformation();
            return new CircuitService().GetLapData(data);
        }

        [Fact]
        public void TheFilesLapsAreTimedThroughItsStartFinish()
        {
            var data = this.Load(Program003.TrackVbo);
            var startFinish = FileStartFinish(data);

            var laps = TimeLaps(data, startFinish);

            Assert.Equal((122, 4.0), (data.Details.LineCount, data.Details.LogRateHz));
            // Longitudes are west positive in the file and east positive in the program.
            Assert.Equal((SplitType.StartFinish, -59.97489), (startFinish.Type, Math.Round((double)startFinish.LongitudeMinutes, 5)));
            Assert.Equal(3, laps.LapCount);
            // Each lap is half a circle at one speed and half at the next: 20, 22, 25, 23 m/s.
            double[] expected = [8.996, 8.054, 7.868];
            Assert.All(expected.Zip(laps.Time), p => Assert.Equal(p.First, p.Second, 0.02));
            Assert.All(laps.Distance, d => Assert.Equal(188.5, d, 0.5));
            // Each lap ends at the crossing where the next starts.
            Assert.Equal(laps.EndIndex, laps.StartIndex.Skip(1));
        }

        [Fact]
        public void WithAFinishLineEachRunEndsAtTheFinish()
        {
            var data = this.Load(Program003.TrackVbo);
            // At the north point of the circle, a quarter lap after the start, read as a [laptiming] line is.
            var finish = SessionService.ToEcefSplitPoint(SplitPoint.Parse("Finish +00060.00000 +03000.01618 +00059.99179 +03000.01529 Finish"));

            var runs = TimeLaps(data, finish, FileStartFinish(data));

            Assert.Equal(3, runs.LapCount);
            double[] expected = [2.356, 2.142, 1.885];
            Assert.All(expected.Zip(runs.Time), p => Assert.Equal(p.First, p.Second, 0.02));
        }

        [Fact]
        public void EqualSectorsPutAGateAThirdAndTwoThirdsRoundTheLap()
        {
            var data = this.Load(Program003.TrackVbo);
            var laps = TimeLaps(data, FileStartFinish(data));
            // The first lap's samples, from crossing to crossing (LapService fills a lap the same way).
            var lap = new LapModel();
            foreach (var s in data.SamplesAsDictionary.Take(laps.EndIndex[0] + 1).Skip(laps.StartIndex[0]))
            {
                var sample = new SampleModel { StandardChannels = s.StandardChannels };
                sample.CalculatedChannels["Distance"] = s.CalculatedChannels["Distance"];
                lap.SampleModels.Add(sample);
            }

            var gates = new SectorGenerationService().GenerateSectors(lap, SectorGenerationMode.Equal, 25.0, 3);

            Assert.Equal(["Equal 1", "Equal 2"], gates.Select(g => g.Name));
            // Degrees anticlockwise round the circle from the start/finish, at the first sample past
            // each third of the distance (samples are 10 degrees apart).
            var degrees = gates.Select(g => (Math.Atan2(((double)g.LatitudeMinutes - 3000.0) * 1853.8, ((double)g.LongitudeMinutes + 60.0) * 1194.9) * 180 / Math.PI + 360) % 360);
            Assert.All(degrees.Zip([120.0, 240.0]), p => Assert.InRange(p.First, p.Second, p.Second + 11));
        }

        [Fact]
        public void AFileWithoutChannelsLoadsAsEmptyData()
        {
            var path = Path.Combine(this.folder, "notes.vbo");
            File.WriteAllText(path, "not a data file\r\n");

            var data = this.Load(path);

            Assert.Equal(0, data.Details.LineCount);
            Assert.Empty(data.Data.UtcTime);
        }
    }
}
