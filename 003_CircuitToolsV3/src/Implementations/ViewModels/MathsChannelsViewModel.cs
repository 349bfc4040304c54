/*
 * Holds the state of the calculated channel window: the library tree and its filter, the channel
 * selected in it, the channels offered to the expression builder, and the channel and parameter
 * mappings with their source channels. Every property is a plain change-notifying value except
 * SelectedItem, which turns a selection into messages for other parts of the program. The two font
 * sizes are set independently here, unlike the main window, where the large size is derived.
 */
using ActiproSoftware.Windows.Data.Filtering;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.Core;
using Melmevo.MathsChannel;
using Melmevo.Utilities;
using Melmevo.WPF.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Threading.Channels;
using System.Windows.Input;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces;

namespace CircuitToolsV3.Implementations.ViewModels
{
	public class MathsChannelsViewModel : ObservableRecipient, IMathsChannelsViewModel, IFontSize
	{
		/// <summary>
		/// Set once at construction from the current local time's ticks as 16 upper-case hex
		/// digits, so two instances made in the same tick get the same value.
		/// </summary>
		private string Id = DateTime.Now.Ticks.ToString("X16");

		private string windowTitleBackingField = string.Empty;
		public string WindowTitle
		{
			get => windowTitleBackingField;
			set
			{
				SetProperty(ref windowTitleBackingField, value);
			}
		}

		private double fontSizeBackingField;
		public double FontSize
		{
			get => fontSizeBackingField;
			set
			{
				SetProperty(ref fontSizeBackingField, value);
			}
		}

		/// <summary>
		/// Stored separately from FontSize, so callers set both; nothing keeps the two one point
		/// apart.
		/// </summary>
		private double fontSizeLargeBackingField;
		public double FontSizeLarge
		{
			get => fontSizeLargeBackingField;
			set
			{
				SetProperty(ref fontSizeLargeBackingField, value);
			}
		}

		/// <summary>
		/// The library tree starts as an empty root item.
		/// </summary>
		private LibraryItemModel libraryRootBackingField = new LibraryItemModel();
		public LibraryItemModel LibraryRoot
		{
			get => libraryRootBackingField;
			set
			{
				SetProperty(ref libraryRootBackingField, value);
			}
		}

		private bool channelsLoadedBackingField;
		public bool ChannelsLoaded
		{
			get => channelsLoadedBackingField;
			set
			{
				SetProperty(ref channelsLoadedBackingField, value);
			}
		}

		private ICommand refreshExpressionBuilderCommandBackingField;
		public ICommand RefreshExpressionBuilderCommand
		{
			get => refreshExpressionBuilderCommandBackingField;
			set
			{
				SetProperty(ref refreshExpressionBuilderCommandBackingField, value);
			}
		}

		private DataFilterBase dataFilterBackingField;
		public DataFilterBase DataFilter
		{
			get => dataFilterBackingField;
			set
			{
				SetProperty(ref dataFilterBackingField, value);
			}
		}

		private bool isFilterActiveBackingField;
		public bool IsFilterActive
		{
			get => isFilterActiveBackingField;
			set
			{
				SetProperty(ref isFilterActiveBackingField, value);
			}
		}

		private LibraryChannelModel selectedItemBackingField;
		public LibraryChannelModel SelectedItem
		{
			get => selectedItemBackingField;
			set
			{
				// The library selection message is sent only when the selection really changes and
				// the new item is a maths channel; clearing the selection to null sends nothing.
				if (SetProperty(ref selectedItemBackingField, value) && value?.IsMathsChannel == true)
				{
					IServiceHelper.Send(SelectMathsChannel.Create(value));
				}
				// Sent on every assignment, even when the same item is set again, as long as the
				// item is an internal maths channel with a value. One item can pass both checks
				// and send both messages.
				if (value != null && value.IsInternalMathsChannel && value.InternalMathsChannel.HasValue)
				{
					IServiceHelper.Send(SelectInternalMathsChannel.Create(value.InternalMathsChannel.Value));
				}
			}
		}

		private ObservableCollection<Melmevo.WPF.Controls.IExpressionBuilderChannelItem> availableChannelsBackingField = new ObservableCollection<Melmevo.WPF.Controls.IExpressionBuilderChannelItem>();
		public ObservableCollection<Melmevo.WPF.Controls.IExpressionBuilderChannelItem> AvailableChannels
		{
			get => availableChannelsBackingField;
			set
			{
				SetProperty(ref availableChannelsBackingField, value);
			}
		}

		private ObservableCollection<IChannelMappingModel> channelMappingModelsBackingField = new ObservableCollection<IChannelMappingModel>();
		public ObservableCollection<IChannelMappingModel> ChannelMappingModels
		{
			get => channelMappingModelsBackingField;
			set
			{
				SetProperty(ref channelMappingModelsBackingField, value);
			}
		}

		private ObservableCollection<IParameterMappingModel> parameterMappingModelsBackingField = new ObservableCollection<IParameterMappingModel>();
		public ObservableCollection<IParameterMappingModel> ParameterMappingModels
		{
			get => parameterMappingModelsBackingField;
			set
			{
				SetProperty(ref parameterMappingModelsBackingField, value);
			}
		}

		private ObservableCollection<Melmevo.DataSource.MelmevoChannel> mappingSourceChannelsBackingField = new ObservableCollection<Melmevo.DataSource.MelmevoChannel>();
		public ObservableCollection<Melmevo.DataSource.MelmevoChannel> MappingSourceChannels
		{
			get => mappingSourceChannelsBackingField;
			set
			{
				SetProperty(ref mappingSourceChannelsBackingField, value);
			}
		}

		/// <summary>
		/// Each window instance gets its own expression builder unless one is assigned.
		/// </summary>
		private ExpressionBuilderViewModel expressionBuilderViewModelBackingField = new ExpressionBuilderViewModel();
		public ExpressionBuilderViewModel ExpressionBuilderViewModel
		{
			get => expressionBuilderViewModelBackingField;
			set
			{
				SetProperty(ref expressionBuilderViewModelBackingField, value);
			}
		}
	}
}
