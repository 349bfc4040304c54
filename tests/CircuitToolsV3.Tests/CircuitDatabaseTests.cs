using System.Collections.ObjectModel;
using CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services;
using Melmevo.DataSource;
using Melmevo.LapTiming;

namespace CircuitToolsV3.Tests
{
    /// <summary>
    /// The circuit database shipped with the program (copied beside it as
    /// "Start Finish DataBase/StartFinishDataBase.xml") and the pit-lane export. CircuitService reads
    /// the database only at its fixed %ProgramData% path and builds WPF-typed circuit models from it, so
    /// the file is read here by the open dialog's reader of the same file (TrackDatabase.TrackFinder).
    /// </summary>
    public class CircuitDatabaseTests
    {
        private readonly string folder = Program003.NewFolder();

        [Fact]
        public void TheShippedDatabaseFindsTheTestCircuitAndItsStartFinishTimesItsLaps()
        {
            var data = new FileService(null, new ChannelSettingsModel(), this.folder).LoadVbo(Program003.TrackVbo);
            var circuitService = new CircuitService();
            var fastest = circuitService.FindIndexOfFastestSample(data);
            var database = Path.Combine(AppContext.BaseDirectory, "Start Finish DataBase", "StartFinishDataBase.xml");

            var track = new TrackDatabase.TrackFinder(database).FindTrack(data.Data.LatitudeMinutes[fastest], data.Data.LongitudeMinutes[fastest]);

            Assert.Equal("Test Circle", track.Name);
            var s = Assert.Single(track.SplitPoints);
            Assert.Equal(SplitType.StartFinish, s.Type);
            // Placed as SessionService.Identify places a database line, then timed as the session is.
            Global.Instance.Splits = new ObservableCollection<SplitPoint>([SplitPoint.GetEcefSplitPoint(s.LatitudeMinutes, s.LongitudeMinutes, s.LatitudeMinutesMinus10, s.LongitudeMinutesMinus10, 25.0, s.Type, s.Name)]);
            Global.Instance.GateWidthMetres = 25.0;
            LapTiming.CalculateVirtualGateInformation();
            var laps = circuitService.GetLapData(data);

            Assert.Equal(3, laps.LapCount);
            Assert.All(laps.Distance, d => Assert.Equal(188.5, d, 0.5));
        }

        [Fact]
        public void ThePitLaneFileHoldsTheGatesMinutes()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Gates as the map marks them: positions in minutes (51.5 N is 3090 minutes).
            var entrance = SplitPoint.GetEcefSplitPoint(3090.0, -60.0, 3089.99, -60.0, 25);
            var exit = SplitPoint.GetEcefSplitPoint(3090.5, -60.25, 3090.49, -60.25, 25);
            var path = Path.Combine(this.folder, "pit.cir");

            // The four positions in the order MessageService hands them on.
            new FileService(null, new ChannelSettingsModel(), this.folder).ExportPitLane(path, "Test Circle",
            [
                (entrance.LatitudeMinutes, entrance.LongitudeMinutes), (entrance.LatitudeMinutesMinus10, entrance.LongitudeMinutesMinus10),
                (exit.LatitudeMinutes, exit.LongitudeMinutes), (exit.LatitudeMinutesMinus10, exit.LongitudeMinutesMinus10),
            ]);

            Assert.Equal("PIT Test_Circle 3090.00000000 -60.00000000 3089.99000000 -60.00000000 3090.50000000 -60.25000000 3090.49000000 -60.25000000",
                File.ReadAllText(path).TrimEnd());
        }
    }
}
