namespace CircuitToolsV3.Implementations.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Windows.Input;
    using ActiproSoftware.Windows.Data.Filtering;
    using CircuitToolsV3.Implementations.Classes;
    using CircuitToolsV3.Interfaces;
    using CircuitToolsV3.Interfaces.Classes;
    using CircuitToolsV3.Interfaces.Models;
    using CircuitToolsV3.Interfaces.ViewModels;
    using CommunityToolkit.Mvvm.ComponentModel;
    using Melmevo.DataSource;
    using Melmevo.WPF.Controls;
    using CircuitToolsV3.Implementations.Messages;

    /// <summary>
    /// This class defines the view model for the maths channels window
    /// </summary>
    /// <seealso cref="CircuitToolsV3.Interfaces.ViewModels.IMathsChannelsViewModel" />
    /// <seealso cref="IFontSize" />
    public class MathsChannelsViewModel : ObservableObject, IMathsChannelsViewModel, IFontSize
    {
        /// <summary>
        /// Gets or sets the title of the window
        /// </summary>
        public string WindowTitle
        {
            get { return this.windowTitleBackingField; }
            set { this.SetProperty(ref this.windowTitleBackingField, value); }
        }

        /// <summary>
        /// Gets or sets the font size
        /// </summary>
        public double FontSize
        {
            get
            {
                return this.fontSizeBackingField;
            }

            set
            {
                this.SetProperty(ref this.fontSizeBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets the large font size
        /// </summary>
        public double FontSizeLarge
        {
            get
            {
                return this.fontSizeLargeBackingField;
            }

            set
            {
                this.SetProperty(ref this.fontSizeLargeBackingField, value);
            }
        }

        /// <summary>
        /// Gets or sets the root library item
        /// </summary>
        public LibraryItemModel LibraryRoot
        {
            get { return this.libraryRootBackingField; }
            set { this.SetProperty(ref this.libraryRootBackingField, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the channels have been loaded
        /// </summary>
        public bool ChannelsLoaded
        {
            get { return this.channelsLoadedBackingField; }
            set { this.SetProperty(ref this.channelsLoadedBackingField, value); }
        }

        /// <summary>
        /// Gets or sets the RefreshExpressionBuilderCommand
        /// </summary>
        public ICommand RefreshExpressionBuilderCommand
        {
            get { return this.refreshExpressionBuilderCommandBackingField; }
            set { this.SetProperty(ref this.refreshExpressionBuilderCommandBackingField, value); }
        }

        /// <summary>
        /// Gets or sets the DataFilter
        /// </summary>
        public DataFilterBase DataFilter
        {
            get { return this.dataFilterBackingField; }
            set { this.SetProperty(ref this.dataFilterBackingField, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the filter is active
        /// </summary>
        public bool IsFilterActive
        {
            get { return this.isFilterActiveBackingField; }
            set { this.SetProperty(ref this.isFilterActiveBackingField, value); }
        }

        /// <summary>
        /// Gets or sets the selected item
        /// </summary>
        public LibraryChannelModel SelectedItem
        {
            get
            {
                return this.selectedItemBackingField;
            }

            set
            {
                // update the selected item and if it was a maths channel then process it
                if (this.SetProperty(ref this.selectedItemBackingField, value) && value?.IsMathsChannel == true)
                {
                    // announce the updated library channel
                    IServiceHelper.Send(LibraryChannelUpdatedMessage.Create(value));
                }

                // see if its an internal maths channel
                if (value != null && value.IsInternalMathsChannel && value.InternalMathsChannel.HasValue)
                {
                    // internal channel selected so send the message
                    IServiceHelper.Send(KeyValueMessage.Create(value.InternalMathsChannel.Value));
                }
            }
        }

        /// <summary>
        /// Gets or sets the available standard channels
        /// </summary>
        public ObservableCollection<IExpressionBuilderChannelItem> AvailableChannels
        {
            get { return this.availableChannelsBackingField; }
            set { this.SetProperty(ref this.availableChannelsBackingField, value); }
        }

        /// <summary>
        /// Gets or sets the mapped channels for the serie
        /// </summary>
        public ObservableCollection<IChannelMappingModel> ChannelMappingModels
        {
            get { return this.channelMappingModelsBackingField; }
            set { this.SetProperty(ref this.channelMappingModelsBackingField, value); }
        }

        /// <summary>
        /// Gets or sets the mapped parameters for the serie
        /// </summary>
        public ObservableCollection<IParameterMappingModel> ParameterMappingModels
        {
            get { return this.parameterMappingModelsBackingField; }
            set { this.SetProperty(ref this.parameterMappingModelsBackingField, value); }
        }

        /// <summary>
        /// Gets or sets the mapping source channels available
        /// </summary>
        public ObservableCollection<MelmevoChannel> MappingSourceChannels
        {
            get { return this.mappingSourceChannelsBackingField; }
            set { this.SetProperty(ref this.mappingSourceChannelsBackingField, value); }
        }

        /// <summary>
        /// Gets or sets the expression builder view model (used for all expression builders in the window)
        /// </summary>
        public ExpressionBuilderViewModel ExpressionBuilderViewModel
        {
            get { return this.expressionBuilderViewModelBackingField; }
            set { this.SetProperty(ref this.expressionBuilderViewModelBackingField, value); }
        }

        /// <summary>
        /// The identifier
        /// </summary>
        private string Id = DateTime.Now.Ticks.ToString("X16");

        /// <summary>
        /// The window title backing field
        /// </summary>
        private string windowTitleBackingField = string.Empty;

        /// <summary>
        /// The font size backing field
        /// </summary>
        private double fontSizeBackingField;

        /// <summary>
        /// The font size large backing field
        /// </summary>
        private double fontSizeLargeBackingField;

        /// <summary>
        /// The root library item backing field
        /// </summary>
        private LibraryItemModel libraryRootBackingField = new LibraryItemModel();

        /// <summary>
        /// The selected item backing field
        /// </summary>
        private LibraryChannelModel selectedItemBackingField;

        /// <summary>
        /// The available standard channels backing field
        /// </summary>
        private ObservableCollection<IExpressionBuilderChannelItem> availableChannelsBackingField = new ObservableCollection<IExpressionBuilderChannelItem>();

        /// <summary>
        /// The mapped channels models backing field
        /// </summary>
        private ObservableCollection<IChannelMappingModel> channelMappingModelsBackingField = new ObservableCollection<IChannelMappingModel>();

        /// <summary>
        /// The mapped parameter models backing field
        /// </summary>
        private ObservableCollection<IParameterMappingModel> parameterMappingModelsBackingField = new ObservableCollection<IParameterMappingModel>();

        /// <summary>
        /// The mapping source channels backing field
        /// </summary>
        private ObservableCollection<MelmevoChannel> mappingSourceChannelsBackingField = new ObservableCollection<MelmevoChannel>();

        /// <summary>
        /// The expression builder view model backing field
        /// </summary>
        private ExpressionBuilderViewModel expressionBuilderViewModelBackingField = new ExpressionBuilderViewModel();

        /// <summary>
        /// The refresh expression builder command backing field
        /// </summary>
        private ICommand refreshExpressionBuilderCommandBackingField;

        /// <summary>
        /// The data filter backing field
        /// </summary>
        private DataFilterBase dataFilterBackingField;

        /// <summary>
        /// The is filter active backing field
        /// </summary>
        private bool isFilterActiveBackingField;

        /// <summary>
        /// The channels loaded backing field
        /// </summary>
        private bool channelsLoadedBackingField;
    }
}
