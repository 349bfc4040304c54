using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services;
using Melmevo.DataSource;

namespace CircuitToolsV3.Tests
{
    /// <summary>
    /// Channels as the graph, insights and reports get them from a file read as the program reads it
    /// (FileService.LoadVbo). Data/brake_and_curve.vbo, 10 samples a second: 1 s east at 72 km/h,
    /// 1 s braking at 1 g, a right-hand curve at 1 g lateral for 1.5 s, then straight on.
    /// </summary>
    public class GraphChannelTests
    {
        [Fact]
        public void AccelerationsAreWorkedOutFromSpeedAndHeadingAndStandardChannelsCarryTheirNames()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "brake_and_curve.vbo");
            var data = new FileService(null, new ChannelSettingsModel(), Program003.NewFolder()).LoadVbo(path);
            // The names insights, the track report and the reports read them by.
            var names = new[] { "ChannelName_LongitudinalAcceleration", "ChannelName_LateralAcceleration", "ChannelName_CombinedAcceleration" }
                .Select(k => LocalizationService.Instance[k]).ToArray();
            var samples = data.SamplesAsDictionary.Select(s => names.Select(n => s.CalculatedChannels[n]).ToArray()).ToList();

            // Braking (samples 12-18) and the curve (22-33), away from where each starts and ends.
            Assert.All(samples.Skip(12).Take(7), g => Assert.Equal((-1.0, 0.0, 1.0), (Math.Round(g[0], 2), Math.Round(g[1], 2), Math.Round(g[2], 2))));
            Assert.All(samples.Skip(22).Take(12), g => Assert.Equal((0.0, 1.0, 1.0), (Math.Round(g[0], 2), Math.Round(g[1], 2), Math.Round(g[2], 2))));
            Assert.All(names, n => Assert.Equal(ChannelTypes.Calculated, new ChannelWrapper(data.CalculatedChannelList[n]).ChannelType));
            // GraphService finds the speed series by this name, and a second standard channel has its own.
            Assert.Equal(("Speed", "Heading"), (data.StandardChannelList[VBoxChannel.Speed].Name, data.StandardChannelList[VBoxChannel.Heading].Name));
        }
    }
}
