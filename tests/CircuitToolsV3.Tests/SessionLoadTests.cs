using System.Collections.ObjectModel;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using Melmevo.LapTiming;
using ParsedData = Melmevo.FileRoutines.MelmevoDataFile.ParsedData;

namespace CircuitToolsV3.Tests
{
    /// <summary>
    /// Opening Data/track.vbo as the program does (FileService.LoadVbo, then
    /// SessionService.CreateSessionModel) and timing its laps through the file's start/finish
    /// (CircuitService.GetLapData). The file: a circle of 30 m radius driven anticlockwise at
    /// 4 samples a second, three laps, the start/finish at its east point in [laptiming].
    /// </summary>
    public class SessionLoadTests
    {
        private readonly string folder = Program003.NewFolder();

        private readonly SessionsModel sessions = new();

        private ParsedData LoadTrack() => new FileService(null, new ChannelSettingsModel(), this.folder).LoadVbo(Program003.TrackVbo);

        private ISessionModel OpenTrack(ParsedData data) => new SessionService(null, this.sessions, null, null).CreateSessionModel(data).Item1;

        private static LapData TimeLaps(ParsedData data, params SplitPoint[] gates)
        {
            Global.Instance.Splits = new ObservableCollection<SplitPoint>(gates);
            Global.Instance.GateWidthMetres = 25.0;
            LapTiming.CalculateVirtualGateInformation();
            return new CircuitService().GetLapData(data);
        }

        [Fact]
        public void TheFileOpensAsASessionWithItsStartFinish()
        {
            var session = this.OpenTrack(this.LoadTrack());

            Assert.Equal((Path.GetFullPath(Program003.TrackVbo), "track"), (session.Key, session.DisplayName));
            Assert.Equal((4, 0.25), (session.SampleRate, session.SampleInterval));
            Assert.Equal(SplitType.StartFinish, session.FileStartFinish.Type);
            // Longitudes are west positive in the file and east positive in the program.
            Assert.Equal(-59.97489, (double)session.FileStartFinish.LongitudeMinutes, 5);
            Assert.Same(session.FileStartFinish, this.sessions.StartFinish);
        }

        [Fact]
        public void LapsAreTimedFromOneStartFinishCrossingToTheNext()
        {
            var data = this.LoadTrack();
            var laps = TimeLaps(data, this.OpenTrack(data).FileStartFinish);

            Assert.Equal(3, laps.LapCount);
            // Each lap is half a circle at one speed and half at the next: 20, 22, 25, 23 m/s.
            double[] expected = [8.996, 8.054, 7.868];
            Assert.All(expected.Zip(laps.Time), p => Assert.Equal(p.First, p.Second, 0.02));
            Assert.All(laps.Distance, d => Assert.Equal(188.5, d, 0.5));
            Assert.Equal(laps.EndIndex, laps.StartIndex.Skip(1));
        }

        [Fact]
        public void WithAFinishLineEachRunEndsAtTheFinish()
        {
            var data = this.LoadTrack();
            // At the north point of the circle, a quarter lap after the start.
            var finish = SplitPoint.GetEcefSplitPoint(new LatitudeMinutes(3000.01618), new LongitudeMinutes(-60.0),
                new LatitudeMinutes(3000.01529), new LongitudeMinutes(-59.99179), 25.0, SplitType.Finish, "Finish");

            var runs = TimeLaps(data, finish, this.OpenTrack(data).FileStartFinish);

            Assert.Equal(3, runs.LapCount);
            double[] expected = [2.356, 2.142, 1.885];
            Assert.All(expected.Zip(runs.Time), p => Assert.Equal(p.First, p.Second, 0.02));
        }

        [Fact]
        public void AFileAlreadyOpenGivesItsSessionAgain()
        {
            var data = this.LoadTrack();
            var service = new SessionService(null, this.sessions, null, null);
            var first = service.CreateSessionModel(data).Item1;
            service.AddSessionModel(first);

            Assert.Same(first, service.CreateSessionModel(data).Item1);
        }

        [Fact]
        public void AFileWithoutChannelsLoadsAsEmptyData()
        {
            var path = Path.Combine(this.folder, "notes.vbo");
            File.WriteAllText(path, "not a data file\r\n");

            var data = new FileService(null, new ChannelSettingsModel(), this.folder).LoadVbo(path);

            Assert.Equal(0, data.Details.LineCount);
            Assert.Empty(data.Data.UtcTime);
        }
    }
}
