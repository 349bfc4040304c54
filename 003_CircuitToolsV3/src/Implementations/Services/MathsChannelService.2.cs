#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;



using ActiproSoftware.Windows.Extensions;

using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;

using CommunityToolkit.Mvvm.Messaging;

using Melmevo.Core;
using Melmevo.DataSource;
using Melmevo.MathsChannel;
using Melmevo.WPF.Controls;

namespace CircuitToolsV3.Implementations.Services
{
    /// <inheritdoc />
    public class MathsChannelService : ServiceBase, IMathsChannelService, IInitializeService,
        IRecipient<EmptyNotificationMessage>, IRecipient<TextInputMessage>, IRecipient<LibraryChannelSelectedMessage>,
        IRecipient<KeyValueMessage>, IRecipient<LibraryChannelUpdatedMessage>, IRecipient<DialogResultMessage>,
        IRecipient<ObjectKeyRequestMessage>, IRecipient<CheckStateChangedMessage>, IRecipient<ReloadSignalMessage>
    {
        #region Fields

        /// <summary>
        /// The current IFileService.
        /// </summary>
        private readonly IFileService iFileService;

        /// <summary>
        /// The current IMainViewModel.
        /// </summary>
        private readonly IMainViewModel iMainViewModel;

        /// <summary>
        /// The current IGraphViewModel.
        /// </summary>
        private readonly IGraphViewModel iGraphViewModel;

        /// <summary>
        /// The current IMathsChannelsViewModel.
        /// </summary>
        private readonly IMathsChannelsViewModel iMathsChannelsViewModel;

        /// <summary>
        /// UpdateMathsChannelsOnGraphMenu takes this lock with a one-second timeout, so only one
        /// thread rebuilds values at a time; a thread that cannot get the lock within that time
        /// skips the update instead of waiting.
        /// </summary>
        private readonly object updateLockObject;
        /// <summary>
        /// Checked before the lock is taken. Monitor is reentrant, so a nested call on the thread
        /// that already holds the lock would pass the lock check; this flag makes that call return
        /// at once instead.
        /// </summary>
        private bool updateIsBusy;

        #endregion
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MathsChannelService"/> class.
        /// </summary>
        /// <param name="iFileService">The IFileService.</param>
        /// <param name="iMainViewModel">The IMainViewModel.</param>
        /// <param name="iGraphViewModel">The IGraphViewModel.</param>
        /// <param name="iMathsChannelsViewModel">The IMathsChannelsViewModel.</param>
        public MathsChannelService(IFileService iFileService, IMainViewModel iMainViewModel, IGraphViewModel iGraphViewModel, IMathsChannelsViewModel iMathsChannelsViewModel)
        {
            // The constructor only stores the dependencies. No message reaches this instance until
            // Initialize registers it with the messenger.
            this.iFileService = iFileService;
            this.iMainViewModel = iMainViewModel;
            this.iGraphViewModel = iGraphViewModel;
            this.iMathsChannelsViewModel = iMathsChannelsViewModel;

            // Created once per service, so every update of this instance contends on the same lock
            // object.
            this.updateLockObject = new object();
        }

        #endregion

        #region Public Methods


        /// <inheritdoc />
        public void Initialize()
        {
            // Register.
            Messenger.RegisterAll(this);
        }

        /// <inheritdoc />
        public void Receive(EmptyNotificationMessage message) => HandleMathsChannelMessage();

        /// <inheritdoc />
        public void Receive(TextInputMessage message) => HandleMathsChannelFilterMessage(message);

        /// <inheritdoc />
        public void Receive(LibraryChannelSelectedMessage message) => HandleDeleteMathsChannelMessage(message);

        /// <inheritdoc />
        public void Receive(ObjectKeyRequestMessage message) => HandleMathsChannelSelectedMessage(message);

        /// <inheritdoc />
        public void Receive(CheckStateChangedMessage message) => HandleMathsChannelAvailableMessage(message.ForceUpdate);

        /// <inheritdoc />
        public void Receive(KeyValueMessage message) => HandleMathsChannelCreatedMessage(message);

        /// <inheritdoc />
        public void Receive(DialogResultMessage message) => HandleMathsChannelReplacedMessage(message);

        /// <inheritdoc />
        public void Receive(ReloadSignalMessage message) => HandleMathsChannelsWindowOpenMessage();

        /// <inheritdoc />
        public void Receive(LibraryChannelUpdatedMessage message) => HandleExpressionBuilderSelectionChangedMessage(message);

        /// <summary>
        /// Updates the maths channels section in the chosen destination.
        /// </summary>
        /// <param name="destination">The library item model destination.</param>
        /// <param name="displayCheckbox">Shows a checkbox when true, otherwise hidden.</param>
        /// <returns>A tuple containing the updated section and the updated maths channels.</returns>
        public (LibrarySectionModel Section, List<LibraryChannelModel> Channels) UpdateMathsChannelSection(LibraryItemModel destination, bool displayCheckbox = true)
        {
            // List to store the selected checked maths channels.
            var selectedMathsChannels = iMathsChannelsViewModel
                .LibraryRoot.Children
                .OfType<LibrarySectionModel>()
                .SelectMany(c => c.Children.OfType<LibraryChannelModel>())
                .Where(c => c.IsChecked)
                .ToList();

            // Get the maths channels section.
            var mathsChannelsSection = destination.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, Properties.Resources.MathsChannels));
            // Records whether the section was found before the fallback below creates one, because
            // only a newly created section has to be attached to the destination afterwards.
            var sectionExists = mathsChannelsSection is not null;
            // The section is matched by an exact, ordinal comparison with the localized resource
            // name. If the destination has no such section, a detached empty section is created
            // here.
            mathsChannelsSection ??= new LibrarySectionModel(Properties.Resources.MathsChannels);

            // List of all maths channels in the section.
            var mathsChannelsInSection = mathsChannelsSection.Children.OfType<LibraryChannelModel>().ToList();

            // List of the maths channels in the section that are no longer selected.
            var mathsChannelsToRemove = mathsChannelsSection.Children.OfType<LibraryChannelModel>().Where(i => !selectedMathsChannels.Any(x => string.Equals(x.ChannelName, i.ChannelName))).ToList();

            // Channels that are in the section but no longer checked in any library section are
            // unchecked, passed to the graph service and removed from the section. Names are
            // matched with ordinal comparison.
            var graphService = IServiceHelper.GetService<IGraphService>();
            foreach (var channelToRemove in mathsChannelsToRemove)
            {
                // IsChecked is cleared before the call, so AddOrRemoveGraphChannel receives the
                // channel in its unchecked state.
                channelToRemove.Channel.IsChecked = false;
                // The channel goes to the graph service before the tree item is removed from the
                // section.
                graphService.AddOrRemoveGraphChannel(channelToRemove.Channel);
                mathsChannelsSection.Children.Remove(channelToRemove);
            }

            // List to store newly selected channels.
            var updatedItems = new List<LibraryChannelModel>();
            // For example, if A and B are checked in the library and the section holds B and C, C
            // was removed above, B is skipped as a duplicate, and only a new model for A is
            // created here.
            foreach (var selectedMathsChannel in selectedMathsChannels)
            {
                // Don't create duplicate channels.
                if (mathsChannelsInSection.Any(i => string.Equals(i.ChannelName, selectedMathsChannel.ChannelName)))
                {
                    // The duplicate check uses the list captured before removals. That list
                    // differs only by channels that were not selected, so every kept channel is
                    // still seen.
                    continue;
                }

                // Internal library channels are rebuilt from their key/value pair and description.
                // User channels are rebuilt from their MathsChannel. Either way the destination
                // gets a new model with the requested checkbox visibility, not the library's own
                // item.
                updatedItems.Add(
                    selectedMathsChannel is { IsInternalMathsChannel: true, InternalMathsChannel: not null }
                        ? LibraryChannelModel.Create(
                            selectedMathsChannel.InternalMathsChannel.Value.Key,
                            selectedMathsChannel.InternalMathsChannel.Value.Value,
                            selectedMathsChannel.MathsChannel.Description,
                            displayCheckbox)
                        : LibraryChannelModel.Create(selectedMathsChannel.MathsChannel, displayCheckbox));
            }

            // New items are appended after the channels the section already held.
            updatedItems.ForEach(mathsChannelsSection.Children.Add);
            // A section created above is attached only after it has been filled.
            if (!sectionExists)
            {
                destination.Children.Add(mathsChannelsSection);
            }

            // A section that ends up empty is taken out of the destination, so even a section just
            // attached above is removed again when nothing is selected.
            if (!mathsChannelsSection.Children.Any())
            {
                destination.Children.Remove(mathsChannelsSection);
            }

            // The returned section may be detached when it is empty. The list holds only models
            // created in this call, not channels that were already present.
            return (mathsChannelsSection, updatedItems);
        }

        #endregion
        #region Protected Methods
        #endregion
        #region Private Methods

        /// <summary>
        /// Handles the LibraryChannelUpdatedMessage.
        /// </summary>
        /// <param name="message">The LibraryChannelUpdatedMessage.</param>
        private void HandleExpressionBuilderSelectionChangedMessage(LibraryChannelUpdatedMessage message)
        {
            // The message carries the tree item whose selection changed.
            var mathsChannelModel = message.Value;

            // A null item leaves the current expression builder as it is.
            if (mathsChannelModel is null)
            {
                return;
            }

            // The builder is cleared before the type check, so selecting an item that is not a
            // maths channel leaves no builder shown.
            iMathsChannelsViewModel.ExpressionBuilderViewModel = null;

            // Only maths channel items get a populated builder.
            if (mathsChannelModel.IsMathsChannel)
            {
                var mathsChannel = mathsChannelModel.MathsChannel;
                // The builder is filled from the channel's stored definition. ShowOnGraph mirrors
                // the tree item's check state.
                var expressionBuilderViewModel = new ExpressionBuilderViewModel
                {
                    Accumulate = mathsChannel.Accumulate,
                    Expression = mathsChannel.Expression,
                    Integrate = mathsChannel.Integrate,
                    Description = mathsChannel.Description,
                    MathsChannelName = mathsChannel.ChannelName,
                    ElementsUsed = mathsChannel.ElementsUsed,
                    Units = mathsChannel.Units,
                    ShowOnGraph = mathsChannelModel.IsChecked,
                };
                // Runs with forceUpdate false, so the available input list is replaced only when
                // its keys differ from the current ones.
                SetIsDirty(false);

                // The builder is assigned only after SetIsDirty has refreshed the available
                // channels.
                iMathsChannelsViewModel.ExpressionBuilderViewModel = expressionBuilderViewModel;
                // The refresh command is optional, and nothing runs when it is null.
                iMathsChannelsViewModel.RefreshExpressionBuilderCommand?.Execute(null);
            }
        }

        /// <summary>
        /// Handles the TextInputMessage.
        /// </summary>
        /// <param name="message">The TextInputMessage.</param>
        private void HandleMathsChannelFilterMessage(TextInputMessage message)
        {
            // The flag is cleared before the filter object is replaced and set again afterwards.
            // Empty or null text leaves filtering off while still storing a filter with that
            // value.
            iMathsChannelsViewModel.IsFilterActive = false;
            iMathsChannelsViewModel.DataFilter = new LibraryItemModelStringFilter { Value = message.Value };
            iMathsChannelsViewModel.IsFilterActive = !string.IsNullOrEmpty(message.Value);
        }

        /// <summary>
        /// Handles the LibraryChannelSelectedMessage.
        /// </summary>
        /// <param name="message">The LibraryChannelSelectedMessage.</param>
        private void HandleDeleteMathsChannelMessage(LibraryChannelSelectedMessage message)
        {
            // Only the user's section is searched. An item from the library section is not
            // removed, and a missing section or an item not in it changes nothing.
            var item = iMathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, Properties.Resources.MyMathsChannels));
            // Removal happens before the selection is cleared and the graph menu is updated.
            item?.Children.Remove(message.Value);

            // The selection is cleared and a blank builder is assigned, so the editor no longer
            // shows the deleted channel.
            iMathsChannelsViewModel.SelectedItem = null;
            iMathsChannelsViewModel.ExpressionBuilderViewModel = new();
            // A deleted channel is no longer among the checked library channels, so this update
            // removes it from the destination's maths section and recomputes values without it.
            UpdateMathsChannelsOnGraphMenu(iGraphViewModel.ChannelListRoot);
            // Rebuilds the input list so the deleted channel is no longer offered to expressions.
            SetIsDirty(false);
        }

        /// <summary>
        /// Handles the ObjectKeyRequestMessage.
        /// </summary>
        /// <param name="message">The ObjectKeyRequestMessage.</param>
        private void HandleMathsChannelSelectedMessage(ObjectKeyRequestMessage message)
        {
            // Dirty mapping and parameter edits are pushed to the shared models before values are
            // recomputed by the graph menu update.
            UpdateMathsChannelValues();
            // Syncs the graph channel list's maths section and recomputes channel values.
            UpdateMathsChannelsOnGraphMenu(iGraphViewModel.ChannelListRoot);
            // Refreshes the available inputs, because the selected item is excluded from them.
            SetIsDirty(false);
            // The data series are refreshed only after the values have been recomputed.
            var graphService = IServiceHelper.GetService<IGraphService>();
            graphService.RefreshDataSeries();
            // The reply is the request's own object key, echoed back to the sender.
            message.Reply(message.ObjectKey);
        }

        /// <summary>
        /// Handles the CheckStateChangedMessage.
        /// </summary>
        /// <param name="forceUpdate">A value indicating whether to force updating the available channels even if they already exist.</param>
        private void HandleMathsChannelAvailableMessage(bool forceUpdate = false)
        {
            // The current builder, when there is one, is set to show on the graph whatever the new
            // check state is.
            if (iMathsChannelsViewModel.ExpressionBuilderViewModel != null)
            {
                // This is assigned directly and does not depend on the message's content.
                iMathsChannelsViewModel.ExpressionBuilderViewModel.ShowOnGraph = true;
            }

            // Re-syncs the destination section with the library's checked channels and recomputes
            // their values.
            UpdateMathsChannelsOnGraphMenu(iGraphViewModel.ChannelListRoot);
            // The message's ForceUpdate value is passed on, so a forced update replaces the
            // available list even when its keys are unchanged.
            SetIsDirty(forceUpdate);
            var graphService = IServiceHelper.GetService<IGraphService>();
            // Data series are refreshed after the recomputation.
            graphService.RefreshDataSeries();
        }

        /// <summary>
        /// Handles the ReloadSignalMessage.
        /// </summary>
        private void HandleMathsChannelsWindowOpenMessage()
        {
            // An open maths channels window is brought to the front and the method returns, so
            // this handler does not create a second window.
            foreach (System.Windows.Window window in System.Windows.Application.Current.Windows)
            {
                if (window is not MathsChannelsView mathsChannelView)
                {
                    continue;
                }

                // Activation runs for the first matching window found.
                mathsChannelView.Activate();
                return;
            }

            // The title and font sizes are copied from the main view model each time a new window
            // is opened.
            iMathsChannelsViewModel.WindowTitle = Properties.Resources.MathsChannelsViewTitle;
            iMathsChannelsViewModel.FontSize = iMainViewModel.FontSize;
            iMathsChannelsViewModel.FontSizeLarge = iMainViewModel.FontSizeLarge;

            // Channel and parameter mappings are loaded from file before the tree is built.
            iFileService.LoadChannelMappings();
            iFileService.LoadParameterMappings();

            // An empty root is replaced by a new expanded root object, not merely cleared.
            if (iMathsChannelsViewModel.LibraryRoot.Children.Any() is false)
            {
                // The root is given a fixed name and starts expanded.
                iMathsChannelsViewModel.LibraryRoot = new()
                {
                    Name = "root",
                    IsExpanded = true,
                };
            }

            // The sections are built only while ChannelsLoaded is false. After that, reopening
            // reuses the existing tree.
            if (iMathsChannelsViewModel.ChannelsLoaded is false)
            {
                // An existing user section in the root is reused; otherwise a new one is created.
                var mathsChannelsSection = iMathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, Properties.Resources.MyMathsChannels)) ?? new LibrarySectionModel(Properties.Resources.MyMathsChannels, true);

                // Available channels are computed here from the graph channels and any user
                // section the root already holds, before the loaded channels are added.
                SetIsDirty(false);
                // LoadMathsChannels receives the current flag and returns the channels together
                // with the new flag value.
                var (passedMathsChannels, channelsLoaded) = iFileService.LoadMathsChannels(iMathsChannelsViewModel.ChannelsLoaded);

                // The returned flag is stored whether or not any channels came back.
                iMathsChannelsViewModel.ChannelsLoaded = channelsLoaded;

                // Load channels from user folder.
                if (passedMathsChannels.Any())
                {
                    // Each loaded channel is wrapped as a tree item and appended to the user
                    // section.
                    mathsChannelsSection.Children.AddRange(passedMathsChannels.Select(LibraryChannelModel.Create));
                }

                // Load channels already present in graph channels.
                mathsChannelsSection.Children.AddRange(iGraphViewModel.ChannelListRoot.GetChannels().Where(c => c.Channel.ChannelType == ChannelTypes.Maths).Select(x => MathsChannelService.GetMathsChannel(x.Channel)).Select(LibraryChannelModel.Create));

                // The first user channel is selected so the window opens with an item selected. No
                // selection is made when the section is empty.
                if (mathsChannelsSection.Children.Any())
                {
                    // Only LibraryChannelModel children are considered for the initial selection.
                    iMathsChannelsViewModel.SelectedItem = mathsChannelsSection.Children.OfType<LibraryChannelModel>().First();
                }

                // The user section is added before the library section, so it comes first in the
                // tree.
                iMathsChannelsViewModel.LibraryRoot.Children.Add(mathsChannelsSection);
                // The library section is built by reflection over the library's tagged methods.
                var mathsChannelLibrarySection = UpdateMathsChannelLibrary();
                // The library section is added to the root after the user section.
                iMathsChannelsViewModel.LibraryRoot.Children.Add(mathsChannelLibrarySection);
            }

            // The new window is owned by the main window. Show is non-modal, so this method
            // returns without waiting for the window to close.
            new MathsChannelsView { Owner = System.Windows.Application.Current.MainWindow }.Show();
        }

        /// <summary>
        /// Handles the DialogResultMessage.
        /// </summary>
        /// <param name="message">The DialogResultMessage.</param>
        private void HandleMathsChannelReplacedMessage(DialogResultMessage message)
        {
            // Any result other than OK leaves files and models unchanged.
            if (message.Value != DialogResult.OK)
            {
                return;
            }

            // Only the user section is saved; library channels are never written here.
            var mathsChannelLibrarySection = iMathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, Properties.Resources.MyMathsChannels));
            // Without a user section there is nothing to save, and mappings are not saved either.
            if (mathsChannelLibrarySection is null)
            {
                // Shouldn't reach here.
                return;
            }

            // Every user channel is saved, checked or not.
            var mathsChannels = mathsChannelLibrarySection.Children.OfType<LibraryChannelModel>().ToList().Select(x => x.MathsChannel).ToList();
            // Channels are saved to file before the graph update and the mapping commit.
            iFileService.SaveMathsChannels(mathsChannels);
            // The destination section and values are updated before mapping edits are committed
            // below.
            UpdateMathsChannelsOnGraphMenu(iGraphViewModel.ChannelListRoot);
            // Dirty mapping and parameter rows are written to the shared models, and both mapping
            // sets are then saved to file.
            UpdateMathsChannelValues();
            iFileService.SaveChannelMappings();
            iFileService.SaveParameterMappings();

            // Focus returns to the main window when one exists; a null main window is skipped.
            System.Windows.Application.Current.MainWindow?.Activate();
        }

        /// <summary>
        /// Handles the KeyValueMessage.
        /// </summary>
        /// <param name="message">The KeyValueMessage.</param>
        private void HandleMathsChannelCreatedMessage(KeyValueMessage message)
        {
            // The message value is a key/value pair; only its key is used here.
            var selectedItem = message.Value;

            // The key is matched against the public field names of MathsChannels by reflection,
            // since Type.GetFields returns public fields only.
            var item = typeof(MathsChannels).GetFields().FirstOrDefault(x => string.Equals(x.Name, selectedItem.Key));
            // An unknown key leaves all mapping and parameter rows unchanged.
            if (item is null)
            {
                return;
            }

            // Edits made for the previously shown channel are committed before both row lists are
            // cleared and rebuilt.
            UpdateMathsChannelValues();
            // Both row lists are cleared here, even when the new channel needs neither kind of
            // row.
            iMathsChannelsViewModel.ChannelMappingModels.Clear();
            iMathsChannelsViewModel.ParameterMappingModels.Clear();
            // Refreshes MappingSourceChannels so the lookup below can find matching source
            // channels.
            SetIsDirty(false);

            // Determine if we have to map any channels.
            var requiresChannelMapping = item.GetCustomAttribute<MathsChannelRequiredAttribute>()?.RequiredChannels;
            // A field without MathsChannelRequiredAttribute gets no channel mapping rows, but its
            // parameters are still read below.
            if (requiresChannelMapping is not null)
            {
                // The named-channels model supplies the current channel assigned to each required
                // name.
                var namedChannelsModel = IServiceHelper.GetService<INamedChannelsModel>();
                foreach (var namedChannel in requiresChannelMapping)
                {
                    // The lookup may return null, and the row then starts without a channel.
                    var mappingChannel = namedChannelsModel.GetChannel(namedChannel);

                    if (mappingChannel is not null)
                    {
                        // A source channel with the same name and both standard channels replaces
                        // the looked-up one, so the row refers to the object held in
                        // MappingSourceChannels. Without such a match, the named-channels model's
                        // object is kept.
                        var retrievedChannel = iMathsChannelsViewModel.MappingSourceChannels.FirstOrDefault(x => string.Equals(x.Name, mappingChannel.Name) && x.StandardChannel == mappingChannel.StandardChannel && x.StandardChannel2 == mappingChannel.StandardChannel2);
                        if (retrievedChannel is not null)
                        {
                            mappingChannel = retrievedChannel;
                        }
                    }

                    // Each row is obtained from the service helper and filled with the required
                    // name, its localized label and the resolved channel.
                    var iMappingModel = IServiceHelper.GetService<IChannelMappingModel>();
                    iMappingModel.Key = namedChannel;
                    iMappingModel.Name = namedChannel.LocalisedString();
                    iMappingModel.Channel = mappingChannel;
                    // IsDirty is cleared after filling, so UpdateMathsChannelValues writes back
                    // only rows changed afterwards.
                    iMappingModel.IsDirty = false;

                    // Rows are added in the order the attribute lists the required channels.
                    iMathsChannelsViewModel.ChannelMappingModels.Add(iMappingModel);
                }
            }

            // Determine if we have to set any parameters.
            var requiresParameterSetting = item.GetCustomAttribute<MathsChannelParameterAttribute>()?.Parameters;
            // Without MathsChannelParameterAttribute the method ends here and the parameter list
            // stays empty.
            if (requiresParameterSetting is null)
            {
                return;
            }

            // The current value of each parameter comes from the shared parameter store.
            var iLibraryMathsChannelParameters = IServiceHelper.GetService<ILibraryMathsChannelParameters>();
            foreach (var libraryMathsChannelParameter in requiresParameterSetting)
            {
                // The stored value becomes the row's starting value.
                var parameterValue = iLibraryMathsChannelParameters.GetParameter(libraryMathsChannelParameter);
                // Each parameter row is obtained from the service helper and filled in.
                var parameter = IServiceHelper.GetService<IParameterMappingModel>();
                parameter.Parameter = libraryMathsChannelParameter;
                parameter.Name = libraryMathsChannelParameter.LocalisedString();
                parameter.Value = parameterValue;
                // Cleared so only later user edits are written back by UpdateMathsChannelValues.
                parameter.IsDirty = false;

                // Rows are added in the order the attribute lists the parameters.
                iMathsChannelsViewModel.ParameterMappingModels.Add(parameter);
            }
        }

        /// <summary>
        /// Gets the maths channel given a channel wrapper.
        /// </summary>
        /// <param name="channelWrapper">The channel wrapper.</param>
        /// <returns>The maths channel.</returns>
        private static MathsChannel GetMathsChannel(ChannelWrapper channelWrapper)
        {
            // A channel whose StandardChannel is not the enum's default takes its localized name.
            // Any other channel keeps its own Name.
            var channelName = channelWrapper.Channel.StandardChannel != default(VBoxChannel) ? channelWrapper.Channel.StandardChannel.LocalisedString() : channelWrapper.Channel.Name;
            // Units come from running the channel through unit conversion with an empty value set;
            // Item1 is the converted channel.
            var units = UnitConversion.ConvertChannel(new(), channelWrapper.Channel, false).Item1.Units;
            // A wrapper with no MathsChannel yields an empty expression.
            var expression = channelWrapper.MathsChannel?.Expression ?? string.Empty;
            // The wrapper's channel type is carried over to the new MathsChannel.
            var channelType = channelWrapper.ChannelType;
            return new(channelName, units, expression, channelType);
        }

        /// <summary>
        /// Refreshes the channels available to the expression builder and the mapping source channels.
        /// </summary>
        /// <param name="forceUpdate">A value indicating whether to force the update.</param>
        private void SetIsDirty(bool forceUpdate = false)
        {
            // Get the list of channels that can be used by maths channels.
            var libraryChannelModels = iGraphViewModel.ChannelListRoot.GetChannels().Where(c => c is not null && !c.IsMathsChannel && !c.IsInternalMathsChannel).ToList();

            // Add the user's maths channels into the channels list.
            var libraryChannelModelsFromFile = iMathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, Properties.Resources.MyMathsChannels));
            // Only a user section that exists and has children adds its channels.
            if (libraryChannelModelsFromFile is { Children: { Count: > 0 } })
            {
                // Only LibraryChannelModel children are taken from the user section.
                var libraryChannelModelsFromFileConvert = libraryChannelModelsFromFile.Children.OfType<LibraryChannelModel>().ToList();
                // User channels are appended after the graph channels, so they follow them in the
                // available list.
                libraryChannelModels.AddRange(libraryChannelModelsFromFileConvert);
            }

            // Create the available channels list for the expression builder control.
            var availableChannelsList = new ObservableCollection<IExpressionBuilderChannelItem>();
            // The selected tree item is left out, by reference, which keeps a channel out of its
            // own input list. Each remaining item is converted with GetMathsChannel.
            foreach (var c in libraryChannelModels.Where(x => x != iMathsChannelsViewModel.SelectedItem).Select(x => GetMathsChannel(x.Channel)))
            {
                // The list is built in full before it is compared with the current one.
                availableChannelsList.Add(c);
            }

            // The list is replaced when forced, when the counts differ, or when any current key is
            // missing from the new list. For example, old {A, B} and new {A, C} have equal counts,
            // but B is missing, so the list is replaced. A reordered but equal set is left as it
            // is.
            if (forceUpdate || iMathsChannelsViewModel.AvailableChannels.Count != availableChannelsList.Count || iMathsChannelsViewModel.AvailableChannels.Any(c => availableChannelsList.All(d => !string.Equals(d.ExpressionBuilderChannelKey, c.ExpressionBuilderChannelKey))))
            {
                // A new collection object is assigned, not the old one edited.
                iMathsChannelsViewModel.AvailableChannels = availableChannelsList;

                // Update mapping source channels.
                ObservableCollection<MelmevoChannel> mappingSourceChannels = [];
                // Mapping sources come from the unfiltered list, so they still include the
                // selected item.
                foreach (var r in libraryChannelModels.Select(x => x.Channel.Channel))
                {
                    mappingSourceChannels.Add(r);
                }

                // MappingSourceChannels is rebuilt only inside this branch, together with the
                // available list.
                iMathsChannelsViewModel.MappingSourceChannels = mappingSourceChannels;
            }
        }

        /// <summary>
        /// Updates the NamedChannels and Parameter Mappings in the IoC.
        /// </summary>
        private void UpdateMathsChannelValues()
        {
            // Dirty rows are written into the shared named-channels model.
            var namedChannelsModel = IServiceHelper.GetService<INamedChannelsModel>();

            // Apply the changed channel mappings.
            foreach (var iMappingModel in iMathsChannelsViewModel.ChannelMappingModels)
            {
                // Only rows with a channel and the dirty flag are written, so a row left without a
                // channel does not change the existing assignment.
                if (iMappingModel.Channel is not null && iMappingModel.IsDirty)
                {
                    // The row's key selects which named channel is assigned.
                    namedChannelsModel.NamedChannels[iMappingModel.Key] = iMappingModel.Channel;
                }
            }

            // Now the parameters.
            var iLibraryMathsChannelParameters = IServiceHelper.GetService<ILibraryMathsChannelParameters>();
            // Parameters are committed after the channel mappings.
            foreach (var iParameterMappingModel in iMathsChannelsViewModel.ParameterMappingModels)
            {
                // Clean rows are skipped; the dirty flags are not reset here.
                if (iParameterMappingModel.IsDirty)
                {
                    // Each dirty parameter's value is stored under its parameter.
                    iLibraryMathsChannelParameters.SetParameter(iParameterMappingModel.Parameter, iParameterMappingModel.Value);
                }
            }
        }

        /// <summary>
        /// Updates the maths channel section in the library.
        /// </summary>
        /// <returns>The updated library section model.</returns>
        private LibrarySectionModel UpdateMathsChannelLibrary()
        {
            // An existing library section is reused; otherwise a new one is created with the
            // localized library name.
            var mathsChannelLibrarySection = iMathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, Properties.Resources.LibraryMathsChannels)) ?? new(Properties.Resources.LibraryMathsChannels);
            // GetRuntimeMethods returns public and non-public methods, inherited ones included, so
            // any method carrying ChannelKeysAttribute contributes keys.
            var mathsChannelsMethods = typeof(MathsChannelLibrary).GetRuntimeMethods();

            // Find all channels.
            var methodChannels = new List<string>();
            // Keys are collected from every tagged method before any item is created.
            foreach (var methodInfo in mathsChannelsMethods)
            {
                // Only the first ChannelKeysAttribute on a method is read.
                var names = methodInfo.GetCustomAttributes<ChannelKeysAttribute>().FirstOrDefault()?.ChannelKeys;
                // Methods without keys, or with an empty key list, are skipped.
                if (names is null || names.Any() is false)
                {
                    continue;
                }

                // Empty keys are dropped, while duplicate keys across methods are kept.
                methodChannels.AddRange(names.Where(name => string.IsNullOrEmpty(name) is false));
            }

            // With no keys at all, the section is returned as found or newly created.
            if (methodChannels.Any() is false)
            {
                // In that case a new section is returned empty.
                return mathsChannelLibrarySection;
            }

            // Load names and descriptions from the resources, skipping keys that have no name.
            var channelInfos = methodChannels.Select(k => (k,
                Properties.Resources.ResourceManager.GetString(k) ?? string.Empty,
                Properties.Resources.ResourceManager.GetString(k + "_Description") ?? string.Empty))
                .Where(x => string.IsNullOrEmpty(x.Item2) is false)
                .OrderBy(x => x.Item2)
                .ToList();

            // The infos were sorted by localized name with the default string comparer, so the
            // order follows the current culture. If every key lacked a name, the section is
            // returned without additions.
            if (channelInfos.Any() is false)
            {
                return mathsChannelLibrarySection;
            }

            // Items are appended in name order.
            foreach (var channelInfo in channelInfos)
            {
                // Item1 is the key, Item2 the localized name and Item3 the description, which may
                // be empty.
                var mathsChannel = LibraryChannelModel.Create(channelInfo.Item1, channelInfo.Item2, channelInfo.Item3);
                // Only items that carry a MathsChannel have a dirty flag to reset.
                if (mathsChannel.Channel.MathsChannel is not null)
                {
                    // Reset so a freshly built library item does not count as edited.
                    mathsChannel.Channel.MathsChannel.IsDirty = false;
                }

                // Items are appended to whatever the section already holds.
                mathsChannelLibrarySection.Children.Add(mathsChannel);
            }

            // The caller attaches the returned section to the root.
            return mathsChannelLibrarySection;
        }

        /// <summary>
        /// Handles the EmptyNotificationMessage by adding a new maths channel with the first free default name.
        /// </summary>
        private void HandleMathsChannelMessage()
        {
            // New channels go only into the user section.
            var myMathsChannelsSection = iMathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, Properties.Resources.MyMathsChannels));
            // Existing names are read from each item's MathsChannel. Items without one give null
            // entries, which never match a generated name, and a missing section gives an empty
            // list.
            var existingNames = myMathsChannelsSection?.Children.OfType<LibraryChannelModel>().Select(c => c.Channel.MathsChannel?.ChannelName).ToList() ?? new List<string?>();

            // Stays empty only if no free name is found.
            var channelName = string.Empty;
            // Searches upward from 1 for the first unused suffix. For example, with the names for
            // 1 and 3 taken, the loop stops at 2.
            for (var index = 1; index < int.MaxValue; index++)
            {
                // Each candidate is the localized prefix followed by the index.
                channelName = $"{Properties.Resources.MathsChannelPrefix}{index}";
                // The comparison is an ordinal, case-sensitive string match.
                if (!existingNames.Contains(channelName))
                {
                    break;
                }

                // On the last index the loop can reach, a taken name is blanked, so the check
                // below adds no channel when every index is used.
                if (index == int.MaxValue - 1)
                {
                    channelName = string.Empty;
                }
            }

            // An empty name means no free suffix exists, and nothing is added.
            if (string.IsNullOrEmpty(channelName))
            {
                return;
            }

            // The new channel starts with empty units and expression and the Maths type.
            var newChannel = LibraryChannelModel.Create(new MathsChannel(channelName, string.Empty, string.Empty, ChannelTypes.Maths));
            // The new channel is inserted at the top of the user section. If there is no user
            // section, the model is created and discarded.
            myMathsChannelsSection?.Children.Insert(0, newChannel);
        }

        /// <summary>
        /// Copies the library's checked channels into the destination's maths section, recomputes
        /// internal channels by reflection, recomputes the checked user channels over every
        /// session, and finally checks and announces the items that were newly added to the
        /// section.
        /// </summary>
        public void UpdateMathsChannelsOnGraphMenu(LibraryItemModel destination, bool displayCheckbox = true)
        {
            // A call made while an update is running returns without doing anything.
            if (updateIsBusy)
            {
                return;
            }

            // The general setting turns off the whole update, including the sync of the
            // destination tree.
            if (IServiceHelper.GetService<IGeneralSettingsModel>().SuppressMathsChannelGeneration)
            {
                return;
            }

            // Waits at most 1000 ms for the lock. On timeout nothing is updated and no error is
            // raised.
            if (!Monitor.TryEnter(this.updateLockObject, 1000))
            {
                return;
            }

            // Set only after the lock is held; the finally block clears it.
            this.updateIsBusy = true;

            // Every return inside the try still runs the finally block, which releases the lock.
            try
            {
                // The destination section is synced first; its new items are announced at the end.
                var (mathsChannelsSection, updatedItems) = UpdateMathsChannelSection(destination);

                // Update library maths channels.
                var mathsChannelLibrarySection = iMathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>().FirstOrDefault(s => string.Equals(s.Name, Properties.Resources.MyMathsChannels));
                // Without a user section, the method returns after the sync, and no values are
                // recomputed.
                if (mathsChannelLibrarySection is null)
                {
                    // The finally block still clears the flag and releases the lock.
                    return;
                }

                // List to update maths channels in the library.
                var channelsToUpdate = mathsChannelLibrarySection.Children.OfType<LibraryChannelModel>().Where(x => x.IsChecked).Select(x => x.MathsChannel).ToList();

                // Values are recomputed only for user channels checked in the library. Internal
                // channels are taken from the destination section and run before the user
                // channels.
                UpdateInternalMathsChannelsOnLibrary(mathsChannelsSection.Children.OfType<LibraryChannelModel>().Where(m => m.IsInternalMathsChannel).ToList());

                // User channels are evaluated across every session after the internal library
                // methods have run.
                UpdateAllMathsChannels(channelsToUpdate);

                // Add selected channels to graph.
                foreach (var channel in updatedItems)
                {
                    // Only newly created items are checked, both the tree item and its channel,
                    // and announced. Items already in the section get no message.
                    channel.IsChecked = true;
                    channel.Channel.IsChecked = true;
                    // One ChannelSelectedMessage is sent per new item.
                    Messenger.Send(ChannelSelectedMessage.Create(channel.Channel));
                }
            }
            finally
            {
                // The flag is cleared before the lock is released, so a thread that gets the lock
                // next finds the flag already cleared.
                this.updateIsBusy = false;
                // The lock is released in finally even when the update throws.
                Monitor.Exit(this.updateLockObject);
            }
        }

        /// <summary>
        /// Recomputes the given channels on every session, on its whole-session model in All mode
        /// or on each lap otherwise.
        /// </summary>
        private void UpdateAllMathsChannels(List<MathsChannel> mathsChannels)
        {
            // The session mode is read once for the whole pass.
            var isAllMode = IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionMode.All;
            // Every session in the sessions model is processed.
            var sessions = IServiceHelper.GetService<ISessionsModel>();

            // Set every maths channel to active. Once the evaluator fails on a channel, then set the channel to not active.
            var channelStatus = mathsChannels.Select((k, a) => (k, true)).ToDictionary();

            // channelStatus is shared by all sessions and laps, so a channel that fails once is
            // written as zero for every later sample in this pass.
            foreach (var session in sessions.SessionModels)
            {
                // In All mode only the whole-session model is evaluated, never the individual
                // laps.
                if (isAllMode)
                {
                    // Processing data is requested once per model processed. Its IsInitialised
                    // flag decides whether InitializedMathsChannelsData sets up the running state
                    // for that model.
                    var iMathsChannelsProcessingData = IServiceHelper.GetService<IMathsChannelsProcessingData>();
                    // The whole-session model is processed as one sequence of samples.
                    UpdateMathsChannelsOnGraph(session.WholeSessionModel, iMathsChannelsProcessingData, mathsChannels, channelStatus);
                }
                else
                {
                    // Otherwise each lap is processed as its own sequence.
                    foreach (var lapModel in session.LapModels)
                    {
                        // Requested separately for each lap.
                        var iMathsChannelsProcessingData = IServiceHelper.GetService<IMathsChannelsProcessingData>();
                        // Each lap is evaluated with the shared channelStatus.
                        UpdateMathsChannelsOnGraph(lapModel, iMathsChannelsProcessingData, mathsChannels, channelStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Determines if the Expression is in a valid format.
        /// </summary>
        /// <param name="expressionElement">The ExpressionElement.</param>
        /// <returns>A value indicating whether the Expression is in a valid format.</returns>
        private static bool IsExpressionInValidFormat(ExpressionElement expressionElement)
        {
            // Returns true when the element has no channel yet, or when reading Channel throws
            // ArgumentException. A true result means the channel must be resolved from the
            // element's name.
            try
            {
                // Throws argument exception here if the expression has been typed in.
                return expressionElement.Channel is null;
            }
            catch (ArgumentException)
            {
                // A typed-in element is treated the same as one without a channel.
                return true;
            }
        }

        /// <summary>
        /// Updates the mathsChannel on iLapModel with the specified model channels.
        /// </summary>
        /// <param name="iLapModel">The ILapModel.</param>
        /// <param name="iMathsChannelsProcessingData">The IMathsChannelsProcessingData.</param>
        /// <param name="mathsChannels">The MathsChannels.</param>
        /// <param name="channelStatus">A dictionary indicating whether each channel is active.</param>
        private void UpdateMathsChannelsOnGraph(
            ILapModel iLapModel,
            IMathsChannelsProcessingData iMathsChannelsProcessingData,
            List<MathsChannel> mathsChannels,
            Dictionary<MathsChannel, bool> channelStatus)
        {
            // Set to the first index processed.
            int minSampleIndex;
            // Exclusive upper bound of the indices processed.
            int maxSampleIndex;

            // Keys ending in "|All" are whole-session models. For example, a lap of 100 samples
            // processes indices 2 to 97, while a whole session of 100 processes 0 to 99; a lap of
            // 4 or fewer samples processes none.
            if (!iLapModel.Key.EndsWith("|All"))
            {
                // We don't use the first two and last two samples of a lap, so only process baseline index to max index - 2.
                maxSampleIndex = iLapModel.AlignmentSampleModels.Count - 2;
                // The first two samples of a lap are skipped.
                minSampleIndex = 2;
            }
            else
            {
                // Include the first and last 2 samples.
                maxSampleIndex = iLapModel.AlignmentSampleModels.Count;
                // A whole session starts at the first sample.
                minSampleIndex = 0;
            }

            // Samples are processed in index order, because the processing data carries each
            // sample's values forward to the next.
            for (var sampleIndex = minSampleIndex; sampleIndex < maxSampleIndex; sampleIndex++)
            {
                // The sample at the current index is read from the lap's alignment list.
                var sample = iLapModel.AlignmentSampleModels[sampleIndex];
                foreach (var mathsChannel in mathsChannels)
                {
                    // Every channel is first set to 0 on the sample, so a channel that is skipped
                    // or fails still has a value.
                    sample.SetMathsChannel(iLapModel.Session, mathsChannel.ChannelName, 0);
                }

                // Evaluates all channels for this sample and advances the running state.
                this.UpdateMathsChannelsOnGraph(mathsChannels, sample, iMathsChannelsProcessingData, channelStatus, iLapModel.Session);
                // The sample is written back to the same index.
                iLapModel.AlignmentSampleModels[sampleIndex] = sample;
            }
        }

        /// <summary>
        /// For each library method tagged with channel keys that match an internal channel in the
        /// list, invokes the method once per whole-session model in All mode or once per lap
        /// otherwise.
        /// </summary>
        private static void UpdateInternalMathsChannelsOnLibrary(List<LibraryChannelModel> internalMathsChannels)
        {
            // The session mode is read once before any method runs.
            var isAllMode = IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionMode.All;
            var sessions = IServiceHelper.GetService<ISessionsModel>();

            // Methods are invoked on this instance, and they are listed from its runtime type.
            var mathsChannelLibrary = IServiceHelper.GetService<MathsChannelLibrary>();

            // Both public and non-public methods are listed.
            foreach (var methodInfo in mathsChannelLibrary.GetType().GetRuntimeMethods())
            {
                // Only the first ChannelKeysAttribute on a method is read.
                var names = methodInfo.GetCustomAttributes<ChannelKeysAttribute>().FirstOrDefault()?.ChannelKeys;
                // Methods without keys are skipped.
                if (names is null || names.Any() is false)
                {
                    continue;
                }

                // A method runs once even if several internal channels match its keys.
                var method = internalMathsChannels.FirstOrDefault(c => c.InternalMathsChannel is not null && names.Contains<string>(c.InternalMathsChannel.Value.Key));
                // Methods whose keys match no internal channel in the list are not invoked.
                if (method == null)
                {
                    continue;
                }

                // Every session is processed for each matching method.
                foreach (var session in sessions.SessionModels)
                {
                    // The mode decides whether the method receives the whole-session model or each
                    // lap.
                    if (isAllMode)
                    {
                        // Invoke passes the model as the method's only argument, and any return
                        // value is discarded.
                        _ = methodInfo.Invoke(mathsChannelLibrary, [session.WholeSessionModel]);
                        // Laps are skipped in All mode.
                        continue;
                    }

                    // Each lap model is passed in turn.
                    foreach (var channelModel in session.LapModels)
                    {
                        // The same method is invoked once per lap.
                        _ = methodInfo.Invoke(mathsChannelLibrary, [channelModel]);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the maths channels on the graph.
        /// </summary>
        /// <param name="mathsChannels">The maths channels.</param>
        /// <param name="iSampleModel">The ISampleModel.</param>
        /// <param name="iMathsChannelsProcessingData">The IMathsChannelsProcessingData.</param>
        /// <param name="channelStatus">The channel status.</param>
        /// <param name="iSessionModel">The ISessionModel.</param>
        private void UpdateMathsChannelsOnGraph(List<MathsChannel> mathsChannels, ISampleModel iSampleModel, IMathsChannelsProcessingData iMathsChannelsProcessingData, Dictionary<MathsChannel, bool> channelStatus, ISessionModel iSessionModel)
        {
            // With no channels, the processing data is left uninitialised.
            if (mathsChannels.Count == 0)
            {
                return;
            }

            // Sets up the running state on the first sample this processing data sees; later calls
            // return at once.
            InitializedMathsChannelsData(iMathsChannelsProcessingData, iSampleModel, mathsChannels);

            // Maths channels will be applied to each corresponding sample.
            var timeDifference = iSampleModel.GetChannelValue(VBoxChannel.Utc) - iMathsChannelsProcessingData.Utc;

            // timeDifference is this sample's Utc minus the Utc stored when a previous value was
            // last recorded. For example, samples at 10.0 s and 10.1 s give 0.1. On the first
            // sample it is 0, and if no channel tracks previous values the stored Utc never moves.
            foreach (var mathsChannel in mathsChannels)
            {
                double channelValue;
                double rawValue;
                bool channelEvaluated;

                // If the equation up to now cannot be evaluated, don't evaluate it again because it will definitely fail.
                if (!channelStatus[mathsChannel])
                {
                    // Add the maths channel as a null value if it cannot be applied.
                    channelValue = 0;
                    rawValue = 0;
                    // Set true only so the status check below leaves the entry, already false, as
                    // it is.
                    channelEvaluated = true;
                }
                else
                {
                    (channelValue, rawValue, channelEvaluated) = this.EvaluateExpression(mathsChannel, iSampleModel, iMathsChannelsProcessingData, timeDifference);
                }

                // Stores the result before any accumulation or integration. On the next sample,
                // EvaluateExpression reads it as the previous raw value, and the loop below copies
                // it into the previous model.
                iMathsChannelsProcessingData.RawValues[mathsChannel.ChannelName] = rawValue;

                // Once a channel's status is false, it stays false for the rest of the pass.
                if (!channelEvaluated)
                {
                    // Set the channel status to false for this channel, because the evaluation has failed.
                    channelStatus[mathsChannel] = false;
                }

                var convertedValue = UnitConversion.ConvertChannel(new(new List<double> { channelValue }), null, false);


                // The stored value is the accumulated or integrated total when those flags are
                // set, otherwise the raw result.
                iSampleModel.SetMathsChannel(iSessionModel, mathsChannel.ChannelName, channelValue, mathsChannel.Units);
            }

            // Advances the running state for every tracked channel: the maths channels themselves
            // and the input channels their expressions use.
            foreach (var melmevoChannel in iMathsChannelsProcessingData.ChannelsForProcessing)
            {
                // A NaN value skips the channel's state update for this sample.
                var currentValue = iSampleModel.GetChannelValue(melmevoChannel);

                if (double.IsNaN(currentValue))
                {
                    continue;
                }

                // Get current lap time in seconds.
                var currentUtc = iSampleModel.GetChannelValue(VBoxChannel.Utc);

                // NaN marks a kind of state that is not tracked for this channel; each one is
                // filled only when the channel is in the matching set.
                double previousValue = double.NaN;
                double accumulateValue = double.NaN;
                double integrateValue = double.NaN;

                if (iMathsChannelsProcessingData.UsesPreviousSample.Contains(melmevoChannel.Name))
                {
                    // The value recorded for the previous sample.
                    previousValue = iMathsChannelsProcessingData.PreviousSampleModel.GetChannelValue(melmevoChannel);

                    // Replace NaN values with the channel value, so ROC will be 0 the first time this is read.
                    if (double.IsNaN(previousValue))
                    {
                        previousValue = currentValue;
                    }

                    // If previous value is still NaN, set to zero.
                    if (double.IsNaN(previousValue))
                    {
                        var previousChannel = melmevoChannel.Clone();
                        previousChannel.Value = 0;
                        iMathsChannelsProcessingData.PreviousSampleModel.SetChannel(iSessionModel, previousChannel);
                    }
                }

                if (iMathsChannelsProcessingData.UsesAccumulationSample.Contains(melmevoChannel.Name))
                {
                    // The running sum stored so far.
                    accumulateValue = iMathsChannelsProcessingData.AccumulationSampleModel.GetChannelValue(melmevoChannel);

                    // Replace NaN values with the channel value.
                    if (double.IsNaN(accumulateValue))
                    {
                        // The accumulation model is seeded with the current value, but the local
                        // value stays NaN, so accumulation is skipped below for this sample and
                        // starts from the next one.
                        var integrateChannel = melmevoChannel.Clone();
                        integrateChannel.Value = currentValue;
                        iMathsChannelsProcessingData.AccumulationSampleModel.SetChannel(iSessionModel, integrateChannel);
                    }
                }

                if (iMathsChannelsProcessingData.UsesIntegrationSample.Contains(melmevoChannel.Name))
                {
                    // The running integral stored so far.
                    integrateValue = iMathsChannelsProcessingData.IntegrationSampleModel.GetChannelValue(melmevoChannel);

                    // Initialise NaN integration values to zero.
                    if (double.IsNaN(integrateValue))
                    {
                        // Integration is seeded at 0, while the local value stays NaN, so no step
                        // is added for this sample.
                        var integrateChannel = melmevoChannel.Clone();
                        integrateChannel.Value = 0;
                        iMathsChannelsProcessingData.IntegrationSampleModel.SetChannel(iSessionModel, integrateChannel);
                    }
                }

                if (double.IsNaN(currentValue))
                {
                    // The values in lap data alignment samples contain NaN values. Don't apply them.
                    continue;
                }

                // A channel with no previous, accumulation or integration state has nothing to
                // advance.
                if (double.IsNaN(previousValue) && double.IsNaN(accumulateValue) && double.IsNaN(integrateValue))
                {
                    // No reason to load this since there is no previous value.
                    continue;
                }

                // A name match separates maths channels from the input channels they use.
                var mathsChannel = mathsChannels.FirstOrDefault(c => string.Equals(c.ChannelName, melmevoChannel.Name));

                if (mathsChannel is not null)
                {
                    // An integrating maths channel stores the sample's current value as the total
                    // that EvaluateExpression reads back next time, instead of adding another step
                    // here.
                    if (double.IsNaN(integrateValue) is false && mathsChannel.Integrate)
                    {
                        var integrateChannel = melmevoChannel.Clone();

                        // Set the raw value, which does not use intermediate expressions.
                        integrateChannel.Value = currentValue;

                        iMathsChannelsProcessingData.IntegrationSampleModel.SetChannel(iSessionModel, integrateChannel);
                    }
                    else if (double.IsNaN(integrateValue) is false && double.IsNaN(previousValue) is false)
                    {
                        var integrateChannel = melmevoChannel.Clone();
                        integrateChannel.Value = (currentValue + previousValue) * timeDifference / 2;
                        integrateChannel.Value += integrateValue;
                        iMathsChannelsProcessingData.IntegrationSampleModel.SetChannel(iSessionModel, integrateChannel);
                    }

                    // An accumulating maths channel stores the sample's current value as its
                    // running total.
                    if (double.IsNaN(accumulateValue) is false && mathsChannel.Accumulate)
                    {
                        var accumulateChannel = melmevoChannel.Clone();
                        accumulateChannel.Value = currentValue;
                        iMathsChannelsProcessingData.AccumulationSampleModel.SetChannel(iSessionModel, accumulateChannel);
                    }
                    else if (double.IsNaN(accumulateValue) is false)
                    {
                        // Otherwise the current value is added to the stored sum, so 10 stored and
                        // 3 current give 13.
                        var accumulateChannel = melmevoChannel.Clone();
                        accumulateChannel.Value = accumulateValue + currentValue;
                        iMathsChannelsProcessingData.AccumulationSampleModel.SetChannel(iSessionModel, accumulateChannel);
                    }

                    // The previous model gets the channel's raw result from RawValues, or the
                    // current value when none is stored, so prev and ROC of a maths channel use
                    // its unaccumulated value. The stored Utc then moves to this sample.
                    if (double.IsNaN(previousValue) is false)
                    {
                        var previousChannel = melmevoChannel.Clone();
                        previousChannel.Value = iMathsChannelsProcessingData.RawValues.GetValueOrDefault(melmevoChannel.Name, currentValue);
                        iMathsChannelsProcessingData.PreviousSampleModel.SetChannel(iSessionModel, previousChannel);
                        iMathsChannelsProcessingData.Utc = currentUtc;
                    }
                }
                else
                {
                    // Input channels are integrated with the same trapezoid step, using the local
                    // timeDifference computed before this loop.
                    if (double.IsNaN(integrateValue) is false && double.IsNaN(previousValue) is false)
                    {
                        var incrementTime = (currentValue + previousValue) * timeDifference / 2;

                        var integrateChannel = melmevoChannel.Clone();
                        integrateChannel.Value = integrateValue + incrementTime;
                        iMathsChannelsProcessingData.IntegrationSampleModel.SetChannel(iSessionModel, integrateChannel);
                    }

                    // Input channels accumulate by simple addition.
                    if (double.IsNaN(accumulateValue) is false)
                    {
                        var accumulateChannel = melmevoChannel.Clone();
                        accumulateChannel.Value = accumulateValue + currentValue;
                        iMathsChannelsProcessingData.AccumulationSampleModel.SetChannel(iSessionModel, accumulateChannel);
                    }

                    // For input channels the previous value becomes the current one, and the
                    // stored Utc advances.
                    if (double.IsNaN(previousValue) is false)
                    {
                        var previousChannel = melmevoChannel.Clone();
                        previousChannel.Value = currentValue;
                        iMathsChannelsProcessingData.PreviousSampleModel.SetChannel(iSessionModel, previousChannel);
                        iMathsChannelsProcessingData.Utc = currentUtc;
                    }
                }
            }
        }

        /// <summary>
        /// Initializes the maths channels processing data.
        /// </summary>
        /// <param name="iMathsChannelsProcessingData">The IMathsChannelsProcessingData.</param>
        /// <param name="iSampleModel">The ISampleModel.</param>
        /// <param name="mathsChannels">The MathsChannels.</param>
        private static void InitializedMathsChannelsData(IMathsChannelsProcessingData iMathsChannelsProcessingData, ISampleModel iSampleModel, List<MathsChannel> mathsChannels)
        {
            // The tracking sets and the channel list are filled only here, once per processing
            // data.
            if (iMathsChannelsProcessingData.IsInitialised)
            {
                return;
            }

            // Set Utc so that ROC knows how to increment values.
            iMathsChannelsProcessingData.Utc = iSampleModel.GetChannelValue(VBoxChannel.Utc);

            // Get all maths channels that should be decoded.
            foreach (var mathsChannel in mathsChannels)
            {
                // Each maths channel is itself tracked as a zero-valued channel with its name and
                // units.
                iMathsChannelsProcessingData.ChannelsForProcessing.Add(new MelmevoChannel(mathsChannel.ChannelName, 0, mathsChannel.Units));

                // Accumulating channels are tracked in the accumulation set.
                if (mathsChannel.Accumulate)
                {
                    iMathsChannelsProcessingData.UsesAccumulationSample.Add(mathsChannel.ChannelName);
                }

                // Integrating channels need both the integration total and the previous value for
                // the trapezoid step.
                if (mathsChannel.Integrate)
                {
                    iMathsChannelsProcessingData.UsesIntegrationSample.Add(mathsChannel.ChannelName);
                    iMathsChannelsProcessingData.UsesPreviousSample.Add(mathsChannel.ChannelName);
                }

                // A channel without elements adds nothing further.
                if (mathsChannel.ElementsUsed.Count == 0)
                {
                    continue;
                }

                foreach (var element in mathsChannel.ElementsUsed)
                {
                    // The first time this method is called, channels exist.
                    if (IsExpressionInValidFormat(element))
                    {
                        // The element's channel is resolved by parsing its name with detokenizing,
                        // and it is then set as a zero-valued channel with an empty name and the
                        // element's unit.
                        var vboxChannel = VBoxChannelParser.Parse(element.ChannelName, TextTokenizerExtensions.DetokenizeText, true, null);
                        element.SetChannel(new(string.Empty, 0, vboxChannel, element.ChannelUnit));
                    }

                    // Each input channel is added once, as judged by Contains.
                    if (!iMathsChannelsProcessingData.ChannelsForProcessing.Contains(element.Channel))
                    {
                        iMathsChannelsProcessingData.ChannelsForProcessing.Add(element.Channel);
                    }

                    // Elements inserted with a prev_ or roc_ prefix need the previous sample's
                    // value.
                    if (element.InsertText.StartsWith("prev_") || element.InsertText.StartsWith("roc_"))
                    {
                        if (!iMathsChannelsProcessingData.UsesPreviousSample.Contains(element.ChannelName))
                        {
                            iMathsChannelsProcessingData.UsesPreviousSample.Add(element.Channel.Name);
                        }
                    }

                    // An accum_ element needs the running sum of its channel.
                    if (element.InsertText.StartsWith("accum_") && !iMathsChannelsProcessingData.UsesAccumulationSample.Contains(element.Channel.Name))
                    {
                        iMathsChannelsProcessingData.UsesAccumulationSample.Add(element.Channel.Name);
                    }

                    // Elements without the intgr_ prefix need no integration state.
                    if (!element.InsertText.StartsWith("intgr_"))
                    {
                        continue;
                    }

                    // An intgr_ element needs the running integral of its channel.
                    if (!iMathsChannelsProcessingData.UsesIntegrationSample.Contains(element.Channel.Name))
                    {
                        iMathsChannelsProcessingData.UsesIntegrationSample.Add(element.Channel.Name);
                    }

                    // The integrated channel must also use the previous sample.
                    if (!iMathsChannelsProcessingData.UsesPreviousSample.Contains(element.Channel.Name))
                    {
                        iMathsChannelsProcessingData.UsesPreviousSample.Add(element.Channel.Name);
                    }
                }
            }

            // A sample with no maths channel entries gets a zero entry for each channel.
            if (iSampleModel.MathsChannels.Count == 0)
            {
                foreach (var mathsChannel in mathsChannels)
                {
                    iSampleModel.MathsChannels[mathsChannel.ChannelName] = 0;
                }
            }

            // The first sample seeds all three state models, so previous values equal current ones
            // and ROC starts at 0.
            iSampleModel.CopyTo(iMathsChannelsProcessingData.PreviousSampleModel);
            iSampleModel.CopyTo(iMathsChannelsProcessingData.IntegrationSampleModel, false);
            iSampleModel.CopyTo(iMathsChannelsProcessingData.AccumulationSampleModel, false);

            // Initialization is complete.
            iMathsChannelsProcessingData.IsInitialised = true;
        }

        /// <summary>
        /// Evaluates the expression in mathsChannel.
        /// </summary>
        /// <param name="mathsChannel">The mathsChannel.</param>
        /// <param name="iSampleModel">The sampleModel.</param>
        /// <param name="iMathsChannelsProcessingData">The IMathsChannelsProcessingData.</param>
        /// <param name="timeDifference">The time difference.</param>
        /// <returns>A tuple containing the channel value, raw value and whether the channel was evaluated successfully.</returns>
        private (double ChannelValue, double RawValue, bool ChannelEvaluated) EvaluateExpression(MathsChannel mathsChannel, ISampleModel iSampleModel, IMathsChannelsProcessingData iMathsChannelsProcessingData, double timeDifference)
        {
            // Attempt to evaluate the expression from the maths channel.
            var channelEvaluated = true;

            // Don't evaluate channels, whose expressions have no elements.
            if (mathsChannel.ElementsUsed.Count == 0 || string.IsNullOrEmpty(mathsChannel.Expression))
            {
                // A blank expression or one with no elements yields 0 and counts as success, so it
                // is never marked as failed.
                return (0, 0, channelEvaluated);
            }

            // A new evaluator is built for every channel on every sample.
            var evaluator = new ExpressionEvaluator(mathsChannel.Expression, true);

            // Keys are insert texts, and values are the numbers the evaluator substitutes for
            // them.
            Dictionary<string, double> evaluationDictionary = [];

            // Get the id and values for each element used.
            var elementsForEvaluation = UpdateBacklogElements(mathsChannel.ElementsUsed.ToList(), iSampleModel, iMathsChannelsProcessingData);

            // Each element adds one entry keyed by its insert text. A plain name maps to the
            // current value, and each prefixed form built by GetInsertText maps to its previous,
            // rate, integral or running-sum value. A repeated key makes Dictionary.Add throw.
            foreach (var aBacklogElement in elementsForEvaluation)
            {
                // Elements with an empty parameter name add no entry, so the counts compared after
                // the loop no longer match.
                if (string.IsNullOrEmpty(aBacklogElement.ParameterName))
                {
                    continue;
                }

                // An element inserted without a mode prefix uses the channel's current value.
                if (String.Equals(aBacklogElement.ExpressionElement.InsertText, aBacklogElement.ParameterName))
                {
                    // Plain elements take the converted current value.
                    evaluationDictionary.Add(aBacklogElement.ParameterName, aBacklogElement.ChannelValue);
                    continue;
                }

                // The four prefixed forms are built so the element's insert text can be matched
                // against each one.
                var previousInsertText = GetInsertText(ElementMode.PreviousChannel, aBacklogElement.ParameterName);
                var rocInsertText = GetInsertText(ElementMode.ROC, aBacklogElement.ParameterName);
                var integratedInsertText = GetInsertText(ElementMode.IntegratedChannel, aBacklogElement.ParameterName);
                var accumulateInsertText = GetInsertText(ElementMode.AccumulatedChannel, aBacklogElement.ParameterName);

                // A previous-channel element takes the value recorded for the previous sample.
                if (String.Equals(aBacklogElement.ExpressionElement.InsertText, previousInsertText))
                {
                    evaluationDictionary.Add(previousInsertText, aBacklogElement.PreviousValue);
                }
                else if (String.Equals(aBacklogElement.ExpressionElement.InsertText, rocInsertText))
                {
                    // The rate of change is (current − previous) / Δt, for example (12 − 10) / 0.5
                    // = 4. When Δt equals 0 within 1e-11, the rate is 0.
                    var rocValue = Melmevo.Core.Maths.Compare(timeDifference, 0, 0.00000000001) is not ValueIs.Equals ? (aBacklogElement.ChannelValue - aBacklogElement.PreviousValue) / timeDifference : 0.0;
                    evaluationDictionary.Add(rocInsertText, rocValue);
                }
                else if (String.Equals(aBacklogElement.ExpressionElement.InsertText, integratedInsertText))
                {
                    // The addition of aBacklogElement.IntegrateValue may cause the value to be infinity or NAN at times. That is acceptable.
                    var incrementTime = (aBacklogElement.ChannelValue + aBacklogElement.PreviousValue) * timeDifference / 2;
                    // A trapezoid step plus the stored integral; current 4, previous 2, Δt 0.1 and
                    // stored 1.0 give 1.3.
                    incrementTime += aBacklogElement.IntegrateValue;
                    evaluationDictionary.Add(integratedInsertText, incrementTime);
                }
                else if (String.Equals(aBacklogElement.ExpressionElement.InsertText, accumulateInsertText))
                {
                    // A NaN running sum is treated as 0, so the first accumulated value equals the
                    // current value.
                    if (double.IsNaN(aBacklogElement.AccumulateValue))
                    {
                        aBacklogElement.AccumulateValue = 0;
                    }

                    // The stored sum plus the current value.
                    var accumulateValue = aBacklogElement.AccumulateValue + aBacklogElement.ChannelValue;
                    evaluationDictionary.Add(accumulateInsertText, accumulateValue);
                }
            }

            // When this condition is met, then it means the expression could not be evaluated.
            var elementsMissing = !(elementsForEvaluation.Count == evaluationDictionary.Count);

            // Stays 0 when elements are missing. The evaluator is then not called, and
            // channelEvaluated remains true.
            object result = 0;

            // Attempt to evaluate the expression from the maths channel.
            try
            {
                // Evaluation runs only when every element produced an entry.
                if (!elementsMissing)
                {
                    // The evaluator receives the dictionary of insert-text values.
                    result = evaluator.Evaluate(evaluationDictionary);
                    channelEvaluated = true;
                }
            }
            catch
            {
                // Something has gone wrong.
                channelEvaluated = false;
                // An exception yields 0 and marks failure, which stops evaluation of this channel
                // for the rest of the pass.
                result = 0;
            }

            // The evaluator's object result is converted with the invariant culture.
            var rawValue = Convert.ToDouble(result, CultureInfo.InvariantCulture);
            var channelValue = rawValue;

            // With missing elements, neither accumulation nor integration is applied.
            if (elementsMissing)
            {
                // In that case both returned values are 0.
                return (channelValue, rawValue, channelEvaluated);
            }

            // Accumulate takes precedence, so a channel flagged for both is only accumulated.
            if (mathsChannel.Accumulate)
            {
                // The running total is read from the accumulation model by channel name.
                var accumulateValue = iMathsChannelsProcessingData.AccumulationSampleModel.GetChannelValue(mathsChannel.ChannelName);

                if (double.IsNaN(accumulateValue))
                {
                    // A NaN total starts the sum at 0.
                    accumulateValue = 0;
                }

                // For example, stored 10 and result 3 give 13.
                accumulateValue += channelValue;
                channelValue = accumulateValue;
            }
            else if (mathsChannel.Integrate)
            {
                // The running integral is read from the integration model by channel name.
                var integratedValue = iMathsChannelsProcessingData.IntegrationSampleModel.GetChannelValue(mathsChannel.ChannelName);
                if (double.IsNaN(integratedValue))
                {
                    integratedValue = 0;
                }

                // RawValues is updated only after this method returns, so it still holds the
                // previous sample's raw result, or 0 when absent.
                iMathsChannelsProcessingData.RawValues.TryGetValue(mathsChannel.ChannelName, out var previousValue);

                // For example, result 4, previous 2, Δt 0.1 and stored 1 give 1 + 0.3 = 1.3.
                integratedValue += (channelValue + previousValue) * timeDifference / 2;
                channelValue = integratedValue;
            }

            // The raw value is returned alongside the total so the caller can store it in
            // RawValues.
            return (channelValue, rawValue, channelEvaluated);
        }

        /// <summary>
        /// Updates the elements for evaluation in the backlog.
        /// </summary>
        /// <param name="expressionElements">The expression elements in the backlog.</param>
        /// <param name="iSampleModel">The ISampleModel.</param>
        /// <param name="iMathsChannelsProcessingData">The IMathsChannelsProcessingData.</param>
        /// <returns>The updated backlog.</returns>
        private static List<ExpressionElementState> UpdateBacklogElements(List<ExpressionElement> expressionElements, ISampleModel iSampleModel, IMathsChannelsProcessingData iMathsChannelsProcessingData)
        {
            // Create the list of elements for evaluation.
            var elementsForEvaluation = new List<ExpressionElementState>();

            // Each expression element becomes one state entry, in the same order.
            foreach (var expressionElement in expressionElements)
            {
                // Create the element for evaluation.
                var element = ExpressionElementState.Create(expressionElement);

                // Only channel and static method elements carry values.
                if (expressionElement.Type != ExpressionElementType.Channel && expressionElement.Type != ExpressionElementType.StaticMethod)
                {
                    // Parameter name will be empty, so just add it.
                    elementsForEvaluation.Add(element);
                    // Such elements add an entry without a parameter name.
                    continue;
                }

                // Get the value of the channel.
                var channelValue = iSampleModel.GetChannelValue(expressionElement.Channel);

                // If channel value is NAN it is missing which will cause problems with Math statements.
                if (double.IsNaN(channelValue))
                {
                    // A NaN channel gets no parameter name, so EvaluateExpression skips evaluation
                    // for this sample.
                    elementsForEvaluation.Add(element);
                    continue;
                }

                // Only the current value is unit-converted; Item2[0] is the converted number. The
                // previous, integrated and accumulated values are read unconverted from the state
                // models.
                var convertedValue = UnitConversion.ConvertChannel(new(new List<double> { channelValue }), expressionElement.Channel, false).Item2[0];
                // The element's text without its mode prefix; the prefixed forms are built from it
                // below.
                var parameterName = expressionElement.InnerTextWithoutMode;

                // Find calculated channels from the previous sample models.
                var previousInsertString = GetInsertText(ElementMode.PreviousChannel, parameterName);
                // The rate and the integral both need the previous value.
                var rocInsertString = GetInsertText(ElementMode.ROC, parameterName);
                var integratedInsertString = GetInsertText(ElementMode.IntegratedChannel, parameterName);
                var accumulateInsertString = GetInsertText(ElementMode.AccumulatedChannel, parameterName);

                // The previous value is read only for prev, ROC and integrated forms, and is 0
                // otherwise.
                var previousValue = new List<string> { previousInsertString, rocInsertString, integratedInsertString }.Contains(expressionElement.InsertText)
                                               ? iMathsChannelsProcessingData.PreviousSampleModel.GetChannelValue(expressionElement.Channel)
                                               : 0;

                // The stored integral is read only for the integrated form.
                var integratedValue = string.Equals(expressionElement.InsertText, integratedInsertString) ? iMathsChannelsProcessingData.IntegrationSampleModel.GetChannelValue(expressionElement.Channel) : 0;
                // The stored sum is read only for the accumulated form.
                var accumulateValue = string.Equals(expressionElement.InsertText, accumulateInsertString) ? iMathsChannelsProcessingData.AccumulationSampleModel.GetChannelValue(expressionElement.Channel) : 0;

                // The element, converted value, previous value, sum, integral and parameter name,
                // in that order.
                elementsForEvaluation.Add(new(expressionElement, convertedValue, previousValue, accumulateValue, integratedValue, parameterName));
            }

            // Returned in the original element order for EvaluateExpression.
            return elementsForEvaluation;
        }

        /// <summary>
        /// Gets the insert text of a parameter for the given element mode.
        /// </summary>
        /// <param name="elementMode">The element mode.</param>
        /// <param name="parameterName">The parameter name.</param>
        /// <returns>The parameter name prefixed for the element mode.</returns>
        private static string GetInsertText(ElementMode elementMode, string parameterName)
        {
            // The mode's prefix followed by the parameter name.
            return ExpressionElement.ElementPrefixFromMode(elementMode) + parameterName;
        }

        #endregion


    }
}
