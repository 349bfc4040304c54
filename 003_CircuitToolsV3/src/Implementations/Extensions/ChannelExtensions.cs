using System.Collections.ObjectModel;
using ActiproSoftware.Windows.Extensions;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CommunityToolkit.Mvvm.DependencyInjection;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Extensions
{
    /// <summary>
    /// Provides extension methods for working with channels and channel collections.
    /// </summary>
    public static class ChannelExtensions
    {
        /// <summary>
        /// Populates the specified destination collection with available channels from all sessions.
        /// </summary>
        /// <param name="destination">
        /// The <see cref="ObservableCollection{ChannelWrapper}"/> to populate with channels.
        /// Only channels not already present will be added.
        /// </param>
        public static void SetAvailableChannels(this ObservableCollection<ChannelWrapper> destination)
        {
            ISessionsModel sessionsModel = IServiceHelper.GetService<ISessionsModel>();
            if (sessionsModel.SessionModels.Count == 0)
            {
                return;
            }

            if (!sessionsModel.SessionModels.Any(s => s.LapModels.Count > 0 && s.LapModels[0].SampleModels.Count > 0
                                                      || s.WholeSessionModel.SampleModels.Count > 0))
            {
                return;
            }

            var (standardChannels, calculatedChannels, canChannels, mathsChannels) = GetChannels();

            foreach (MelmevoChannel channel in standardChannels.Union(calculatedChannels).Union(canChannels))
            {
                if (!destination.Any(a => a.Channel.Equals(channel)))
                {
                    // Don't want sample number
                    if (!channel.IsCalculatedChannel() || !string.Equals(channel.Name, LocalizationService.Instance["ChannelName_SampleNumber"], StringComparison.InvariantCulture))
                    {
                        ChannelWrapper channelWrapper = new ChannelWrapper(channel);
                        destination.Add(channelWrapper);
                    }
                }
            }

            foreach (var mathsChannel in mathsChannels)
            {
                if (!destination.Any(a => a.Channel.Equals(mathsChannel)))
                {
                    ChannelWrapper channelWrapper = new ChannelWrapper(mathsChannel, Enums.ChannelTypes.Maths);
                    destination.Add(channelWrapper);
                }
            }
        }

        /// <summary>
        /// Gets a list of all unique channels from all the <see cref="LibraryChannelModel"/> models.
        /// </summary>
        /// <param name="libraryItemModel">The model to search for channels.</param>
        /// <returns>A <see cref="List{LibraryChannelModel}"/> containing all the channel models.</returns>
        public static List<LibraryChannelModel> GetChannels(this LibraryItemModel libraryItemModel)
        {
            return libraryItemModel.Children.OfType<LibrarySectionModel>().SelectMany(s => s.Children.OfType<LibraryChannelModel>()).ToList();
        }

        /// <summary>
        /// Extracts four distinct lists of <see cref="MelmevoChannel"/> objects from the current set of sessions:
        /// standard channels, calculated channels, CAN channels and maths channels.
        /// </summary>
        /// <remarks>
        /// Each list contains unique <see cref="MelmevoChannel"/> instances, ensuring no duplicates within the list.
        /// The method aggregates channels from all available session models and categorises them according to their type.
        /// </remarks>
        /// <returns>
        /// A tuple containing four <see cref="List{T}"/> collections:
        /// <list type="bullet">
        /// <item><description>First: The list of standard channels.</description></item>
        /// <item><description>Second: The list of calculated channels.</description></item>
        /// <item><description>Third: The list of CAN channels.</description></item>
        /// <item><description>Fourth: The list of maths channels.</description></item>
        /// </list>
        /// </returns>
        private static (List<MelmevoChannel> standardChannels, List<MelmevoChannel> calculatedChannels, List<MelmevoChannel> canChannels, List<MelmevoChannel> mathsChannels) GetChannels()
        {
            ISessionsModel sessionsModel = Ioc.Default.GetRequiredService<ISessionsModel>();

            var standardChannels = sessionsModel.SessionModels.SelectMany(c => c.StandardChannels).DistinctBy(x => x.Value.StandardChannel).ToList();
            var calculatedChannels = sessionsModel.SessionModels.SelectMany(c => c.CalculatedChannels).DistinctBy(x => x.Value.Name).ToList();
            var canChannels = sessionsModel.SessionModels.SelectMany(c => c.CanChannels).DistinctBy(x => x.Value.Name).ToList();
            var mathsChannels = sessionsModel.SessionModels.SelectMany(c => c.MathsChannels).DistinctBy(x => x.Value.Name).ToList();
            return (standardChannels.Select(c => c.Value).ToList(), calculatedChannels.Select(c => c.Value).ToList(), canChannels.Select(c => c.Value).ToList(), mathsChannels.Select(c => c.Value).ToList());
        }

        /// <summary>
        /// Creates a <see cref="LibraryItemModel"/> with sections and channel models based on the wrapped channels.
        /// </summary>
        /// <param name="wrappedChannels">
        /// A collection of <see cref="ChannelWrapper"/> objects to be organised into sections and added to the library item model.
        /// </param>
        /// <returns>
        /// The <see cref="LibraryItemModel"/> containing grouped sections and channel models.
        /// </returns>
        public static LibraryItemModel SetSectionedChannelList(this ObservableCollection<ChannelWrapper> wrappedChannels)
        {
            var groupedChannels = wrappedChannels.GroupBy(t => t.ChannelType);
            LibraryItemModel libraryItemModel = new LibraryItemModel() { Name = "root" };
            foreach (var grouping in groupedChannels)
            {
                LibrarySectionModel librarySectionModel = new LibrarySectionModel(grouping.Key.LocalizedString());
                librarySectionModel.Children.AddRange(grouping.Select(LibraryChannelModel.Create));
                libraryItemModel.Children.Add(librarySectionModel);
            }

            return libraryItemModel;
        }

        /// <summary>
        /// Creates a sectioned channel list from a <see cref="ObservableCollection{T}"/> of <see cref="ChannelWrapper"/> objects.
        /// </summary>
        /// <param name="wrappedChannels">The collection of <see cref="ChannelWrapper"/> objects to be grouped and displayed.</param>
        /// <param name="displayCheckbox">Whether to show a checkbox.</param>
        /// <returns>The <see cref="LibraryItemModel"/> containing grouped sections and channel models.</returns>
        public static LibraryItemModel SetSectionedChannelList(this ObservableCollection<ChannelWrapper> wrappedChannels, bool displayCheckbox)
        {
            var groupedChannels = wrappedChannels.GroupBy(t => t.ChannelType).ToList();
            LibraryItemModel libraryItemModel = new LibraryItemModel() { Name = "root" };
            foreach (var grouping in groupedChannels.Where(g => g.Key != Enums.ChannelTypes.Maths))
            {
                LibrarySectionModel librarySectionModel = new LibrarySectionModel(grouping.Key.LocalizedString());
                librarySectionModel.Children.AddRange(grouping.Select(c => LibraryChannelModel.Create(c, displayCheckbox)));
                libraryItemModel.Children.Add(librarySectionModel);
            }

            if (groupedChannels.Any(g => g.Key == Enums.ChannelTypes.Maths))
            {
                IServiceHelper.GetService<IMathsChannelService>().UpdateMathsChannelSection(libraryItemModel, displayCheckbox);
            }

            return libraryItemModel;
        }
    }
}
