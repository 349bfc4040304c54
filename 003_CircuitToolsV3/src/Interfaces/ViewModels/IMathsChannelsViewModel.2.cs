/*
 * Declares the maths channels window state: a channel library tree, the channels available to the
 * expression builder, a search filter, and the channel and parameter mapping collections with
 * their source channels.
 */
using ActiproSoftware.Windows.Data.Filtering;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Melmevo.WPF.Controls;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMathsChannelsViewModel : IFontSize
    {
        string WindowTitle { get; set; }
        /// <summary>
        /// The refresh command has a setter, unlike a fixed get-only command.
        /// </summary>
        ICommand RefreshExpressionBuilderCommand { get; set; }
        LibraryItemModel LibraryRoot { get; set; }
        ObservableCollection<IExpressionBuilderChannelItem> AvailableChannels { get; set; }
        ExpressionBuilderViewModel ExpressionBuilderViewModel { get; set; }
        LibraryChannelModel SelectedItem { get; set; }
        DataFilterBase DataFilter { get; set; }
        bool IsFilterActive { get; set; }
        /// <summary>
        /// A flag that callers can check before they rely on the channel collections.
        /// </summary>
        bool ChannelsLoaded { get; set; }
        ObservableCollection<IChannelMappingModel> ChannelMappingModels { get; set; }
        ObservableCollection<IParameterMappingModel> ParameterMappingModels { get; set; }
        ObservableCollection<MelmevoChannel> MappingSourceChannels { get; set; }
    }
}
