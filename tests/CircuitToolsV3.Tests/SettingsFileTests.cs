using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services;

namespace CircuitToolsV3.Tests
{
    /// <summary>Settings the program writes to its settings folder and reads back (FileService).</summary>
    public class SettingsFileTests
    {
        private readonly string folder = Program003.NewFolder();

        private FileService Files(ChannelSettingsModel channelSettings = null) => new(null, channelSettings ?? new ChannelSettingsModel(), this.folder);

        [Fact]
        public void GraphChannelsAreSavedAndReadBack()
        {
            var saved = new ChannelSettingsModel
            {
                SelectedChannels =
                [
                    new() { GroupName = "GPS", ChannelName = "Speed", GraphIndex = 0 },
                    new() { GroupName = "Maths", ChannelName = "Lat|g", GraphIndex = 1 },
                ],
            };
            this.Files(saved).SaveChannelSettings();

            var loaded = new ChannelSettingsModel();
            this.Files(loaded).LoadChannelSettings();

            Assert.Equal(saved.SelectedChannels, loaded.SelectedChannels);
        }

        [Fact]
        public void GraphChannelsOfTheOlderFormatAreReadInTheirOrder()
        {
            File.WriteAllText(Path.Combine(this.folder, "ChannelSettings.json"), "[\"GPS|Speed\",\"CAN|Oil|Temp\"]");
            var loaded = new ChannelSettingsModel();

            this.Files(loaded).LoadChannelSettings();

            Assert.Equal(
                new[] { ("GPS", "Speed", 0), ("CAN", "Oil|Temp", 1) },
                loaded.SelectedChannels.Select(c => (c.GroupName, c.ChannelName, c.GraphIndex)));
        }

        [Fact]
        public void MathsChannelsAreSavedAndReadBack()
        {
            this.Files().SaveMathsChannels([new MathsChannel("Speed m/s", "m/s", "[Speed] / 3.6", ChannelTypes.Maths)]);

            var (channels, loaded) = this.Files().LoadMathsChannels(false);

            Assert.True(loaded);
            Assert.Equal(("Speed m/s", "m/s", "[Speed] / 3.6", ChannelTypes.Maths), channels.Select(c => (c.ChannelName, c.Units, c.Expression, c.ChannelType)).Single());
        }

        [Fact]
        public void AMathsChannelFileOfAnotherShapeIsKeptAsBackupAndGivesNoChannels()
        {
            var path = Path.Combine(this.folder, "MathsChannels.json");
            File.WriteAllText(path, "{\"ChannelName\": \"not a list\"}");

            var (channels, _) = this.Files().LoadMathsChannels(false);

            Assert.Empty(channels);
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(path + ".bak"));
        }
    }
}
