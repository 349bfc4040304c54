using System.Collections.ObjectModel;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using Melmevo.LapTiming;

namespace CircuitToolsV3.Tests
{
    /// <summary>
    /// LapAlignment by position over the first two laps of Data/track.vbo, the second the faster and
    /// the reference: each sample of the slower lap gets, in order, a place on the reference lap
    /// within a metre of it, the last near the reference lap's end. Each lap holds two extra samples
    /// at each end. (The delta needs the lap's session, and SessionModel holds WPF types, so only
    /// the alignment is run here.)
    /// </summary>
    public class LapAlignmentTests
    {
        private static List<LapModel> TrackLaps()
        {
            var data = new FileService(null, new ChannelSettingsModel(), Program003.NewFolder()).LoadVbo(Program003.TrackVbo);
            var startFinish = SessionService.ToEcefSplitPoint(SplitPoint.Parse(data.Details.ExtraSections.Single(s => s.Title == "laptiming").Lines[0]));
            Global.Instance.Splits = new ObservableCollection<SplitPoint>([startFinish]);
            Global.Instance.GateWidthMetres = 25.0;
            LapTiming.CalculateVirtualGateInformation();
            var laps = new CircuitService().GetLapData(data);

            var samples = data.SamplesAsDictionary.ToList();
            return Enumerable.Range(0, 2).Select(n =>
            {
                var lap = new LapModel();
                foreach (var s in samples.Take(laps.EndIndex[n] + 3).Skip(laps.StartIndex[n] - 2))
                {
                    var sample = new SampleModel { StandardChannels = s.StandardChannels };
                    sample.CalculatedChannels["Distance"] = s.CalculatedChannels["Distance"];
                    lap.AlignmentSampleModels.Add(sample);
                }

                lap.UpdateSampleModels();
                return lap;
            }).ToList();
        }

        /// <summary>Metres between a sample and the point at a fractional index of the reference lap.</summary>
        private static double Metres(ISampleModel sample, LapModel lap, double index)
        {
            var (a, b, t) = (lap.AlignmentSampleModels[(int)index], lap.AlignmentSampleModels[(int)index + 1], index % 1);
            double At(VBoxChannel c) => a.StandardChannels[c] + t * (b.StandardChannels[c] - a.StandardChannels[c]);
            return 1852.0 * Math.Sqrt(Math.Pow(sample.StandardChannels[VBoxChannel.Latitude] - At(VBoxChannel.Latitude), 2) +
                                      Math.Pow(sample.StandardChannels[VBoxChannel.Longitude] - At(VBoxChannel.Longitude), 2));
        }

        [Fact]
        public void ASlowerLapIsPlacedAgainstTheReferenceLapByPosition()
        {
            var laps = TrackLaps();
            var (slow, reference) = (laps[0], laps[1]);

            new LapAlignment().AlignLaps([slow], reference, 0, 25.0, GraphMode.Position);

            Assert.True(slow.IsAligned);
            Assert.Equal(slow.SampleModels.Count, slow.AlignmentChannel.Count);
            // Each slot holds the reference lap's (fractional) index of the same place on the track,
            // both shifted back by two samples: it never goes back, and the point it names lies
            // within a metre of the slower lap's sample.
            var slots = slow.AlignmentChannel.Take(slow.AlignmentSampleModels.Count - 4).ToList();
            Assert.Equal(slots.OrderBy(v => v), slots);
            Assert.All(slots.Select((position, slot) => Metres(slow.AlignmentSampleModels[slot + 2], reference, position + 2)),
                d => Assert.InRange(d, 0.0, 1.0));
            // The faster lap reaches the end of the lap in fewer samples.
            Assert.InRange(slots[^1], reference.SampleModels.Count - 3, reference.SampleModels.Count);
            Assert.True(slots.Count > reference.SampleModels.Count + 2);
        }

        [Fact]
        public void APointOnTheLineBehindTheCurrentSampleGetsAnIndexBeforeIt()
        {
            var current = new Segment2D { Latitude = 0.0, Longitude = 0.0, Index = 20 };
            var next = new Segment2D { Latitude = 0.001, Longitude = 0.001, Index = 21 };
            var behind = new Segment2D { Latitude = -0.0004, Longitude = -0.0004 };

            Assert.Equal(19.6, Interpolators.InterpolateValues(behind, current, next), 6);
        }
    }
}
