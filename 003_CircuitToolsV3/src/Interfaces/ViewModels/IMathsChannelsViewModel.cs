/*
 * Defines the contract for the maths-channels window. It holds a library tree of channels, the
 * channels available to the expression builder and its view model, the selected item, a search
 * filter with an active flag, and collections that map channels and parameters onto Melmevo
 * source channels. The refresh command is settable, so the implementer provides it.
 */
using ActiproSoftware.Windows.Data.Filtering;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using Melmevo.WPF.Controls;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace CircuitToolsV3.Interfaces.ViewModels
{
    public interface IMathsChannelsViewModel : IFontSize
    {
        string WindowTitle { get; set; }
        ICommand RefreshExpressionBuilderCommand { get; set; }
        LibraryItemModel LibraryRoot { get; set; }
        ObservableCollection<IExpressionBuilderChannelItem> AvailableChannels { get; set; }
        ExpressionBuilderViewModel ExpressionBuilderViewModel { get; set; }
        LibraryChannelModel SelectedItem { get; set; }
        /// <summary>
        /// DataFilter and IsFilterActive are separate members, so the flag must be kept in step
        /// with the filter.
        /// </summary>
        DataFilterBase DataFilter { get; set; }
        bool IsFilterActive { get; set; }
        bool ChannelsLoaded { get; set; }
        /// <summary>
        /// These three collections hold the channel mappings, the parameter mappings and the source
        /// channels they can map to.
        /// </summary>
        ObservableCollection<IChannelMappingModel> ChannelMappingModels { get; set; }
        ObservableCollection<IParameterMappingModel> ParameterMappingModels { get; set; }
        ObservableCollection<MelmevoChannel> MappingSourceChannels { get; set; }
    }
}
