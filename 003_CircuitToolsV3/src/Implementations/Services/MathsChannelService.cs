/*
 * Keeps the maths channels view's user and library channel lists in step with the graph channel
 * tree, and computes the channel values into the session samples. Messenger messages drive the
 * editing cycle. Opening the view loads the channels and captures a snapshot. Selecting a channel
 * commits the expression builder's state to the previously edited channel. Save persists the
 * channels and takes a new snapshot, and Cancel restores the last snapshot. After most of these
 * steps UpdateMathsChannelsOnGraphMenu rebuilds the graph's maths section, runs the library
 * calculations through reflection and evaluates the checked channels sample by sample. Evaluators
 * are cached by their expression text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using ActiproSoftware.Windows.Extensions;
using Melmevo.Core;
using Melmevo.DataSource;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Implementations.Views;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.MathsChannel;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Properties;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.WPF.Controls;
using ExtensionMethods = CircuitToolsV3.Implementations.Extensions.ExtensionMethods;

namespace CircuitToolsV3.Implementations.Services;

/// <summary>
/// Service for maths channels.
/// </summary>
public class MathsChannelService : ServiceBase, IMathsChannelService, IInitializeService, IRecipient<AddMathsChannel>, IRecipient<SaveMathsChannels>, IRecipient<CancelMathsChannels>, IRecipient<FilterMathsChannels>, IRecipient<DeleteMathsChannel>, IRecipient<CommitMathsChannel>, IRecipient<SelectInternalMathsChannel>, IRecipient<SelectMathsChannel>, IRecipient<CloseMathsChannelsView>, IRecipient<ApplyMathsChannels>, IRecipient<RefreshMathsChannels>, IRecipient<ShowMathsChannelsView>, IRecipient<CheckStateChangedMessage>
{
    #region Private fields

    private IFileService fileService;
    private IMainViewModel mainViewModel;
    private IGraphViewModel graphViewModel;
    private IMathsChannelsViewModel mathsChannelsViewModel;
    /// <summary>
    /// Parsed evaluators keyed by exact expression text and reused across samples, laps and later
    /// updates. Nothing in this class removes entries. Two channels with identical expression text
    /// share one evaluator.
    /// </summary>
    private readonly Dictionary<string, ExpressionEvaluator> evaluatorCache;
    /// <summary>
    /// The user channel whose fields the expression builder currently shows. CommitEditingChannel
    /// writes the builder back into it before another selection, a save or an internal-channel
    /// selection replaces the builder. It is null when nothing, a non-maths item or an internal
    /// channel is selected, and after the view closes.
    /// </summary>
    private LibraryChannelModel currentEditingChannel;
    /// <summary>
    /// True only while RestoreChannelSnapshot rebuilds the library. Any RefreshMathsChannels
    /// message received during the rebuild does nothing, and the cancel handler runs one full
    /// refresh itself afterwards.
    /// </summary>
    private bool suppressRefresh;

    /// <summary>
    /// Stores a snapshot of the user channel collection when the view opens, enabling undo of deletes, edits, and adds on cancel.
    /// </summary>
    private List<MathsChannelSnapshot> userChannelsSnapshot;

    /// <summary>
    /// Stores a snapshot of the internal channel checked states when the view opens, enabling undo of show/hide toggle on cancel.
    /// </summary>
    private Dictionary<string, bool> internalCheckedSnapshot;
    /// <summary>
    /// Monitor lock taken by UpdateMathsChannelsOnGraphMenu. A caller on another thread waits at
    /// most one second and then skips the update instead of queueing it.
    /// </summary>
    private readonly object updateLockObject;
    /// <summary>
    /// Set while UpdateMathsChannelsOnGraphMenu runs. Monitor locks are re-entrant, so the lock
    /// alone would let a nested call on the same thread through. This flag makes such a call return
    /// at once.
    /// </summary>
    private bool updateIsBusy;
    #endregion Private fields

    #region Public constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="MathsChannelService"/> class.
    /// </summary>
    /// <param name="iFileService">The file service.</param>
    /// <param name="iMainViewModel">The main view model.</param>
    /// <param name="iGraphViewModel">The graph view model.</param>
    /// <param name="iMathsChannelsViewModel">The maths channels view model.</param>
    public MathsChannelService
    (
        IFileService iFileService,
        IMainViewModel iMainViewModel,
        IGraphViewModel iGraphViewModel,
        IMathsChannelsViewModel iMathsChannelsViewModel
    )
    {
        this.fileService = iFileService;
        this.mainViewModel = iMainViewModel;
        this.graphViewModel = iGraphViewModel;
        this.mathsChannelsViewModel = iMathsChannelsViewModel;
        // The cache lives as long as the service, so parsed evaluators survive between graph
        // updates.
        this.evaluatorCache = new();
        this.updateLockObject = new object();
    } // MathsChannelService()

    #endregion Public constructors

    #region Public methods

    /// <summary>
    /// Initializes this instance.
    /// </summary>
    public void Initialize()
    {
        // Registers every IRecipient interface this class implements, so none of the Receive
        // handlers fire until Initialize has been called.
        this.Messenger.RegisterAll(this);
    } // Initialize()

    /// <summary>
    /// Adds a new maths channel.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(AddMathsChannel message)
    {
        this.AddNewMathsChannel();
    } // Receive()

    /// <summary>
    /// Saves all maths channels and mappings.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(SaveMathsChannels message)
    {
        this.HandleSaveMessage();
    } // Receive()

    /// <summary>
    /// Reverts all user channels to their state when the maths channels view was opened.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(CancelMathsChannels message)
    {
        this.HandleCancelMessage();
    } // Receive()

    /// <summary>
    /// Applies the library filter.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(FilterMathsChannels message)
    {
        this.OnFilterChanged(message.Value);
    } // Receive()

    /// <summary>
    /// Delete a maths channel.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(DeleteMathsChannel message)
    {
        this.HandleDeleteMathsChannelMessage(message);
    } // Receive()

    /// <summary>
    /// Commits the current maths channel expression editing state to the channel model.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(CommitMathsChannel message)
    {
        // Commits to the channel held in currentEditingChannel and ignores the message content.
        // When no channel is being edited, nothing changes.
        this.CommitEditingChannel(this.currentEditingChannel);
    } // Receive()

    /// <summary>
    /// Handles the selection of an internal maths channel.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(SelectInternalMathsChannel message)
    {
        this.HandleInternalMathsChannelSelected(message);
    } // Receive()

    /// <summary>
    /// Handles the close message.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(CloseMathsChannelsView message)
    {
        this.HandleCloseMessage();
    } // Receive()

    /// <summary>
    /// Applies the maths channels and mappings.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(ApplyMathsChannels message)
    {
        this.HandleApplyMessage(message);
    } // Receive()

    /// <summary>
    /// Refreshes the maths channels.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(RefreshMathsChannels message)
    {
        // ForceUpdate only decides whether the expression builder's channel dropdown is replaced.
        // The graph update and series refresh run either way.
        this.RefreshViewState(message.ForceUpdate);
    } // Receive()

    /// <summary>
    /// Recomputes the maths channels after the settings changed (joined from MathsChannelService.2.cs).
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(CheckStateChangedMessage message)
    {
        this.RefreshViewState(message.ForceUpdate);
    } // Receive()

    /// <summary>
    /// Opens the maths channels view.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(ShowMathsChannelsView message)
    {
        this.DisplayMathsChannelsView();
    } // Receive()

    /// <summary>
    /// Handles a change of the selected maths channel.
    /// </summary>
    /// <param name="message">The message.</param>
    public void Receive(SelectMathsChannel message)
    {
        this.HandleSelectedChannelChanged(message);
    } // Receive()

    /// <summary>
    /// Gets whether the maths channels view holds changes that have not been saved.
    /// </summary>
    /// <returns>True if there are pending changes.</returns>
    public bool HasPendingChanges()
    {
        // No snapshot has been captured, either because the view was never opened or because the
        // user section was missing at capture time. With nothing to compare against, no changes
        // are reported.
        if (this.userChannelsSnapshot is null)
        {
            return false;
        }

        // A missing user section counts as an empty list. A count difference from the snapshot
        // alone reports a change.
        var userChannels = this.FindUserChannelsSection()?.Children.OfType<LibraryChannelModel>().ToList() ?? new List<LibraryChannelModel>();
        if (userChannels.Count != this.userChannelsSnapshot.Count)
        {
            return true;
        }

        // Channels are compared pairwise by position, so reordering them reports a change even
        // though the set is the same. AreChannelsEqual ignores the checked state and ShowOnGraph,
        // so toggling a checkbox alone is not detected here.
        for (var index = 0; index < userChannels.Count; index++)
        {
            if (!AreChannelsEqual(userChannels[index].MathsChannel, this.userChannelsSnapshot[index].Channel))
            {
                return true;
            }
        }

        // Builder edits reach the model only on commit, so the builder is compared field by field
        // with the selected channel's model to catch typing that has not been committed yet.
        var selectedItem = this.mathsChannelsViewModel.SelectedItem;
        if (selectedItem is not null && selectedItem.IsMathsChannel)
        {
            var expressionBuilderViewModel = this.mathsChannelsViewModel.ExpressionBuilderViewModel;
            if (expressionBuilderViewModel is not null)
            {
                var model = selectedItem.MathsChannel;
                if (!string.Equals(expressionBuilderViewModel.MathsChannelName, model.ChannelName) ||
                    !string.Equals(expressionBuilderViewModel.Description, model.Description) ||
                    !string.Equals(expressionBuilderViewModel.Units, model.Units) ||
                    !string.Equals(expressionBuilderViewModel.Expression, model.Expression) ||
                    expressionBuilderViewModel.Accumulate != model.Accumulate ||
                    expressionBuilderViewModel.Integrate != model.Integrate)
                {
                    return true;
                }
            }
        }

        // Finally, any channel or parameter mapping row flagged dirty counts as a pending change.
        return this.mathsChannelsViewModel.ChannelMappingModels.Any(m => m.IsDirty) ||
               this.mathsChannelsViewModel.ParameterMappingModels.Any(m => m.IsDirty);
    } // HasPendingChanges()

    /// <summary>
    /// Updates the maths channels on whatever parent object is being passed in.
    /// </summary>
    /// <param name="destination">The channel section destination for the maths channels.</param>
    /// <param name="displayCheckbox">Whether or not to display the checkbox next to the maths channel.</param>
    public void UpdateMathsChannelsOnGraphMenu(LibraryItemModel destination,
                                               bool displayCheckbox = true)
    {
        if (this.updateIsBusy)
        {
            // Re-entry guard.
            return;
        }

        // A general setting can switch off maths channel generation entirely. When it is on, the
        // graph menu and the sample data are left untouched.
        if (IServiceHelper.GetService<IGeneralSettingsModel>().SuppressMathsChannelGeneration)
        {
            return;
        }

        // Waits up to 1000 ms for an update running on another thread. On timeout this update is
        // dropped. The flag is set only after the lock is held, so the finally block always clears
        // both together.
        if (!Monitor.TryEnter(this.updateLockObject, 1000))
        {
            return;
        }

        this.updateIsBusy = true;
        try
        {
            var userChannels = this.FindUserChannelsSection()?.Children.OfType<LibraryChannelModel>().ToList() ?? new List<LibraryChannelModel>();
            // This loop only turns checkboxes on. A channel flagged ShowOnGraph becomes checked,
            // but a checked channel without the flag stays checked.
            foreach (var viewModel in userChannels)
            {
                // Check the maths channels that are to be shown on the graph.
                if (viewModel.MathsChannel.ShowOnGraph && !viewModel.IsChecked)
                {
                    viewModel.IsChecked = true;
                }
            }

            // Rebuilds the graph tree's maths section from every checked library channel first, so
            // entries for newly checked channels exist before their data is computed and their
            // toggle messages are sent below.
            var (mathsChannelSection, newChannels) =
                this.UpdateMathsChannelSection(destination, true);

            // The user section is looked up again. Without it the update stops here, after the
            // graph section has already been rebuilt.
            var userChannelsSection = this.mathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>()
                .FirstOrDefault(c => string.Equals(c.Name, Properties.Resources.MyMathsChannels));
            if (userChannelsSection is null)
            {
                return;
            }

            var libraryMathsChannels = userChannelsSection.Children.OfType<LibraryChannelModel>().ToList();

            // Evaluates only the checked user channels plus any unchecked user channels their
            // expressions reference, with dependencies first. For example, if checked C uses B and
            // B uses A, the list is A, B, C even when A and B are unchecked.
            var mathsChannels = AdjustMathsChannelsForXCHUpdate(
                libraryMathsChannels.Where(x => x.IsChecked).Select(x => x.MathsChannel).ToList(),
                libraryMathsChannels.Select(x => x.MathsChannel).ToList());
            // Runs the reflected library calculations for the internal entries currently in the
            // graph's maths section. The user channel values are computed after them.
            AddOrRemoveInternalMathsChannels(mathsChannelSection.Children.OfType<LibraryChannelModel>().Where(m => m.IsInternalMathsChannel).ToList());
            this.AddOrRemoveMathsChannelData(mathsChannels);
            // Maps each channel name to its first entry across all library sections. GroupBy
            // collapses duplicate names, so ToDictionary cannot throw on them.
            var nameMap = this.mathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>()
                         .SelectMany(s => s.Children.OfType<LibraryChannelModel>())
                         .GroupBy(c => c.ChannelName)
                         .ToDictionary(g => g.Key, g => g.First());
            foreach (var graphViewModelLookupChannel in mathsChannelSection.Children.OfType<LibraryChannelModel>().ToList())
            {
                // A graph entry with no library match defaults to checked. Otherwise it follows
                // the library channel's ShowOnGraph flag, not the library checkbox.
                nameMap.TryGetValue(graphViewModelLookupChannel.ChannelName, out var graphModelChannel);
                var desiredChecked = graphModelChannel?.MathsChannel.ShowOnGraph ?? true;
                // A toggle message is sent only when the checked state differs or the entry was
                // created in this update. Existing entries that already match get no message.
                if (graphViewModelLookupChannel.Channel.IsChecked != desiredChecked || newChannels.Contains(graphViewModelLookupChannel))
                {
                    graphViewModelLookupChannel.IsChecked = desiredChecked;
                    graphViewModelLookupChannel.Channel.IsChecked = desiredChecked;
                    this.Messenger.Send(ChannelSelectedMessage.Create(graphViewModelLookupChannel.Channel));
                }
            }
        }
        finally
        {
            // Cleared in finally, so an exception in the calculation does not leave later updates
            // blocked by the flag or the lock.
            this.updateIsBusy = false;
            Monitor.Exit(this.updateLockObject);
        }
    } // UpdateMathsChannelsOnGraphMenu()

    /// <summary>
    /// Updates the maths channel section.
    /// </summary>
    /// <param name="destination">The channel section destination for the maths channels.</param>
    /// <param name="displayCheckbox">Whether or not to display the checkbox next to the maths channel.</param>
    /// <returns>The newly created/updated maths channels section, as well as the channels newly added to this section.</returns>
    public ValueTuple<LibrarySectionModel, List<LibraryChannelModel>>
        UpdateMathsChannelSection(LibraryItemModel destination, bool displayCheckbox = true)
    {
        // The checked channels from every library section, user and internal alike, define what
        // the graph's maths section must contain after this call.
        var selectedMathsChannels = this.mathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>()
                                         .SelectMany(c => c.Children.OfType<LibraryChannelModel>())
                                         .Where(x => x.IsChecked)
                                         .ToList();

        // The section is matched by its localised display name. A newly created section is
        // attached to destination further down only if it ends up with children.
        var existingMathsChannelsSection =
            destination.Children.OfType<LibrarySectionModel>()
                .FirstOrDefault(s => string.Equals(s.Name, Properties.Resources.MathsChannels));
        var sectionAlreadyExists = existingMathsChannelsSection is not null;
        existingMathsChannelsSection ??= new LibrarySectionModel(Properties.Resources.MathsChannels);

        var existingMathsChannels = existingMathsChannelsSection.Children.OfType<LibraryChannelModel>().ToList();
        // Entries whose name matches no checked channel are collected here. Matching is by name
        // only, so a channel that was renamed loses its old entry.
        var existingReferencedMathsChannels = existingMathsChannelsSection.Children.OfType<LibraryChannelModel>()
            .Where(c => !selectedMathsChannels.Any(x => string.Equals(x.ChannelName, c.ChannelName)))
            .ToList();

        var graphService = IServiceHelper.GetService<IGraphService>();

        foreach (var existingMathsChannel in existingReferencedMathsChannels)
        {
            // Setting this channel's IsChecked state to false here removes the data series from the chart.
            existingMathsChannel.Channel.IsChecked = false;
            // The entry is unchecked before it is passed to the graph service, so its series is
            // removed rather than added.
            graphService.AddOrRemoveGraphChannel(existingMathsChannel.Channel);

            existingMathsChannelsSection.Children.Remove(existingMathsChannel);
        }

        // Sync units on channels whose units have changed. Iterate a snapshot of the collection.
        foreach (var existing in existingMathsChannelsSection.Children.OfType<LibraryChannelModel>().ToList())
        {
            // When the units differ, they are copied from the library channel onto the graph
            // entry's underlying channel. A ChannelName change is then raised so labels bound to
            // the name refresh.
            var selectedMatch = selectedMathsChannels.FirstOrDefault(x => string.Equals(x.ChannelName, existing.ChannelName));
            if (selectedMatch is not null &&
                !string.Equals(existing.Channel.Channel.Units, selectedMatch.MathsChannel.Units))
            {
                existing.Channel.Channel.Units = selectedMatch.MathsChannel.Units;
                existing.RaiseEvent(nameof(existing.ChannelName));
            }
        }

        // Update the channel names in all series.
        foreach (var mathsChannel in existingMathsChannelsSection.Children.OfType<LibraryChannelModel>()
                     .Where(s => s.IsMathsChannel))
        {
            // The series metadata of every remaining maths-type entry is renamed to its maths
            // channel's current name.
            graphService.UpdateChannelMetadataName(mathsChannel.Channel.Channel, mathsChannel.Channel.ChannelType, mathsChannel.MathsChannel.ChannelName);
            mathsChannel.RaiseEvent(nameof(mathsChannel.ChannelName));
        }

        // Re-read after the removals so the duplicate check below sees only the surviving entries.
        existingMathsChannels = existingMathsChannelsSection.Children.OfType<LibraryChannelModel>().ToList();

        var newChannels = new List<LibraryChannelModel>();
        // Recreate the channels from the selected channels.
        foreach (var libraryChannelModel in selectedMathsChannels)
        {
            // A name that is already present keeps its existing entry and series. Only missing
            // names are created.
            if (existingMathsChannels.Any(i => string.Equals(i.ChannelName, libraryChannelModel.ChannelName)))
            {
                continue;
            }

            LibraryChannelModel channel;
            // Internal library channels are rebuilt from their key, text and description. User
            // channels are rebuilt from their MathsChannel model.
            if (libraryChannelModel is not null && libraryChannelModel.IsInternalMathsChannel && libraryChannelModel.InternalMathsChannel.HasValue)
            {
                channel = LibraryChannelModel.Create(libraryChannelModel.InternalMathsChannel.Value.Key, libraryChannelModel.InternalMathsChannel.Value.Value, libraryChannelModel.MathsChannel.Description, displayCheckbox);
            }
            else
            {
                channel = LibraryChannelModel.Create(libraryChannelModel.MathsChannel, displayCheckbox);
            }

            newChannels.Add(channel);
        } // foreach

        // New entries are collected first and then appended, so the returned list holds exactly
        // the entries created in this call.
        newChannels.ForEach(existingMathsChannelsSection.Children.Add);

        // A new section is attached and then detached again if it is empty. An existing section
        // left empty by the removals is detached as well, so an empty maths section never stays in
        // the tree.
        if (!sectionAlreadyExists)
        {
            destination.Children.Add(existingMathsChannelsSection);
        }

        // The section should not be shown until a maths channel is added - remove if empty.
        if (!existingMathsChannelsSection.Children.Any())
        {
            destination.Children.Remove(existingMathsChannelsSection);
        }

        return new ValueTuple<LibrarySectionModel, List<LibraryChannelModel>>(existingMathsChannelsSection, newChannels);
    } // UpdateMathsChannelSection()

    #endregion Public methods

    #region Private methods

    /// <summary>
    /// Handles a change of the selected maths channel - commits the previous channel and loads the new one into the expression builder.
    /// </summary>
    /// <param name="message">The message.</param>
    private void HandleSelectedChannelChanged(SelectMathsChannel message)
    {
        var libraryChannel = message.Value;
        // A null selection is ignored and the current editing state is kept.
        if (libraryChannel is null)
        {
            return;
        }

        // Re-selecting the channel already being edited skips the commit. The builder below is
        // then rebuilt from the model, so uncommitted builder edits to that channel are replaced
        // by the model's values.
        if (this.currentEditingChannel != libraryChannel)
        {
            this.CommitEditingChannel(this.currentEditingChannel);
        }

        // Cleared first, so selecting a non-maths item leaves the builder empty (null).
        this.mathsChannelsViewModel.ExpressionBuilderViewModel = null;
        if (libraryChannel.IsMathsChannel)
        {
            var model = libraryChannel.MathsChannel;
            // ShowOnGraph is taken from the library checkbox rather than the model's flag.
            var expressionBuilderViewModel = new ExpressionBuilderViewModel
            {
                Accumulate = model.Accumulate,
                Expression = model.Expression,
                Integrate = model.Integrate,
                Description = model.Description,
                MathsChannelName = model.ChannelName,
                ElementsUsed = model.ElementsUsed,
                Units = model.Units,
                ShowOnGraph = libraryChannel.IsChecked,
            };
            // The dropdown is refreshed before the builder is assigned. The refresh leaves out the
            // view model's SelectedItem, so a channel is not offered as an input to itself.
            this.RefreshAvailableChannels();
            this.mathsChannelsViewModel.ExpressionBuilderViewModel = expressionBuilderViewModel;
            this.mathsChannelsViewModel.RefreshExpressionBuilderCommand?.Execute(null);
            this.currentEditingChannel = libraryChannel;
            return;
        }

        this.currentEditingChannel = null;
    } // HandleSelectedChannelChanged()

    /// <summary>
    /// Commits the expression builder editing state to the given channel model.
    /// </summary>
    /// <param name="channel">The channel being edited.</param>
    private void CommitEditingChannel(LibraryChannelModel channel)
    {
        // Null and internal library channels have no editable model, so nothing is written.
        if (channel is null || !channel.IsMathsChannel)
        {
            return;
        }

        var expressionBuilderViewModel = this.mathsChannelsViewModel.ExpressionBuilderViewModel;
        if (expressionBuilderViewModel is null)
        {
            return;
        }

        // Runs the view model's refresh command before the builder's fields are copied.
        this.mathsChannelsViewModel.RefreshExpressionBuilderCommand?.Execute(null);
        var model = channel.MathsChannel;
        // Every editable field is copied from the builder. The builder's ShowOnGraph is not copied
        // back to the model here.
        model.ChannelName = expressionBuilderViewModel.MathsChannelName;
        model.ElementsUsed = expressionBuilderViewModel.ElementsUsed;
        model.Description = expressionBuilderViewModel.Description;
        model.Accumulate = expressionBuilderViewModel.Accumulate;
        model.Expression = expressionBuilderViewModel.Expression;
        model.Integrate = expressionBuilderViewModel.Integrate;
        model.Units = expressionBuilderViewModel.Units;

        // Raise ChannelName so the tree view's display string updates immediately.
        channel.RaiseEvent(nameof(channel.ChannelName));
    } // CommitEditingChannel()

    /// <summary>
    /// Handles the filter changed message by toggling filter activity based on whether the typed text is blank.
    /// </summary>
    private void OnFilterChanged(string value)
    {
        // The filter is switched off before it is replaced and switched back on afterwards, so the
        // view applies the new filter. Null or empty text leaves filtering off.
        this.mathsChannelsViewModel.IsFilterActive = false;
        this.mathsChannelsViewModel.DataFilter = new LibraryItemModelStringFilter
        {
            Value = value,
        };
        this.mathsChannelsViewModel.IsFilterActive = !string.IsNullOrEmpty(value);
    } // OnFilterChanged()

    /// <summary>
    /// Handles the delete maths channel message - removes the channel from the library and clears the selection.
    /// </summary>
    /// <param name="message">The message.</param>
    private void HandleDeleteMathsChannelMessage(DeleteMathsChannel message)
    {
        // Removes the entry from the user section only. The selection, the builder and the graph
        // are reset below even if the entry was not found there.
        this.mathsChannelsViewModel.LibraryRoot.Children
            .OfType<LibrarySectionModel>()
            .FirstOrDefault(r => string.Equals(r.Name, Resources.MyMathsChannels))
            ?.Children
            .Remove(message.Value);

        if (this.currentEditingChannel == message.Value)
        {
            this.currentEditingChannel = null;
        }

        this.mathsChannelsViewModel.SelectedItem = null;
        // A blank builder is assigned here, unlike the null builder left after selecting a
        // non-maths item.
        this.mathsChannelsViewModel.ExpressionBuilderViewModel = new ExpressionBuilderViewModel();
        // The deleted channel is no longer among the checked library channels, so the graph update
        // unchecks and removes its series.
        this.UpdateMathsChannelsOnGraphMenu(this.graphViewModel.ChannelListRoot, true);
        this.RefreshAvailableChannels();
    } // HandleDeleteMathsChannelMessage()

    /// <summary>
    /// Handles the apply message - applies the mappings, triggers a graph update and replies to the sender.
    /// </summary>
    /// <param name="message">The message.</param>
    private void HandleApplyMessage(ApplyMathsChannels message)
    {
        // Mappings are pushed into the named channels and the parameter library before the
        // recalculation, so the new data uses them. Nothing is written to file here.
        this.ApplyMappings();
        this.UpdateMathsChannelsOnGraphMenu(this.graphViewModel.ChannelListRoot, true);
        this.RefreshAvailableChannels();
        IServiceHelper.GetService<IGraphService>().RefreshDataSeries(null);

        // Replies with the key carried in the request so the sender receives its answer.
        message.Reply(message.ObjectKey);
    } // HandleApplyMessage()

    /// <summary>
    /// Refreshes after calculations such as allocation, scaling, etc.
    /// </summary>
    /// <param name="forceUpdate">Whether or not to force update the dropdown channels.</param>
    private void RefreshViewState(bool forceUpdate = false)
    {
        // Set only during a cancel restore, whose own handler refreshes once the rebuild is done.
        if (this.suppressRefresh)
        {
            return;
        }

        this.UpdateMathsChannelsOnGraphMenu(this.graphViewModel.ChannelListRoot, true);
        this.RefreshAvailableChannels(forceUpdate);
        IServiceHelper.GetService<IGraphService>().RefreshDataSeries(null);
    } // RefreshViewState()

    /// <summary>
    /// Opens the maths channels view dialog box.
    /// </summary>
    private void DisplayMathsChannelsView()
    {
        // Only one maths channels window exists. Opening it again brings the existing window
        // forward without reloading anything or taking a new snapshot.
        var window = MiscellaneousExtensions.FindWindow<MathsChannelsView>();
        if (window is not null)
        {
            window.BringToFront();
            return;
        }

        this.mathsChannelsViewModel.WindowTitle = Resources.MathsChannelsViewTitle;
        this.mathsChannelsViewModel.FontSize = this.mainViewModel.FontSize;
        this.mathsChannelsViewModel.FontSizeLarge = this.mainViewModel.FontSizeLarge;

        // Mappings are reloaded on every open, even when the channels were already loaded.
        this.fileService.LoadChannelMappings();
        this.fileService.LoadParameterMappings();

        // An empty library root is replaced with a fresh expanded root before the sections are
        // added.
        if (!this.mathsChannelsViewModel.LibraryRoot.Children.Any())
        {
            this.mathsChannelsViewModel.LibraryRoot = new LibraryItemModel { Name = "root", IsExpanded = true };
        }

        // The channels are loaded from file only the first time. Later opens reuse the library
        // tree already built.
        if (!this.mathsChannelsViewModel.ChannelsLoaded)
        {
            var userChannelsSection = this.mathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>()
                .FirstOrDefault(c => string.Equals(c.Name, Resources.MyMathsChannels)) ?? new LibrarySectionModel(Resources.MyMathsChannels, true);
            // The file service receives the current loaded flag and returns the channels together
            // with the new flag.
            var (channels, channelsLoaded) = this.fileService.LoadMathsChannels(this.mathsChannelsViewModel.ChannelsLoaded);
            this.mathsChannelsViewModel.ChannelsLoaded = channelsLoaded;
            if (channels.Any())
            {
                userChannelsSection.Children.AddRange(channels.Select(LibraryChannelModel.Create));
            }

            // Add the maths channels already present in the graph channel list.
            userChannelsSection.Children.AddRange(CircuitToolsV3.Implementations.Extensions.ChannelExtensions.GetChannels(this.graphViewModel.ChannelListRoot)
                .Where(channel => channel.Channel.ChannelType == ChannelTypes.Maths)
                .Select(channel => ChannelWrapperToMathsChannelConverter(channel.Channel))
                .Select(LibraryChannelModel.Create));

            this.mathsChannelsViewModel.LibraryRoot.Children.Add(userChannelsSection);

            // The internal library section is built by reflection over the calculation methods and
            // added after the user section.
            var internalChannelsSection = this.LoadInternalMathsChannels();
            this.mathsChannelsViewModel.LibraryRoot.Children.Add(internalChannelsSection);
            this.RefreshAvailableChannels();
            if (userChannelsSection.Children.Any())
            {
                // The first user channel is selected, which, through the selection message, loads
                // it into the builder.
                this.mathsChannelsViewModel.SelectedItem = userChannelsSection.Children.OfType<LibraryChannelModel>().First();
            }
        } // if (!this.mathsChannelsViewModel.ChannelsLoaded)

        // A snapshot is taken on every open, after loading, so Cancel returns to the state the
        // window opened with.
        this.CaptureChannelSnapshot();

        // The window is non-modal and owned by the main window.
        var view = new MathsChannelsView
        {
            Owner = Application.Current.MainWindow,
        };
        view.Show();
    } // DisplayMathsChannelsView()

    /// <summary>
    /// Handles the close message.
    /// </summary>
    private void HandleCloseMessage()
    {
        // Closing drops the edit target without committing, so uncommitted builder edits never
        // reach the model.
        this.currentEditingChannel = null;
        Application.Current.MainWindow?.Activate();
    } // HandleCloseMessage()

    /// <summary>
    /// Handles the save message - commits the editing channel, applies and saves the mappings and saves the user maths channels.
    /// </summary>
    private void HandleSaveMessage()
    {
        // Order matters here. The builder is committed first so that the graph update, the
        // mappings and the file save see the latest expression. The snapshot is retaken last, so a
        // later Cancel reverts only to this save.
        this.CommitEditingChannel(this.currentEditingChannel);
        this.UpdateMathsChannelsOnGraphMenu(this.graphViewModel.ChannelListRoot, true);
        this.RefreshAvailableChannels();
        this.ApplyMappings();
        this.fileService.SaveChannelMappings();
        this.fileService.SaveParameterMappings();
        var userChannelsSection = this.FindUserChannelsSection();
        if (userChannelsSection is not null)
        {
            // Only the user section is written to file. The checked states of internal channels
            // are not persisted here.
            this.fileService.SaveMathsChannels(userChannelsSection.Children.OfType<LibraryChannelModel>().Select(x => x.MathsChannel).ToList());
        }

        IServiceHelper.GetService<IGraphService>().RefreshDataSeries(null);
        this.CaptureChannelSnapshot();
    } // HandleSaveMessage()

    /// <summary>
    /// Handles the cancel message - restores the snapshot and refreshes the graph.
    /// </summary>
    private void HandleCancelMessage()
    {
        // Restores the models first. The graph update below then removes series for channels added
        // since the snapshot and recomputes the restored ones.
        this.RestoreChannelSnapshot();
        this.currentEditingChannel = null;
        this.mathsChannelsViewModel.SelectedItem = null;
        this.mathsChannelsViewModel.ExpressionBuilderViewModel = new ExpressionBuilderViewModel();
        this.UpdateMathsChannelsOnGraphMenu(this.graphViewModel.ChannelListRoot, true);
        this.RefreshAvailableChannels();
        IServiceHelper.GetService<IGraphService>().RefreshDataSeries(null);
    } // HandleCancelMessage()

    /// <summary>
    /// Compares the editable properties of two maths channels.
    /// </summary>
    private static bool AreChannelsEqual(MathsChannel first, MathsChannel second)
        => string.Equals(first.ChannelName, second.ChannelName)
           && string.Equals(first.Expression, second.Expression)
           && string.Equals(first.Description, second.Description)
           && string.Equals(first.Units, second.Units)
           && first.Accumulate == second.Accumulate
           && first.Integrate == second.Integrate;

    /// <summary>
    /// Captures a snapshot of all user maths channels and of the checked states of all internal maths channels.
    /// </summary>
    private void CaptureChannelSnapshot()
    {
        // Each snapshot entry holds a Clone of the channel model rather than the live model,
        // together with its checkbox state and ShowOnGraph flag. A missing user section yields a
        // null snapshot.
        var userChannelsSection = this.FindUserChannelsSection();
        this.userChannelsSnapshot = userChannelsSection?.Children.OfType<LibraryChannelModel>()
            .Select(c => new MathsChannelSnapshot(
                (MathsChannel)c.MathsChannel.Clone(),
                c.IsChecked,
                c.MathsChannel.ShowOnGraph))
            .ToList();

        // Internal channels are keyed by their internal key, and entries without a key are left
        // out. A duplicate key would make ToDictionary throw.
        var internalSection = this.FindLibrarySection(Resources.LibraryMathsChannels);
        this.internalCheckedSnapshot = internalSection?.Children.OfType<LibraryChannelModel>()
            .Where(c => c.InternalMathsChannel.HasValue)
            .ToDictionary(c => c.InternalMathsChannel.Value.Key, c => c.IsChecked);
    } // CaptureChannelSnapshot()

    /// <summary>
    /// Restores user maths channels from the captured snapshot, discarding any changes made in the view since it was opened.
    /// </summary>
    private void RestoreChannelSnapshot()
    {
        // Cancel before any snapshot has been taken does nothing to the library.
        if (this.userChannelsSnapshot is null)
        {
            return;
        }

        this.suppressRefresh = true;
        try
        {
            var userChannelsSection = this.FindUserChannelsSection();
            if (userChannelsSection is not null)
            {
                // The section is rebuilt rather than edited in place. Channels added since the
                // snapshot disappear, and deleted channels return in their original order.
                userChannelsSection.Children.Clear();
                foreach (var snapshot in this.userChannelsSnapshot)
                {
                    // The live tree is built from a Clone of each snapshot model, not from the
                    // snapshot's own instance, so the snapshot stays available for the next
                    // Cancel.
                    var channel = LibraryChannelModel.Create((MathsChannel)snapshot.Channel.Clone());
                    channel.Channel.IsChecked = snapshot.IsChecked;
                    channel.IsChecked = snapshot.IsChecked;
                    channel.MathsChannel.ShowOnGraph = snapshot.ShowOnGraph;
                    userChannelsSection.Children.Add(channel);
                }
            }

            // For internal channels only the checkbox state is restored. Mappings applied while
            // the view was open are not reverted.
            if (this.internalCheckedSnapshot is not null)
            {
                var internalSection = this.FindLibrarySection(Resources.LibraryMathsChannels);
                foreach (var channel in internalSection?.Children.OfType<LibraryChannelModel>() ?? Array.Empty<LibraryChannelModel>())
                {
                    if (!channel.InternalMathsChannel.HasValue)
                    {
                        continue;
                    }

                    if (this.internalCheckedSnapshot.TryGetValue(channel.InternalMathsChannel.Value.Key, out var isChecked))
                    {
                        channel.Channel.IsChecked = isChecked;
                        channel.IsChecked = isChecked;
                    }
                }
            }
        }
        finally
        {
            this.suppressRefresh = false;
        }
    } // RestoreChannelSnapshot()

    /// <summary>
    /// Returns the first top-level section whose name equals the text exactly, or null when there
    /// is none.
    /// </summary>
    private LibrarySectionModel FindLibrarySection(string name)
        => this.mathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>()
            .FirstOrDefault(r => string.Equals(r.Name, name));

    private LibrarySectionModel FindUserChannelsSection()
        => this.FindLibrarySection(Resources.MyMathsChannels);

    /// <summary>
    /// Handles the selection of an internal maths channel - loads its required channel and parameter mappings.
    /// </summary>
    /// <param name="message">The message.</param>
    private void HandleInternalMathsChannelSelected(SelectInternalMathsChannel message)
    {
        // The value is a key and text pair. The key must match a field name on MathsChannels.
        var channelName = message.Value;
        // The user channel being edited is committed first, because selecting an internal channel
        // ends user-channel editing.
        this.CommitEditingChannel(this.currentEditingChannel);
        this.currentEditingChannel = null;
        // An unknown key stops here, after the commit and before the mapping lists are touched.
        var field = typeof(MathsChannels).GetFields().FirstOrDefault(x => string.Equals(x.Name, channelName.Key));
        if (field is null)
        {
            return;
        }

        // Dirty rows belonging to the previously shown channel are applied before the lists are
        // cleared, so switching the selection does not lose them.
        this.ApplyMappings();
        this.mathsChannelsViewModel.ChannelMappingModels.Clear();
        this.mathsChannelsViewModel.ParameterMappingModels.Clear();
        this.RefreshAvailableChannels();

        // The channels this internal calculation needs come from an attribute on its MathsChannels
        // field. Each one gets a mapping row.
        var requiredChannels = field.GetCustomAttribute<MathsChannelRequiredAttribute>()?.RequiredChannels;
        if (requiredChannels is not null)
        {
            var namedChannelsModel = IServiceHelper.GetService<INamedChannelsModel>();
            foreach (var namedChannel in requiredChannels)
            {
                // The currently mapped channel is swapped for the equal entry in
                // MappingSourceChannels (same name and both standard channel values) so the
                // dropdown can select it by reference. Without a match the mapped object is kept,
                // and it may be null.
                var retrievedChannel = namedChannelsModel.GetChannel(namedChannel);
                if (retrievedChannel is not null)
                {
                    var sourceChannel = this.mathsChannelsViewModel.MappingSourceChannels.FirstOrDefault(x =>
                        string.Equals(x.Name, retrievedChannel.Name) &&
                        x.StandardChannel == retrievedChannel.StandardChannel &&
                        x.StandardChannel2 == retrievedChannel.StandardChannel2);
                    if (sourceChannel is not null)
                    {
                        retrievedChannel = sourceChannel;
                    }
                }

                var channelMappingModel = IServiceHelper.GetService<IChannelMappingModel>();
                channelMappingModel.Key = namedChannel;
                channelMappingModel.Name = namedChannel.LocalisedString(false);
                channelMappingModel.Channel = retrievedChannel;
                // Dirty is cleared after the row is populated, so only changes made by the user
                // mark the row for ApplyMappings.
                channelMappingModel.IsDirty = false;
                this.mathsChannelsViewModel.ChannelMappingModels.Add(channelMappingModel);
            }
        }

        // An internal channel without a parameter attribute gets no parameter rows.
        var parameters = field.GetCustomAttribute<MathsChannelParameterAttribute>()?.Parameters;
        if (parameters is null)
        {
            return;
        }

        var libraryParameters = IServiceHelper.GetService<ILibraryMathsChannelParameters>();
        foreach (var parameter in parameters)
        {
            // The current parameter value is read from the shared parameter library, which
            // ApplyMappings writes to.
            var value = libraryParameters.GetParameter(parameter);
            var parameterMappingModel = IServiceHelper.GetService<IParameterMappingModel>();
            parameterMappingModel.Parameter = parameter;
            parameterMappingModel.Name = parameter.LocalisedString(false);
            parameterMappingModel.Value = value;
            // A parameter whose units attribute names a source channel is linked to that channel's
            // mapping row above. If the channel is not among the required channels, the link is
            // null.
            var sourceChannel = typeof(MathsChannelParameters).GetField(parameter.ToString())?.GetCustomAttribute<ParameterUnitsAttribute>()?.SourceChannel;
            if (sourceChannel.HasValue)
            {
                var namedChannel = sourceChannel.Value;
                parameterMappingModel.SourceChannelMapping = this.mathsChannelsViewModel.ChannelMappingModels.FirstOrDefault(x => x.Key == namedChannel);
            }

            parameterMappingModel.IsDirty = false;
            this.mathsChannelsViewModel.ParameterMappingModels.Add(parameterMappingModel);
        }
    } // HandleInternalMathsChannelSelected()

    /// <summary>
    /// Converts a channel wrapper to a maths channel for use in the expression builder.
    /// </summary>
    /// <param name="channelWrapper">The channel wrapper.</param>
    /// <returns>A channel model.</returns>
    private static MathsChannel ChannelWrapperToMathsChannelConverter(ChannelWrapper channelWrapper)
    {
        // The name is chosen in this order: the wrapped maths channel's name, then the localised
        // standard channel name when it is not Invalid, then the raw channel name.
        var name = channelWrapper.MathsChannel is not null ? channelWrapper.MathsChannel.ChannelName : channelWrapper.Channel.StandardChannel != VBoxChannel.Invalid ? channelWrapper.Channel.StandardChannel.LocalisedString() : channelWrapper.Channel.Name;
        // The conversion is run on an empty data list only to obtain the channel's base units.
        var units = UnitConversion.ConvertChannel(new(), channelWrapper.Channel).melmevoChannel.Units;
        // Non-maths channels get an empty expression.
        var expression = channelWrapper.MathsChannel?.Expression ?? string.Empty;
        var channelType = channelWrapper.ChannelType;
        return new MathsChannel(name, units, expression, channelType);
    } // ChannelWrapperToMathsChannelConverter()

    /// <summary>
    /// Populates the available channels shown in the expression builder dropdown, excluding the selected channel, and the mapping source channels.
    /// </summary>
    /// <param name="forceUpdate">Whether or not to force the update.</param>
    private void RefreshAvailableChannels(bool forceUpdate = false)
    {
        // Starts from the non-maths, non-internal channels in the graph tree. Only these feed
        // MappingSourceChannels.
        var allChannels = CircuitToolsV3.Implementations.Extensions.ChannelExtensions.GetChannels(this.graphViewModel.ChannelListRoot)
            .Where(c => c is not null && !c.IsMathsChannel && !c.IsInternalMathsChannel)
            .ToList();
        var userChannelsSection = this.mathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>()
            .FirstOrDefault(r => string.Equals(r.Name, Resources.MyMathsChannels));
        // User maths channels are appended, so one user channel's expression can reference another
        // user channel.
        if (userChannelsSection is not null && userChannelsSection.Children.Any())
        {
            allChannels.AddRange(userChannelsSection.Children.OfType<LibraryChannelModel>().ToList());
        }

        var availableChannelsList = new ObservableCollection<IExpressionBuilderChannelItem>();
        // The selected library item is excluded by reference before conversion.
        foreach (var channel in allChannels
                 .Where(x => x != this.mathsChannelsViewModel.SelectedItem)
                 .Select(x => ChannelWrapperToMathsChannelConverter(x.Channel)))
        {
            availableChannelsList.Add(channel);
        }

        // The collections are replaced only when forced, when the count differs, or when some
        // current key is missing from the new list. Renaming A to B replaces them. The same keys
        // in a different order keep the old collection.
        if (forceUpdate ||
            this.mathsChannelsViewModel.AvailableChannels.Count != availableChannelsList.Count ||
            this.mathsChannelsViewModel.AvailableChannels.Any(c => availableChannelsList.All(d => !string.Equals(d.ExpressionBuilderChannelKey, c.ExpressionBuilderChannelKey))))
        {
            this.mathsChannelsViewModel.AvailableChannels = availableChannelsList;
            // Mapping sources are replaced together with the dropdown, from the same channel list
            // including user maths channels.
            this.mathsChannelsViewModel.MappingSourceChannels = new ObservableCollection<MelmevoChannel>(allChannels.Select(x => x.Channel.Channel));
        }
    } // RefreshAvailableChannels()

    /// <summary>
    /// Applies the dirty channel and parameter mappings.
    /// </summary>
    private void ApplyMappings()
    {
        var channels = IServiceHelper.GetService<INamedChannelsModel>();
        foreach (var item in this.mathsChannelsViewModel.ChannelMappingModels)
        {
            // A row with no channel is skipped, so a cleared mapping never overwrites the named
            // channel, and a row the user did not change is not written.
            if (item.Channel is null)
            {
                continue;
            }

            if (!item.IsDirty)
            {
                continue;
            }

            channels.NamedChannels[item.Key] = item.Channel;
        }

        var mathsChannelLibrary = IServiceHelper.GetService<ILibraryMathsChannelParameters>();
        foreach (var parameterMapping in this.mathsChannelsViewModel.ParameterMappingModels)
        {
            if (!parameterMapping.IsDirty)
            {
                continue;
            }

            // Only dirty parameter rows are written back to the shared parameter library.
            mathsChannelLibrary.SetParameter(parameterMapping.Parameter, parameterMapping.Value);
        }
    } // ApplyMappings()

    /// <summary>
    /// Loads all internal maths channels into the view.
    /// </summary>
    private LibrarySectionModel LoadInternalMathsChannels()
    {
        // An existing library section is reused. Otherwise a new one is created, which the caller
        // adds to the root.
        var internalMathsChannelsSection = this.mathsChannelsViewModel.LibraryRoot.Children
                   .OfType<LibrarySectionModel>()
                   .FirstOrDefault(s => string.Equals(s.Name, Resources.LibraryMathsChannels)) ?? new LibrarySectionModel(Resources.LibraryMathsChannels);
        var internalMathsChannels = new List<string>();
        // Scans every runtime method of MathsChannelLibrary, including non-public ones. The first
        // calculation attribute on each method supplies its channel keys, and empty keys are
        // dropped.
        foreach (var method in typeof(MathsChannelLibrary).GetRuntimeMethods())
        {
            var names = method.GetCustomAttributes<MathsChannelOutputAttribute>().FirstOrDefault()?.ChannelKeys;
            if (names is null || !names.Any())
            {
                continue;
            }

            internalMathsChannels.AddRange(names.Where(name => !string.IsNullOrEmpty(name)));
        }

        if (!internalMathsChannels.Any())
        {
            return internalMathsChannelsSection;
        }

        // Display text comes from the resource named by the key, and the description from the key
        // plus the _Description suffix. Keys without a text resource are dropped, and the rest are
        // sorted by their display text.
        var keyTextPairs = internalMathsChannels
            .Select(k => (Key: k, Text: Resources.ResourceManager.GetString(k) ?? string.Empty, Description: Resources.ResourceManager.GetString(k + "_Description") ?? string.Empty))
            .Where(x => !string.IsNullOrEmpty(x.Text))
            .OrderBy(x => x.Text)
            .ToList();

        if (!keyTextPairs.Any())
        {
            return internalMathsChannelsSection;
        }

        foreach (var (key, text, description) in keyTextPairs)
        {
            var channel = LibraryChannelModel.Create(key, text, description);
            if (channel.Channel.MathsChannel is not null)
            {
                // Dirty is cleared so freshly loaded library channels do not count as edited.
                channel.Channel.MathsChannel.IsDirty = false;
            }

            internalMathsChannelsSection.Children.Add(channel);
        }

        return internalMathsChannelsSection;
    } // LoadInternalMathsChannels()

    /// <summary>
    /// Creates a new maths channel with a unique name and inserts it at the top of the user library section.
    /// </summary>
    private void AddNewMathsChannel()
    {
        var userChannelsSection = this.mathsChannelsViewModel.LibraryRoot.Children.OfType<LibrarySectionModel>()
            .FirstOrDefault(s => string.Equals(s.Name, Resources.MyMathsChannels));
        var existingNames = userChannelsSection?.Children.OfType<LibraryChannelModel>()
            .Select(c => c.Channel.MathsChannel?.ChannelName)
            .ToList() ?? new List<string>();

        var channelName = string.Empty;
        // Picks the lowest free number starting at 1. If the names P1 and P3 exist, where P is the
        // prefix resource, index 1 is taken, index 2 is free, and P2 is used.
        for (var index = 1; index < int.MaxValue; index++)
        {
            channelName = $"{Resources.MathsChannelPrefix}{index}";
            if (!existingNames.Contains(channelName))
            {
                break;
            }

            if (index == int.MaxValue - 1)
            {
                channelName = string.Empty;
            }
        }

        // When no free name was found, no channel is created.
        if (string.IsNullOrEmpty(channelName))
        {
            return;
        }

        // The new channel starts with empty units and an empty expression, so it evaluates to 0
        // until an expression is entered.
        var newChannel = LibraryChannelModel.Create(new MathsChannel(
                                               channelName,
                                               string.Empty,
                                               string.Empty,
                                               ChannelTypes.Maths));
        // Inserted at the top of the user section. Without that section the channel is still
        // created and selected but is not placed in the tree.
        userChannelsSection?.Children.Insert(0, newChannel);
        // Checked by default, so the next graph update adds it to the graph's maths section.
        newChannel.Channel.IsChecked = true;
        newChannel.IsChecked = true;
        this.mathsChannelsViewModel.SelectedItem = newChannel;
    } // AddNewMathsChannel()

    /// <summary>
    /// Computes the maths channels for all the sessions.
    /// </summary>
    /// <param name="mathsChannels">The maths channels.</param>
    private void AddOrRemoveMathsChannelData(List<MathsChannel> mathsChannels)
    {
        // Evaluate in dependency order, so channels referencing other maths channels are computed after them.
        mathsChannels = OrderMathsChannelsForEvaluation(mathsChannels);

        // In SessionMode.All each session is evaluated once over its whole-session model.
        // Otherwise each lap is evaluated separately, with its own processing data fetched for
        // that lap.
        var allCalculationsDone = IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionMode.All;
        var sessionModels = IServiceHelper.GetService<ISessionsModel>();
        // Every channel starts enabled. The same dictionary is shared by all sessions and laps, so
        // a channel whose evaluation throws once outputs 0 for every later sample, lap and session
        // in this run.
        var channelStatus = mathsChannels.ToDictionary(k => k, _ => true);
        foreach (var sessionModel in sessionModels.SessionModels)
        {
            if (allCalculationsDone)
            {
                var mathsChannelsProcessingData = IServiceHelper.GetService<IMathsChannelsProcessingData>();
                this.ProcessLapModel(sessionModel.WholeSessionModel, mathsChannelsProcessingData, mathsChannels, channelStatus);
                continue;
            }

            foreach (var lapModel in sessionModel.LapModels)
            {
                var mathsChannelsProcessingData = IServiceHelper.GetService<IMathsChannelsProcessingData>();
                this.ProcessLapModel(lapModel, mathsChannelsProcessingData, mathsChannels, channelStatus);
            }
        }
    } // AddOrRemoveMathsChannelData()

    /// <summary>
    /// Returns the checked maths channels together with the maths channels they depend on, each dependency before its dependents.
    /// </summary>
    /// <param name="checkedChannels">The checked maths channels.</param>
    /// <param name="mathsChannels">All maths channels in the library.</param>
    /// <returns>The checked channels and their dependencies in dependency order.</returns>
    private static List<MathsChannel> AdjustMathsChannelsForXCHUpdate(List<MathsChannel> checkedChannels,
                                                                      List<MathsChannel> mathsChannels)
    {
        // With nothing checked, no channel is evaluated.
        if (checkedChannels.Count == 0)
        {
            return checkedChannels;
        }

        // Names are matched ignoring case. A later channel with the same name replaces an earlier
        // one in the lookup.
        var byName = new Dictionary<string, MathsChannel>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var channel in mathsChannels)
        {
            byName[channel.ChannelName] = channel;
        }

        var result = new List<MathsChannel>(mathsChannels.Count);
        var seen = new HashSet<MathsChannel>();

        // A depth-first post-order visit, so every dependency is added before the channel that
        // uses it.
        void Visit(MathsChannel channel)
        {
            if (!seen.Add(channel))
            {
                // Already visited (or currently being visited, i.e. part of a cycle) - terminate recursion.
                return;
            }

            foreach (var dependency in GetMathsChannelDependencies(channel, byName))
            {
                Visit(dependency);
            }
            result.Add(channel);
        }

        // Only checked channels and the channels they reach are returned. For example, if checked
        // A uses B, B uses A, and A is visited first, A is marked, B is visited, B's reference to
        // A is skipped, and the result is B, A.
        foreach (var channel in checkedChannels)
        {
            Visit(channel);
        }

        return result;
    } // AdjustMathsChannelsForXCHUpdate()

    /// <summary>
    /// Reorders maths channels into expression dependency order (depth first), so that a channel referenced by
    /// another channel's expression is evaluated first. Channel names are matched case-insensitively, and a
    /// channel already visited ends the recursion, so circular references do not recurse endlessly.
    /// </summary>
    /// <param name="mathsChannels">The maths channels in library order.</param>
    /// <returns>The same channels in dependency order.</returns>
    private static List<MathsChannel> OrderMathsChannelsForEvaluation(List<MathsChannel> mathsChannels)
    {
        // Zero or one channel needs no ordering.
        if (mathsChannels.Count < 2)
        {
            return mathsChannels;
        }

        // Dependencies are looked up only among the supplied channels. References to channels
        // outside the list impose no order.
        var byName = new Dictionary<string, MathsChannel>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var channel in mathsChannels)
        {
            byName[channel.ChannelName] = channel;
        }

        var ordered = new List<MathsChannel>(mathsChannels.Count);
        var visited = new HashSet<MathsChannel>();

        void Visit(MathsChannel channel)
        {
            if (!visited.Add(channel))
            {
                // Already visited (or currently being visited, i.e. part of a cycle) - terminate recursion.
                return;
            }

            foreach (var dependency in GetMathsChannelDependencies(channel, byName))
            {
                Visit(dependency);
            }
            ordered.Add(channel);
        }

        // Library order is kept where there is no dependency. For [C, A, B] with C using A, the
        // result is A, C, B.
        foreach (var channel in mathsChannels)
        {
            Visit(channel);
        }

        return ordered;
    } // OrderMathsChannelsForEvaluation()

    /// <summary>
    /// Yields the maths channels (defined within the supplied lookup) referenced by one channel's expression.
    /// </summary>
    private static IEnumerable<MathsChannel> GetMathsChannelDependencies(MathsChannel channel,
                                                                         Dictionary<string, MathsChannel> byName)
    {
        foreach (var expressionElement in channel.ElementsUsed)
        {
            // Only channel references count as dependencies. Parameters and operators are ignored.
            if (expressionElement.Type != ExpressionElementType.Channel)
            {
                continue;
            }

            // The element's name is tried first, then the name recovered by
            // ExtractOriginalChannelNameFromSafe.
            if (byName.TryGetValue(expressionElement.ChannelName, out var dependency) ||
                byName.TryGetValue(expressionElement.ChannelName.ExtractOriginalChannelNameFromSafe(), out dependency))
            {
                // A channel referencing itself is not reported as its own dependency. A repeated
                // reference is yielded again, but the visitors ignore it.
                if (!ReferenceEquals(dependency, channel))
                {
                    yield return dependency;
                }
            }
        }
    } // GetMathsChannelDependencies()

    /// <summary>
    /// Computes the maths channels for each alignment sample of a lap model.
    /// </summary>
    /// <param name="iLapModel">The lap model.</param>
    /// <param name="iMathsChannelsProcessingData">Maths channel processing data used to track state between samples.</param>
    /// <param name="mathsChannels">The maths channels.</param>
    /// <param name="channelStatus">The channel status.</param>
    private void ProcessLapModel(ILapModel iLapModel,
                                 IMathsChannelsProcessingData iMathsChannelsProcessingData,
                                 List<MathsChannel> mathsChannels,
                                 Dictionary<MathsChannel, bool> channelStatus)
    {
        int start;
        int end;
        // Models whose key does not end in |All skip the first two and the last two samples. With
        // 10 samples, indices 2 to 7 are processed. Keys ending in |All process every sample.
        if (!iLapModel.Key.EndsWith("|All"))
        {
            end = iLapModel.AlignmentSampleModels.Count - 2;
            start = 2;
        }
        else
        {
            end = iLapModel.AlignmentSampleModels.Count;
            start = 0;
        }

        for (var index = start; index < end; index++)
        {
            var sampleModel = iLapModel.AlignmentSampleModels[index];
            foreach (var mathsChannel in mathsChannels)
            {
                // Every channel's value on this sample is set to 0 before the sample is evaluated.
                sampleModel.SetMathsChannel(iLapModel.Session, mathsChannel.ChannelName, 0);
            }

            this.ProcessSampleModels(mathsChannels, sampleModel, iMathsChannelsProcessingData, channelStatus, iLapModel.Session);
            // The processed sample is written back into the list at the same index.
            iLapModel.AlignmentSampleModels[index] = sampleModel;
        }
    } // ProcessLapModel()

    /// <summary>
    /// Runs the internal maths channel calculations for the given internal maths channels.
    /// </summary>
    /// <param name="internalMathsChannels">The internal maths channels.</param>
    private static void AddOrRemoveInternalMathsChannels(List<LibraryChannelModel> internalMathsChannels)
    {
        var allCalculationsDone = IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionMode.All;
        var sessionModels = IServiceHelper.GetService<ISessionsModel>();
        // The calculation methods are invoked on the library instance obtained from the service
        // helper.
        var mathsChannelLibrary = IServiceHelper.GetService<MathsChannelLibrary>();
        foreach (var method in mathsChannelLibrary.GetType().GetRuntimeMethods())
        {
            var attribute = method.GetCustomAttributes<MathsChannelOutputAttribute>();
            var names = attribute.FirstOrDefault()?.ChannelKeys;
            if (names is null || !names.Any())
            {
                continue;
            }

            // A calculation runs only when one of its keys belongs to an internal entry in the
            // graph's maths section. Unchecked internal channels are therefore not computed.
            var internalMathsChannel = internalMathsChannels.FirstOrDefault(c => c.InternalMathsChannel.HasValue && names.Contains(c.InternalMathsChannel.Value.Key));
            if (internalMathsChannel is null)
            {
                continue;
            }

            foreach (var sessionModel in sessionModels.SessionModels)
            {
                // Whole calculations done - do once for the whole model.
                if (allCalculationsDone)
                {
                    // Each method is invoked with a single argument, either the whole-session
                    // model or each lap model in turn.
                    method.Invoke(mathsChannelLibrary, new object[] { sessionModel.WholeSessionModel });
                }
                else
                {
                    foreach (var lapModel in sessionModel.LapModels)
                    {
                        method.Invoke(mathsChannelLibrary, new object[] { lapModel });
                    }
                }
            }
        }
    } // AddOrRemoveInternalMathsChannels()

    /// <summary>
    /// Computes the maths channels for one sample model and updates the previous, accumulation and integration samples.
    /// </summary>
    /// <param name="mathsChannels">The maths channels.</param>
    /// <param name="iSampleModel">The sample model which will get updated with the maths channels.</param>
    /// <param name="iMathsChannelsProcessingData">Maths channel processing data used to track state between samples.</param>
    /// <param name="channelStatus">The channel status.</param>
    /// <param name="iSessionModel">The session model.</param>
    private void ProcessSampleModels(List<MathsChannel> mathsChannels,
                                     ISampleModel iSampleModel,
                                     IMathsChannelsProcessingData iMathsChannelsProcessingData,
                                     Dictionary<MathsChannel, bool> channelStatus,
                                     ISessionModel iSessionModel)
    {
        // With no channels there is nothing to evaluate, and the processing data is not
        // initialised.
        if (mathsChannels.Count == 0)
        {
            return;
        }

        // Takes effect only on the first sample a processing data object sees. That call sets the
        // tracked channels and seeds the state samples.
        InitialiseSampleProcessingData(iMathsChannelsProcessingData, iSampleModel, mathsChannels);

        // Computed once before the loop, so updating Utc inside the loop only affects the next
        // sample. On the very first sample this is 0.
        var timeDifference = iSampleModel.GetChannelValue(VBoxChannel.UTC) - iMathsChannelsProcessingData.Utc;
        foreach (var mathsChannel in mathsChannels)
        {
            double value;
            double rawValue;
            bool shouldContinue;
            // A channel disabled after an earlier failure contributes 0 and is not evaluated
            // again.
            if (channelStatus[mathsChannel])
            {
                (value, rawValue, shouldContinue) = this.PerformMathsChannelCalculation(mathsChannel, iSampleModel, iMathsChannelsProcessingData, timeDifference);
            }
            else
            {
                value = 0;
                rawValue = 0;
                shouldContinue = true;
            }

            // The raw value is stored per channel. The next sample reads it as the previous raw
            // value for trapezium integration, and it is stored below as the previous-sample
            // value.
            iMathsChannelsProcessingData.RawValues[mathsChannel.ChannelName] = rawValue;
            if (!shouldContinue)
            {
                // A failed evaluation disables the channel for the rest of the run, because
                // channelStatus is shared across laps and sessions.
                channelStatus[mathsChannel] = false;
            }

            // The value written is the accumulated or integrated result when the channel has those
            // flags set, otherwise the raw result.
            iSampleModel.SetMathsChannel(iSessionModel, mathsChannel.ChannelName, value, mathsChannel.Units);
        }

        // Updates the stored previous, accumulation and integration values for every tracked
        // channel. Tracked channels are the maths channels and every channel or parameter their
        // expressions reference.
        foreach (var melmevoChannel in iMathsChannelsProcessingData.ChannelsForProcessing)
        {
            // Channel not in sample - skip.
            var channelValue = iSampleModel.GetChannelValue(melmevoChannel);
            if (double.IsNaN(channelValue))
            {
                continue;
            }

            var utdDouble = iSampleModel.GetChannelValue(VBoxChannel.UTC);
            var previousValue = double.NaN;
            var accumulationValue = double.NaN;
            var integraitionValue = double.NaN;
            // On first use the previous value falls back to the current value.
            if (iMathsChannelsProcessingData.UsesPreviousSample.Contains(melmevoChannel.Name))
            {
                previousValue = iMathsChannelsProcessingData.PreviousSampleModel.GetChannelValue(melmevoChannel);
                if (double.IsNaN(previousValue))
                {
                    previousValue = channelValue;
                }

                if (double.IsNaN(previousValue))
                {
                    var channel = melmevoChannel.Clone();
                    channel.Value = 0;
                    iMathsChannelsProcessingData.PreviousSampleModel.SetChannel(iSessionModel, channel);
                }
            }

            if (iMathsChannelsProcessingData.UsesAccumulationSample.Contains(melmevoChannel.Name))
            {
                // When no accumulated value exists yet, it is seeded with the current value. The
                // local value stays NaN, so the update below is skipped on this sample.
                accumulationValue = iMathsChannelsProcessingData.AccumulationSampleModel.GetChannelValue(melmevoChannel);
                if (double.IsNaN(accumulationValue))
                {
                    // Initialise the accumulation sample.
                    var channel = melmevoChannel.Clone();
                    channel.Value = channelValue;
                    iMathsChannelsProcessingData.AccumulationSampleModel.SetChannel(iSessionModel, channel);
                }
            }

            if (iMathsChannelsProcessingData.UsesIntegrationSample.Contains(melmevoChannel.Name))
            {
                // When no integral exists yet, it is seeded with 0. The local value stays NaN, so
                // no trapezium step is added on this sample.
                integraitionValue = iMathsChannelsProcessingData.IntegrationSampleModel.GetChannelValue(melmevoChannel);
                if (double.IsNaN(integraitionValue))
                {
                    // Initialise the integration sample.
                    var channel = melmevoChannel.Clone();
                    channel.Value = 0;
                    iMathsChannelsProcessingData.IntegrationSampleModel.SetChannel(iSessionModel, channel);
                }
            }

            if (double.IsNaN(channelValue))
            {
                continue;
            }

            // A channel that tracks no previous, accumulation or integration state needs no
            // update.
            if (double.IsNaN(previousValue)
                && double.IsNaN(accumulationValue)
                && double.IsNaN(integraitionValue))
            {
                continue;
            }

            // Maths channels are matched by exact name. Any other tracked channel takes the else
            // branch.
            var mathsChannel = mathsChannels.FirstOrDefault(c => string.Equals(c.ChannelName, melmevoChannel.Name));
            if (mathsChannel is not null)
            {
                // An integrating maths channel has its current value stored as is, without a
                // trapezium step added here.
                if (!double.IsNaN(integraitionValue) && mathsChannel.Integrate)
                {
                    var channel = melmevoChannel.Clone();
                    channel.Value = channelValue;
                    iMathsChannelsProcessingData.IntegrationSampleModel.SetChannel(iSessionModel, channel);
                }
                else if (!double.IsNaN(integraitionValue) && !double.IsNaN(previousValue))
                {
                    // Trapezium rule taking account of the period between the previous and current sample.
                    var channel = melmevoChannel.Clone();
                    // Trapezium step. With a previous value of 10, a current value of 14 and 0.1 s
                    // between samples, (14 + 10) × 0.1 / 2 = 1.2 is added to the stored integral.
                    channel.Value = (channelValue + previousValue) * timeDifference / 2;
                    channel.Value += integraitionValue;
                    iMathsChannelsProcessingData.IntegrationSampleModel.SetChannel(iSessionModel, channel);
                }

                // An accumulating maths channel has its current value stored as is.
                if (!double.IsNaN(accumulationValue) && mathsChannel.Accumulate)
                {
                    var channel = melmevoChannel.Clone();
                    channel.Value = channelValue;
                    iMathsChannelsProcessingData.AccumulationSampleModel.SetChannel(iSessionModel, channel);
                }
                else if (!double.IsNaN(accumulationValue))
                {
                    // A channel that does not accumulate but whose accumulated form is used adds
                    // the current value to the running total, so a total of 5 and a current value
                    // of 3 become 8.
                    var channel = melmevoChannel.Clone();
                    channel.Value = accumulationValue + channelValue;
                    iMathsChannelsProcessingData.AccumulationSampleModel.SetChannel(iSessionModel, channel);
                }

                if (!double.IsNaN(previousValue))
                {
                    var channel = melmevoChannel.Clone();
                    // The previous sample stores the channel's raw value, before any accumulation
                    // or integration. The current value is used when no raw value is recorded. The
                    // UTC baseline then moves to this sample.
                    channel.Value = iMathsChannelsProcessingData.RawValues.GetValueOrDefault(melmevoChannel.Name, channelValue);
                    iMathsChannelsProcessingData.PreviousSampleModel.SetChannel(iSessionModel, channel);
                    iMathsChannelsProcessingData.Utc = utdDouble;
                }
            }
            else
            {
                // For a referenced source channel, the integral and the running total are always
                // advanced when they are tracked.
                if (!double.IsNaN(integraitionValue) && !double.IsNaN(previousValue))
                {
                    var tempNewValue = (channelValue + previousValue) * timeDifference / 2;
                    var channel = melmevoChannel.Clone();
                    channel.Value = integraitionValue + tempNewValue;
                    iMathsChannelsProcessingData.IntegrationSampleModel.SetChannel(iSessionModel, channel);
                }

                if (!double.IsNaN(accumulationValue))
                {
                    var channel = melmevoChannel.Clone();
                    channel.Value = accumulationValue + channelValue;
                    iMathsChannelsProcessingData.AccumulationSampleModel.SetChannel(iSessionModel, channel);
                }

                if (!double.IsNaN(previousValue))
                {
                    var channel = melmevoChannel.Clone();
                    // The current value becomes the previous value, and the UTC baseline moves to
                    // this sample.
                    channel.Value = channelValue;
                    iMathsChannelsProcessingData.PreviousSampleModel.SetChannel(iSessionModel, channel);
                    iMathsChannelsProcessingData.Utc = utdDouble;
                }
            }
        } // foreach (var melmevoChannel in iMathsChannelsProcessingData.ChannelsForProcessing)
    } // ProcessSampleModels()

    /// <summary>
    /// Initialises the sample processing data, preparing for maths channel integration and accumulation.
    /// </summary>
    /// <param name="iMathsChannelsProcessingData">Maths channel processing data used to track state between samples.</param>
    /// <param name="iSampleModel">The sample model used for the initialisation.</param>
    /// <param name="mathsChannels">The maths channels.</param>
    private static void InitialiseSampleProcessingData(IMathsChannelsProcessingData iMathsChannelsProcessingData, ISampleModel iSampleModel, List<MathsChannel> mathsChannels)
    {
        // Runs once per processing data object, so tracked channels and state samples persist
        // across every later sample it processes.
        if (iMathsChannelsProcessingData.IsInitialised)
        {
            return;
        }

        // The UTC baseline is the first sample's time, so on that sample the rate of change is 0
        // and the integration step adds 0.
        iMathsChannelsProcessingData.Utc = iSampleModel.GetChannelValue(VBoxChannel.UTC);

        foreach (var mathsChannel in mathsChannels)
        {
            // Every maths channel is tracked as a channel with value 0 and its own units.
            iMathsChannelsProcessingData.ChannelsForProcessing.Add(new MelmevoChannel(mathsChannel.ChannelName, 0, mathsChannel.Units));

            // Accumulate needs a running total. Integrate needs both the integral and the previous
            // value, because the trapezium step uses the previous value.
            if (mathsChannel.Accumulate)
            {
                iMathsChannelsProcessingData.UsesAccumulationSample.Add(mathsChannel.ChannelName);
            }

            if (mathsChannel.Integrate)
            {
                iMathsChannelsProcessingData.UsesIntegrationSample.Add(mathsChannel.ChannelName);
                iMathsChannelsProcessingData.UsesPreviousSample.Add(mathsChannel.ChannelName);
            }

            if (mathsChannel.ElementsUsed.Count == 0)
            {
                continue;
            }

            // Only channel and parameter elements carry values that have to be tracked.
            var channelsForProcessing = mathsChannel.ElementsUsed.Where(e => e.Type is ExpressionElementType.Parameter or ExpressionElementType.Channel);
            foreach (var channelsWithPrefixAndSuffix in channelsForProcessing)
            {
                // An element without a resolvable channel gets one parsed from its name, with
                // error generation on.
                if (HasNoChannel(channelsWithPrefixAndSuffix))
                {
                    var channel = VBoxChannelParser.Parse(channelsWithPrefixAndSuffix.ChannelName, ExtensionMethods.ExtractOriginalChannelNameFromSafe);
                    channelsWithPrefixAndSuffix.SetChannel(new MelmevoChannel(string.Empty, 0, channel, channelsWithPrefixAndSuffix.ChannelUnit));
                }

                // The referenced channel is added unless an equal one is already tracked.
                if (!iMathsChannelsProcessingData.ChannelsForProcessing.Contains(channelsWithPrefixAndSuffix.Channel))
                {
                    iMathsChannelsProcessingData.ChannelsForProcessing.Add(channelsWithPrefixAndSuffix.Channel);
                }

                // The prev_ and roc_ forms need the previous sample, accum_ needs the running
                // total, and intgr_ needs both the integral and the previous sample.
                if (channelsWithPrefixAndSuffix.InsertText.StartsWith(@"prev_") ||
                    channelsWithPrefixAndSuffix.InsertText.StartsWith(@"roc_"))
                {
                    if (!iMathsChannelsProcessingData.UsesPreviousSample.Contains(channelsWithPrefixAndSuffix.ChannelName))
                    {
                        iMathsChannelsProcessingData.UsesPreviousSample.Add(channelsWithPrefixAndSuffix.Channel.Name);
                    }
                }

                if (channelsWithPrefixAndSuffix.InsertText.StartsWith(@"accum_"))
                {
                    if (!iMathsChannelsProcessingData.UsesAccumulationSample.Contains(channelsWithPrefixAndSuffix.Channel.Name))
                    {
                        iMathsChannelsProcessingData.UsesAccumulationSample.Add(channelsWithPrefixAndSuffix.Channel.Name);
                    }
                }

                if (channelsWithPrefixAndSuffix.InsertText.StartsWith(@"intgr_"))
                {
                    if (!iMathsChannelsProcessingData.UsesIntegrationSample.Contains(channelsWithPrefixAndSuffix.Channel.Name))
                    {
                        iMathsChannelsProcessingData.UsesIntegrationSample.Add(channelsWithPrefixAndSuffix.Channel.Name);
                    }

                    if (!iMathsChannelsProcessingData.UsesPreviousSample.Contains(channelsWithPrefixAndSuffix.Channel.Name))
                    {
                        iMathsChannelsProcessingData.UsesPreviousSample.Add(channelsWithPrefixAndSuffix.Channel.Name);
                    }
                }
            }
        }

        // A sample that carries no maths channels gets each channel set to 0 before being copied
        // into the state samples.
        if (iSampleModel.MathsChannels.Count == 0)
        {
            foreach (var mathsChannel in mathsChannels)
            {
                iSampleModel.MathsChannels[mathsChannel.ChannelName] = 0;
            }
        }

        // This prepares the sample models as needed.
        iSampleModel.CopyTo(iMathsChannelsProcessingData.PreviousSampleModel, preserveValues: true);
        // The integration and accumulation samples start from this sample without its maths
        // channel values. The previous sample keeps them.
        iSampleModel.CopyTo(iMathsChannelsProcessingData.IntegrationSampleModel, preserveValues: false);
        iSampleModel.CopyTo(iMathsChannelsProcessingData.AccumulationSampleModel, preserveValues: false);
        iMathsChannelsProcessingData.IsInitialised = true;
    } // InitialiseSampleProcessingData()

    /// <summary>
    /// An element whose Channel getter throws ArgumentException counts as having no channel, so a
    /// channel is parsed for it from its name.
    /// </summary>
    private static bool HasNoChannel(ExpressionElement expressionElement)
    {
        try
        {
            return expressionElement.Channel is null;
        }
        catch (ArgumentException)
        {
            return true;
        }
    } // HasNoChannel()

    /// <summary>
    /// Performs a maths channel calculation and returns the value and the raw value.
    /// </summary>
    /// <param name="mathsChannel">The maths channel object containing the formula.</param>
    /// <param name="iSampleModel">The sample model containing the data.</param>
    /// <param name="iMathsChannelsProcessingData">Maths channel processing data used to track state between samples.</param>
    /// <param name="timeDifference">The time difference (in seconds) between the previous and current sample.</param>
    /// <returns>The value, the raw value and whether the evaluation succeeded.</returns>
    private (double amount, double rawAmount, bool wasCalculated) PerformMathsChannelCalculation(MathsChannel mathsChannel, ISampleModel iSampleModel, IMathsChannelsProcessingData iMathsChannelsProcessingData, double timeDifference)
    {
        var wasCalculated = true;
        // An empty expression yields 0 and still counts as calculated, so the channel stays
        // enabled.
        if (string.IsNullOrEmpty(mathsChannel.Expression))
        {
            return (0, 0, wasCalculated);
        }

        // One evaluator is reused for every sample with the same expression text.
        if (!this.evaluatorCache.TryGetValue(mathsChannel.Expression, out var expressionEvaluator))
        {
            expressionEvaluator = new ExpressionEvaluator(mathsChannel.Expression, true);
            this.evaluatorCache[mathsChannel.Expression] = expressionEvaluator;
        }

        var variableValues = new Dictionary<string, double>();

        // One diagnostic per channel or parameter reference, carrying its current, previous,
        // accumulated and integrated values.
        var expressionDiagnostics = GetExpressionDiagnostics(mathsChannel.ElementsUsed.ToList(), iSampleModel, iMathsChannelsProcessingData);
        foreach (var expressionDiagnostic in expressionDiagnostics)
        {
            // An entry without a parameter name produces no variable, which makes the counts
            // differ below and blocks evaluation.
            if (string.IsNullOrEmpty(expressionDiagnostic.ParameterName))
            {
                continue;
            }

            // A plain reference supplies the current converted value.
            if (string.Equals(expressionDiagnostic.ExpressionElement.InsertText, expressionDiagnostic.ParameterName))
            {
                variableValues.Add(expressionDiagnostic.ParameterName, expressionDiagnostic.ChannelValue);
                continue;
            }

            var prevParameterName = PrefixParameterName(ElementMode.Previous, expressionDiagnostic.ParameterName);
            var rocParameterName = PrefixParameterName(ElementMode.RateOfChange, expressionDiagnostic.ParameterName);
            var intgrParameterName = PrefixParameterName(ElementMode.Integrate, expressionDiagnostic.ParameterName);
            var accumParameterName = PrefixParameterName(ElementMode.Accumulate, expressionDiagnostic.ParameterName);

            if (string.Equals(expressionDiagnostic.ExpressionElement.InsertText, prevParameterName))
            {
                variableValues.Add(prevParameterName, expressionDiagnostic.PreviousValue);
            }
            else if (string.Equals(expressionDiagnostic.ExpressionElement.InsertText, rocParameterName))
            {
                // Rate of change is the difference over the time step. From 20 to 22 over 0.1 s
                // gives 20. A step within the epsilon of zero gives 0 instead of a division by
                // zero.
                var rocValue = Maths.Compare(timeDifference, 0, epsilon: 0.00000000001) is not ValueIs.Equal
                    ? (expressionDiagnostic.ChannelValue - expressionDiagnostic.PreviousValue) / timeDifference
                    : 0;

                variableValues.Add(rocParameterName, rocValue);
            }
            else if (string.Equals(expressionDiagnostic.ExpressionElement.InsertText, intgrParameterName))
            {
                // The trapezium step is added to the stored integral. Current 4, previous 2, 0.5 s
                // and a stored 3 give (4 + 2) × 0.5 / 2 + 3 = 4.5.
                var intgrValue = (expressionDiagnostic.ChannelValue + expressionDiagnostic.PreviousValue) * timeDifference / 2;
                intgrValue += expressionDiagnostic.IntegrateValue;
                variableValues.Add(intgrParameterName, intgrValue);
            }
            else if (string.Equals(expressionDiagnostic.ExpressionElement.InsertText, accumParameterName))
            {
                // A running total that has not been seeded counts as 0.
                if (double.IsNaN(expressionDiagnostic.AccumulateValue))
                {
                    expressionDiagnostic.AccumulateValue = 0;
                }
                var accumValue = expressionDiagnostic.AccumulateValue + expressionDiagnostic.ChannelValue;
                variableValues.Add(accumParameterName, accumValue);
            }
        }

        // The expression is evaluated only when every diagnostic produced a variable. Otherwise
        // the raw value stays 0 and wasCalculated stays true, so the channel is not disabled.
        var isCalculateable = expressionDiagnostics.Count == variableValues.Count;
        object rawValueObject = 0;
        try
        {
            if (isCalculateable)
            {
                // An exception from the evaluator marks the channel as failed, and
                // ProcessSampleModels then disables it for the rest of the run.
                rawValueObject = expressionEvaluator.Evaluate(variableValues);
                wasCalculated = true; // Successfully evaluated - maths channel has a valid value.
            }
        }
        catch
        {
            wasCalculated = false; // Evaluation failed - maths channel is invalid.
            rawValueObject = 0;
        }

        // The result is converted using the invariant culture.
        double rawValue = Convert.ToDouble(rawValueObject, CultureInfo.InvariantCulture);
        var value = rawValue;
        if (isCalculateable)
        {
            // Accumulate takes precedence over Integrate. The raw value is added to the stored
            // total, so a total of 5 and a raw value of 3 give 8.
            if (mathsChannel.Accumulate)
            {
                var accum = iMathsChannelsProcessingData.AccumulationSampleModel.GetChannelValue(mathsChannel.ChannelName);
                if (double.IsNaN(accum))
                {
                    accum = 0;
                }

                accum += rawValue;
                value = accum;
            }
            else if (mathsChannel.Integrate)
            {
                // The running integral plus a trapezium step between this raw value and the
                // previous raw value. A missing previous raw value counts as 0, so raw 4, previous
                // 2, 0.5 s and a stored 1 give 2.5.
                var intgr = iMathsChannelsProcessingData.IntegrationSampleModel.GetChannelValue(mathsChannel.ChannelName);
                if (double.IsNaN(intgr))
                {
                    intgr = 0;
                }

                iMathsChannelsProcessingData.RawValues.TryGetValue(mathsChannel.ChannelName, out var prevValue);
                intgr += (value + prevValue) * timeDifference / 2;
                value = intgr;
            }
        }

        return (value, rawValue, wasCalculated);
    } // PerformMathsChannelCalculation()

    private static List<ExpressionDiagnostic> GetExpressionDiagnostics(List<ExpressionElement> expressionElements, ISampleModel iSampleModel, IMathsChannelsProcessingData iMathsChannelsProcessingData)
    {
        List<ExpressionDiagnostic> retVal = new();
        foreach (var expressionElement in expressionElements)
        {
            var expressionDiagnostic = ExpressionDiagnostic.Create(expressionElement);

            // Operators and other non-value elements produce no diagnostic, so they do not count
            // towards the variable total.
            if (expressionElement.Type is not (ExpressionElementType.Channel or ExpressionElementType.Parameter))
            {
                continue;
            }

            // A value missing from the sample yields a bare diagnostic without values.
            var value = iSampleModel.GetChannelValue(expressionElement.Channel);
            if (double.IsNaN(value))
            {
                retVal.Add(expressionDiagnostic);
                continue;
            }

            // The value is converted through the channel's unit conversion before use.
            value = UnitConversion.ConvertChannel(new List<double> { value }, expressionElement.Channel).data[0];

            // See if it contains the prefix (to get these values correctly).
            var inputText = expressionElement.InnerTextWithoutMode;
            var prevParameterName = PrefixParameterName(ElementMode.Previous, inputText);
            var rocParameterName = PrefixParameterName(ElementMode.RateOfChange, inputText);
            var intgrParameterName = PrefixParameterName(ElementMode.Integrate, inputText);
            var accumParameterName = PrefixParameterName(ElementMode.Accumulate, inputText);

            // The previous value is read only for the prev_, roc_ and intgr_ forms. The other
            // forms get 0.
            var prevValue = new[] { prevParameterName, rocParameterName, intgrParameterName }.Contains(expressionElement.InsertText)
                ? iMathsChannelsProcessingData.PreviousSampleModel.GetChannelValue(expressionElement.Channel)
                : 0;

            var intgrValue = string.Equals(expressionElement.InsertText, intgrParameterName)
                ? iMathsChannelsProcessingData.IntegrationSampleModel.GetChannelValue(expressionElement.Channel)
                : 0;

            var accumValue = string.Equals(expressionElement.InsertText, accumParameterName)
                ? iMathsChannelsProcessingData.AccumulationSampleModel.GetChannelValue(expressionElement.Channel)
                : 0;

            retVal.Add(new ExpressionDiagnostic(expressionElement, value, prevValue, accumValue, intgrValue, inputText));
        } // foreach (var expressionElement in expressionElements)

        return retVal;
    } // GetExpressionDiagnostics()

    /// <summary>
    /// The mode's element prefix is put in front of the name, giving the variable name the
    /// expression uses for that form.
    /// </summary>
    private static string PrefixParameterName(ElementMode elementMode, string parameterName)
        => ExpressionElement.ElementPrefixFromMode(elementMode) + parameterName;

    /// <summary>
    /// A snapshot of a user maths channel's core properties before the view was opened.
    /// </summary>
    private sealed record MathsChannelSnapshot(MathsChannel Channel, bool IsChecked, bool ShowOnGraph);

    #endregion Private methods
} // MathsChannelService
