using System.Collections.ObjectModel;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Models;
using CircuitToolsV3.Implementations.Services;
using Melmevo.DataSource;
using Melmevo.WPF.Controls;

namespace CircuitToolsV3.Tests
{
    /// <summary>
    /// My maths channels survive a restart: a user channel whose element is bound to the Speed
    /// channel of Data/track.vbo (as computing it binds it) is saved by FileService and read back
    /// by a new FileService over the same settings folder, as the next start does.
    /// </summary>
    public class MathsChannelTests
    {
        [Fact]
        public void AComputedUserChannelIsReadBackAfterSaving()
        {
            var folder = Program003.NewFolder();
            var fileService = new FileService(null, new ChannelSettingsModel(), folder);
            var speed = fileService.LoadVbo(Program003.TrackVbo).StandardChannelList[VBoxChannel.Speed];
            var element = ExpressionElement.FromInsertText("Speed");
            element.SetChannel(speed);
            var channel = new MathsChannel("Speed x2", speed.Units, "Speed * 2", ChannelTypes.Maths) { ElementsUsed = new ReadOnlyCollection<ExpressionElement>([element]) };

            fileService.SaveMathsChannels([channel]);
            var (channels, loaded) = new FileService(null, new ChannelSettingsModel(), folder).LoadMathsChannels(false);

            Assert.True(loaded);
            var readBack = Assert.Single(channels);
            Assert.Equal("Speed x2", readBack.ChannelName);
            Assert.Equal("Speed * 2", readBack.Expression);
            var readElement = Assert.Single(readBack.ElementsUsed);
            Assert.Equal("Speed", readElement.ChannelName);
            Assert.Equal(speed, readElement.Channel);
            Assert.Empty(Directory.GetFiles(folder, "*.bak", SearchOption.AllDirectories));
        }

        [Fact]
        public void AMathsChannelInTheGraphChannelListIsShownByItsName()
        {
            // The graph's channel list wraps a session's maths channels as ChannelExtensions does.
            var wrapper = new ChannelWrapper(new MelmevoChannel("Speed x2", 0d), ChannelTypes.Maths);

            Assert.Equal("Speed x2", wrapper.DisplayName);
        }
    }
}
