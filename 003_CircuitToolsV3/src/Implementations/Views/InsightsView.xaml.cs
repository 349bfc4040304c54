/*
 * Coordinates a corner-by-corner analysis window with the application's shared graph cursor and
 * lap selection. Picking a corner sets shouldSyncCursor, and the view model's CurrentEvent change
 * then moves the graph cursor to that event. Cursor moves made elsewhere arrive as
 * SyncTokenMessage and snap the current corner to the nearest braking event. Chart drags set
 * the cursor locally and broadcast through a throttle, tagging each message "CoachMode" and
 * raising isSyncingCursor so the window ignores its own echo. Lap, unit and settings changes queue
 * one insights regeneration on the dispatcher, and notes are committed to the session on focus
 * loss, lap change, report opening and close. A window-message hook and a StateChanged handler
 * replace native maximize with a toggle that fills the monitor work area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ActiproSoftware.Windows.Controls.Charts;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Controls;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Extensions;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Melmevo.DataSource;

namespace CircuitToolsV3.Implementations.Views;

/// <summary>Window for analysing braking events from lap data.</summary>
public partial class InsightsView : Window, IRecipient<SyncTokenMessage>,
    IRecipient<SessionsChangedMessage>, IRecipient<UnitsChangedMessage>, IRecipient<SettingsVisibilityMessage>
{
    /// <summary>
    /// Static routed commands, so OnPreviewKeyDown can run them against this window; their
    /// CanExecute handlers keep the corner index inside the braking event list.
    /// </summary>
    public static readonly RoutedCommand PreviousCornerCommand = new RoutedCommand();
    public static readonly RoutedCommand NextCornerCommand = new RoutedCommand();
    /// <summary>
    /// Tolerance for comparing the dialog's target with the rounded automatic target. For example,
    /// auto 1.23 and a returned 1.23 differ by less than 0.0001, so the target is stored as
    /// automatic.
    /// </summary>
    private const double AutoTargetTolerance = 0.0001;
    /// <summary>
    /// The plotting area is found by this runtime type name first, and by the named drawing surface
    /// when no element of that type exists.
    /// </summary>
    private const string GridVisualTypeName = "GridVisual";
    private const string GridDrawingSurfaceName = "PART_GridDrawingSurface";
    /// <summary>
    /// Horizontal pixel distance within which the mouse counts as being on the chart's cursor line.
    /// With the line at x=200, the mouse at 207 gets the resize cursor and the mouse at 209 does
    /// not.
    /// </summary>
    private const double CursorDragAffinityPixels = 8d;

    // Suppress LapCombo re-selection while lap combo items are being rebuilt
    private bool isChangingLap;

    // Set when the cursor position itself is being updated, to avoid re-entrancy
    private bool isSyncingCursor;

    // Set by corner navigation and window load so the next event change moves the graph cursor to that event.
    private bool shouldSyncCursor;

    /// <summary>
    /// True while a regeneration is waiting on the dispatcher, so several requests in a row (for
    /// example units and settings changing together) produce only one GenerateInsights call.
    /// </summary>
    private bool isTargetChangeQueued;
    /// <summary>
    /// Re-entrancy guard for the modal prompt, which is requested both after load and on every
    /// sessions change.
    /// </summary>
    private bool isNoLapsPromptShowing;
    /// <summary>
    /// Stays true until the first Background-priority dispatcher pass after load, so lap combo
    /// selection changes raised while bindings settle do not regenerate insights.
    /// </summary>
    private bool isInitialising = true;

    /// <summary>
    /// One drag flag per chart, so each chart's mouse handlers only seek while their own drag is
    /// active.
    /// </summary>
    private bool isDraggingBrakingCursor;
    private bool isDraggingTurnInCursor;
    /// <summary>
    /// Set briefly while the track report opens, so the Deactivated handler does not pull
    /// activation back to this window.
    /// </summary>
    private bool suppressMouseOverReactivation;

    /// <summary>
    /// Kept so the message hook can be removed again in OnWindowClosing.
    /// </summary>
    private System.Windows.Interop.HwndSource hwndSource;
    /// <summary>
    /// Bounds saved before the work-area maximize; null means the window is not currently filling
    /// the work area, and each MaximizeToWorkAreaFromSyscommand call toggles between the two
    /// states.
    /// </summary>
    private Rect? fauxMaximizeRestoreBounds;

    /// <summary>Corner to navigate to once the window has loaded.</summary>
    public string PendingTargetCorner { get; set; }

    // Throttle interval for broadcasting cursor changes while dragging on a chart.
    private static readonly TimeSpan CursorSyncThrottle = TimeSpan.FromMilliseconds(40);
    /// <summary>
    /// Created on the first drag and reused afterwards; its ticks broadcast cursor moves that were
    /// held back during a drag.
    /// </summary>
    private DispatcherTimer cursorSyncTimer;
    /// <summary>
    /// True when the cursor moved since the last broadcast and a SyncTokenMessage is still owed.
    /// </summary>
    private bool hasPendingCursorSync;

    // Notes box captured when it loads
    private TextBox notesTextBox;

    /// <summary>
    /// Both services are resolved once when the window is constructed and used by every cursor
    /// conversion below.
    /// </summary>
    private readonly IGraphViewModel iGraphViewModel = IServiceHelper.GetService<IGraphViewModel>();
    private readonly ISessionService iSessionService = IServiceHelper.GetService<ISessionService>();

    /// <summary>Initialises the insights window and subscribes to model change messages.</summary>
    public InsightsView()
    {
        // The generated InitializeComponent runs before the view model is attached.
        InitializeComponent();
        IInsightsViewModel iInsightsViewModel = IServiceHelper.GetService<IInsightsViewModel>();
        // Removed again in OnWindowClosing, so a closed window stops reacting to event changes.
        iInsightsViewModel.PropertyChanged += OnCurrentEventChanged;
        Deactivated += OnWindowDeactivated_ReactivateIfMouseOver;
        StateChanged += OnStateChanged_SuppressNativeMaximize;
        DataContext = iInsightsViewModel;
        // RegisterAll subscribes to all four IRecipient interfaces this class implements;
        // UnregisterAll in OnWindowClosing undoes it.
        WeakReferenceMessenger.Default.RegisterAll(this);
    }


    /// <summary>Handles presenter events and moves the lap cursor to the new event's start time.</summary>
    private void OnCurrentEventChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only a change of the current event matters here; every other view-model property is
        // ignored.
        if (args.PropertyName != nameof(IInsightsViewModel.CurrentEvent))
        {
            return;
        }

        // The cursor only moves on explicit navigation. A corner change caused by the user moving
        // the cursor (SyncCurrentCornerFromLap) must not jump the cursor back to the event start.
        if (shouldSyncCursor)
        {
            SyncCursorToWholeDataAtEventStartTime();
        }

        // The flag is used up by every event change, so one navigation request moves the cursor at
        // most once.
        shouldSyncCursor = false;
        // Overlays and readouts are refreshed for every new event, whether or not the cursor
        // moved.
        UpdateMapCursorHighlights();
    }

    /// <summary>One-shot setup for the map cursors: pauses the player, picks up any pending corner
    /// navigation, then finishes initialisation and checks for laps once the window has settled.</summary>
    private void OnLoaded_InitialCursorSetup(object sender, RoutedEventArgs e)
    {
        // Request a paused player state while insights are open.
        IServiceHelper.Send(PlayerStateChangeMessage.Create(PlayerState.Paused));

        // Each insight-open moves the cursor to the selected event.
        shouldSyncCursor = true;

        // A corner requested before load wins over the cursor position, and it is cleared so a
        // later load does not navigate to it again.
        if (!string.IsNullOrEmpty(PendingTargetCorner))
        {
            NavigateToCorner(PendingTargetCorner);
            PendingTargetCorner = null;
        }
        else
        {
            // With shouldSyncCursor already true, selecting the corner nearest the cursor here
            // also moves the cursor to that event's chart start.
            SyncCurrentCornerFromLap();
        }

        // Background priority runs after the load-time binding updates, so lap combo changes
        // raised during setup are still ignored by OnLapComboBoxChanged.
        Dispatcher.BeginInvoke(new Func<bool>(() => isInitialising = false), DispatcherPriority.Background);
        Dispatcher.BeginInvoke(new Action(() => EnsureTitleBarReachable()), DispatcherPriority.ApplicationIdle);
        // ApplicationIdle runs after Background work, so the prompt appears once the window has
        // laid out and isInitialising is already false.
        Dispatcher.BeginInvoke(new Action(() => ShowNoLapsPromptIfNeeded()), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Keeps the window's title bar reachable on screen.</summary>
    private void EnsureTitleBarReachable()
    {
        WindowBoundsHelper.EnsureTitleBarReachable(this);
    }

    /// <summary>Cleans up event subscriptions when the window is closed.</summary>
    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Notes are flushed first, while DataContext and the session are still attached to the
        // window.
        FlushPendingEventNote();
        if (DataContext is IInsightsViewModel vm)
        {
            vm.PropertyChanged -= OnCurrentEventChanged;
        }

        // Unregistering stops SyncTokenMessage and the other messages from reaching a closed
        // window.
        WeakReferenceMessenger.Default.UnregisterAll(this);
        StateChanged -= OnStateChanged_SuppressNativeMaximize;
        // Removes the hook added in OnSourceInitialized; the null-conditional covers windows that
        // never got an owner or a handle.
        hwndSource?.RemoveHook(InsightsWindowBoundsHook);
        hwndSource = null;
    }

    /// <summary>Saves the event notes to the current session and persists the circuit notes before closing.</summary>
    private void FlushPendingEventNote()
    {
        IInsightsViewModel vm = DataContext as IInsightsViewModel;
        if (vm == null) return;
        ISessionModel sessionModel = vm.CurrentSession;

        // Without a session, or with an empty session key, nothing is committed or saved, because
        // the key is what SaveCircuitNotes receives.
        if (sessionModel == null || string.IsNullOrEmpty(sessionModel.Key)) return;

        IInsightsService svc = IServiceHelper.GetService<IInsightsService>();
        // The commit runs before SaveCircuitNotes, so the save reads the session after any changes
        // the commit made to it.
        svc.CommitEventNotesToSession(sessionModel, vm.BrakingEvents);

        IFileService iFileService = IServiceHelper.GetService<IFileService>();
        iFileService.SaveCircuitNotes(sessionModel.Key, sessionModel.CircuitNotes);

        // Redraw the map without waiting so closing isn't delayed.
        IMapService iMapService = IServiceHelper.GetService<IMapService>();
        _ = iMapService.RedrawMapAsync(false);
    }

    /// <summary>Swallows double-clicks anywhere in the window.</summary>
    private void OnControlBarMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops a double-click from reaching any handler further along
        // the route.
        e.Handled = true;
    }

    /// <summary>Keyboard navigation: comma/period step between corners, up/down change lap, and
    /// cursor navigation keys are forwarded to the main view.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt
        // combinations still match the cases below.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Let TextBox/ComboBox have keys for caret and list navigation
        IInputElement focused = Keyboard.FocusedElement;
        // Returning without setting Handled lets the focused text or list control use arrows,
        // comma and period itself.
        if (focused is TextBox or ComboBox or ComboBoxItem)
        {
            return;
        }

        switch (key)
        {
            // At the first or last corner CanExecute is false, but the key is still marked
            // handled, so it never falls through to the shortcut forwarding.
            case Key.OemComma:
                if (PreviousCornerCommand.CanExecute(null, this))
                {
                    PreviousCornerCommand.Execute(null, this);
                }

                e.Handled = true;
                return;

            case Key.OemPeriod:
                if (NextCornerCommand.CanExecute(null, this))
                {
                    NextCornerCommand.Execute(null, this);
                }

                e.Handled = true;
                return;

            // Up moves one entry earlier in AvailableLaps and Down one later; the focused-control
            // check above has already left combo boxes alone.
            case Key.Up:
                MoveLapSelection(-1);
                e.Handled = true;
                return;

            case Key.Down:
                MoveLapSelection(1);
                e.Handled = true;
                return;
        }

        // Cursor navigation keys are broadcast as KeyPressMessage so the main view can handle them.
        if (!IsKeyShortcutTriggering(key))
        {
            return;
        }

        // The current modifiers go with the key, so the main view can tell, for example,
        // Shift+Right from Right.
        IServiceHelper.Send(KeyPressMessage.Create(key, Keyboard.Modifiers));
        e.Handled = true;
    }

    /// <summary>True when the key is one of the cursor navigation shortcuts forwarded to the main view.</summary>
    private static bool IsKeyShortcutTriggering(Key key)
    {
        return key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Right or Key.Decimal;
    }

    /// <summary>Shifts the lap combo selection by <paramref name="direction"/> (-1 up, +1 down) clamped to list bounds.</summary>
    private void MoveLapSelection(int direction)
    {
        if (!(DataContext is IInsightsViewModel vm)) return;

        if (vm.AvailableLaps.Count == 0) return;

        // FindIndex gives -1 when the selected lap is not in the list. Both directions then clamp
        // to index 0, so the first lap gets selected.
        int currentIdx = vm.SelectedLap == null
            ? -1
            : vm.AvailableLaps.FindIndex(l => l.Key == vm.SelectedLap.Key);

        // With 5 laps and the last one selected, Down gives Clamp(5, 0, 4) = 4, which equals the
        // current index, so nothing changes.
        int targetIdx = System.Math.Clamp(currentIdx + direction, 0, vm.AvailableLaps.Count - 1);
        if (targetIdx == currentIdx) return;

        vm.SelectedLap = vm.AvailableLaps[targetIdx];
    }

    /// <summary>
    /// Centres the window on its owner within the owner's monitor work area and hooks window
    /// messages so maximize requests use the work area.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        // The base call runs first so the window's handle exists before WindowInteropHelper reads
        // it.
        base.OnSourceInitialized(e);

        Window owner = Owner;
        // Without an owner the window keeps its default position and no maximize hook is
        // installed, because the method returns before AddHook.
        if (owner == null)
        {
            return;
        }

        Rect monitor = WindowBoundsHelper.GetWorkAreaForWindow(owner);
        // A maximized window's Left and Top do not describe where it is shown, so the owner's
        // monitor work area is used as the owner's bounds instead.
        Rect parent = owner.WindowState == WindowState.Maximized
            ? monitor
            : new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);

        // Vertical: centre on the owner, clamp to the monitor's vertical range.
        double targetHeight = System.Math.Min(Height, monitor.Height);
        // Example: owner top 100 and height 800 with target height 600 gives 100 + 200 = 300; with
        // the work area bottom at 1040, maxTop is 440, so Top becomes Max(0, Min(300, 440)) = 300.
        double targetTop = parent.Top + (parent.Height - targetHeight) / 2;
        double maxTop = monitor.Bottom - targetHeight;
        Top = System.Math.Max(monitor.Top, System.Math.Min(targetTop, maxTop));

        // Horizontal: centre on the owner, clamp to the monitor's horizontal range.
        double targetLeft = parent.Left + (parent.Width - ActualWidth) / 2;
        double maxLeft = monitor.Right - ActualWidth;
        Left = System.Math.Max(monitor.Left, System.Math.Min(targetLeft, maxLeft));

        // Cap the height to the current monitor's work area.
        MaxHeight = monitor.Height;

        // Handle is zero when no native window exists yet; the sizing above still applies, but
        // maximize is not intercepted.
        System.IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == System.IntPtr.Zero)
        {
            return;
        }

        hwndSource = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
        hwndSource?.AddHook(InsightsWindowBoundsHook);
    }


    /// <summary>
    /// Intercepts <c>SC_MAXIMIZE</c> in <c>WM_SYSCOMMAND</c> so keyboard Win+Up / system-menu
    /// maximize uses the monitor work area (see <see cref="MaximizeToWorkAreaFromSyscommand"/>).
    /// </summary>
    private nint InsightsWindowBoundsHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // WM_SYSCOMMAND: (wParam & SC_MASK) codes from the system menu / keyboard
        const int wmSysCommand = 0x0112;
        // The low four bits of a WM_SYSCOMMAND wParam are used by the system, so the value is
        // masked with 0xFFF0 before comparing with SC_MAXIMIZE.
        const long scMaximizeMasked = 0xF030; // SC_MAXIMIZE
        const long scMask = 0xFFF0;

        if (msg == wmSysCommand && (wParam.ToInt64() & scMask) == scMaximizeMasked)
        {
            MaximizeToWorkAreaFromSyscommand();
            // Setting handled stops default processing, so this path never puts the window into
            // WindowState.Maximized.
            handled = true;
        }

        return System.IntPtr.Zero;
    }

    /// <summary>
    /// Fills the monitor's work area via size/<c>Top</c>/<c>Left</c> only — see
    /// <see cref="InsightsWindowBoundsHook"/> and <see cref="OnStateChanged_SuppressNativeMaximize"/>.
    /// Second invocation restores prior bounds
    /// </summary>
    private void MaximizeToWorkAreaFromSyscommand()
    {
        // The work area is taken from the monitor this window is on now, not from the owner's
        // monitor.
        Rect monitor = WindowBoundsHelper.GetWorkAreaForWindow(this);

        // A null saved bounds value means this is a maximize: the current bounds are saved, then
        // the work area is filled.
        if (fauxMaximizeRestoreBounds is null)
        {
            fauxMaximizeRestoreBounds = new Rect(Left, Top, Width, Height);
            // Respect MaxWidth so the window doesn't fill the entire monitor width.
            Width = System.Math.Min(MaxWidth, monitor.Width);
            Height = monitor.Height;
            Left = monitor.Left;
            Top = monitor.Top;
            return;
        }

        // A second call restores exactly the saved rectangle and clears it, so the next request
        // maximizes again.
        Rect restore = fauxMaximizeRestoreBounds.Value;
        Left = restore.X;
        Top = restore.Y;
        Width = restore.Width;
        Height = restore.Height;
        fauxMaximizeRestoreBounds = null;
    }

    /// <summary>Replaces a native maximize with the work-area maximize.</summary>
    private void OnStateChanged_SuppressNativeMaximize(object sender, EventArgs e)
    {
        if (WindowState != WindowState.Maximized)
        {
            return;
        }

        // The native state is reset first. Because the work-area maximize toggles, a native
        // maximize while already filling the work area restores the earlier bounds instead.
        WindowState = WindowState.Normal;
        MaximizeToWorkAreaFromSyscommand();
    }

    /// <summary>Follows graph cursor changes made elsewhere by updating the current corner and map cursors.</summary>
    public void Receive(SyncTokenMessage msg)
    {
        // Ignore changes raised by this window
        if (isSyncingCursor || msg.Token == "CoachMode")
        {
            return;
        }

        // The message may arrive off the UI thread — marshal before touching the view.
        if (!Dispatcher.CheckAccess())
        {
            // The method re-invokes itself on the UI thread, so the flag and token checks run
            // again there before anything else happens.
            Dispatcher.InvokeAsync(() => Receive(msg));
            return;
        }

        // The corner is snapped first. The resulting CurrentEvent change refreshes highlights
        // without moving the cursor, because shouldSyncCursor is false. The explicit refresh then
        // covers moves that stay within the same corner.
        SyncCurrentCornerFromLap();
        UpdateMapCursorHighlights();
    }

    /// <summary>Rebuilds the lap list when sessions change.</summary>
    public void Receive(SessionsChangedMessage msg)
    {
        // The lap list is rebuilt before the prompt check, so the prompt sees the new lap count.
        Dispatcher.InvokeAsync(() =>
        {
            RebuildAvailableLaps();
            ShowNoLapsPromptIfNeeded();
        });
    }

    /// <summary>Regenerates insights when display units change.</summary>
    public void Receive(UnitsChangedMessage msg)
    {
        // Units and settings changes both go through RegenerateInsightsForSelectedLap, whose queue
        // flag merges them into one regeneration.
        Dispatcher.InvokeAsync(() => RegenerateInsightsForSelectedLap());
    }

    /// <summary>Regenerates insights when settings change.</summary>
    public void Receive(SettingsVisibilityMessage msg)
    {
        Dispatcher.InvokeAsync(() => RegenerateInsightsForSelectedLap());
    }

    /// <summary>Informs the user when there are no laps to show.</summary>
    private void ShowNoLapsPromptIfNeeded()
    {
        if (isNoLapsPromptShowing)
        {
            return;
        }

        if (!(DataContext is IInsightsViewModel vm))
        {
            return;
        }

        if (vm.AvailableLaps.Count > 0)
        {
            return;
        }

        // The flag is set for the whole modal dialog and reset in finally, so an exception cannot
        // leave the prompt permanently suppressed.
        isNoLapsPromptShowing = true;
        try
        {
            ConfirmationDialog.Inform(
                Properties.Resources.InsightsNoSelectedLapsPrompt,
                Properties.Resources.InsightsNoSelectedLapsTitle,
                this);
        }
        finally
        {
            isNoLapsPromptShowing = false;
        }
    }

    /// <summary>
    /// Selects the braking event whose corner name matches and moves the graph cursor to it;
    /// falls back to the corner under the cursor when no name matches.
    /// </summary>
    public void NavigateToCorner(string cornerName)
    {
        if (!(DataContext is IInsightsViewModel vm)) return;

        // An empty corner name means "whichever corner the cursor is in".
        if (string.IsNullOrEmpty(cornerName))
        {
            SyncCurrentCornerFromLap();
            return;
        }

        System.Collections.Generic.List<BrakingEvent> events = vm.BrakingEvents;
        int matchIndex = -1;

        for (int i = 0; i < events.Count; i++)
        {
            // Names are compared ordinally and the first match wins, so with duplicate corner
            // names the earliest event is chosen.
            if (string.Equals(events[i].CornerName, cornerName, System.StringComparison.Ordinal))
            {
                matchIndex = i;
                break;
            }
        }

        // An unknown corner name falls back to the corner nearest the cursor instead of leaving
        // the old selection.
        if (matchIndex < 0)
        {
            SyncCurrentCornerFromLap();
            return;
        }

        // Force a fresh cursor sync to the target event's start time
        shouldSyncCursor = true;

        // Changing the index raises CurrentEvent, and OnCurrentEventChanged then moves the cursor
        // and clears the flag.
        if (vm.CurrentEventIndex != matchIndex)
        {
            vm.CurrentEventIndex = matchIndex;
            return;
        }

        // Same event already selected — CurrentEvent won't raise PropertyChanged, so sync manually
        SyncCursorToWholeDataAtEventStartTime();
        UpdateMapCursorHighlights();
        shouldSyncCursor = false;
    }

    /// <summary>
    /// Snaps the current corner to the braking event nearest the graph cursor, unless the cursor is
    /// already within the current event's cornering section.
    /// </summary>
    private void SyncCurrentCornerFromLap()
    {
        // Without events there is nothing to snap to, and the current index is left unchanged.
        if (!(DataContext is IInsightsViewModel vm) || vm.BrakingEvents.Count == 0) return;

        double relativeTime = iGraphViewModel.CursorValue;
        ILapModel referenceLapModel = iSessionService.GetReferenceLapModelAndViewModel().Item1;
        if (referenceLapModel == null) return;

        // The cursor value becomes elapsed seconds on the reference lap, and multiplying by the
        // sample rate gives a fractional sample index. For example, 12.5 s at 10 Hz gives 125.
        double cursorSampleIndex = iGraphViewModel.CursorValueToElapsedTime(referenceLapModel, relativeTime) * referenceLapModel.SampleRate;

        BrakingEvent currentEvent = vm.CurrentEvent;

        if (currentEvent != null && currentEvent.CorneringTrackSection is { Count: > 0 })
        {
            int eventStart = currentEvent.CorneringTrackSectionStartIndex;
            // eventEnd is one past the last sample and the check below is inclusive. With start
            // 100 and 40 samples, indexes 100 to 140 all keep the current event.
            int eventEnd = eventStart + currentEvent.CorneringTrackSection.Count;

            if (cursorSampleIndex >= eventStart && cursorSampleIndex <= eventEnd)
            {
                // Cursor is still within the current event
                return;
            }
        }

        // The nearest turn-in point wins, and ties keep the earlier event because the comparison
        // is strict. Turn-ins at 120 and 180 with the cursor at 150 select the event at 120.
        int closestIndex = 0;
        double closestDistance = double.MaxValue;
        System.Collections.Generic.List<BrakingEvent> events = vm.BrakingEvents;

        for (int i = 0; i < events.Count; i++)
        {
            double distance = System.Math.Abs(events[i].TurnInPointIndex - cursorSampleIndex);

            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestIndex = i;
            }
        }

        // Whether the graph cursor then moves depends on shouldSyncCursor when
        // OnCurrentEventChanged runs.
        vm.CurrentEventIndex = closestIndex;
    }

    private void OnPreviousCornerExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        e.Handled = true;
        // The flag is set before the index changes, so the resulting CurrentEvent change moves the
        // cursor to the new corner.
        shouldSyncCursor = true;
        if (DataContext is IInsightsViewModel vm)
        {
            vm.CurrentEventIndex--;
        }
    }

    private void OnNextCornerExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        e.Handled = true;
        shouldSyncCursor = true;
        if (DataContext is IInsightsViewModel vm)
        {
            vm.CurrentEventIndex++;
        }
    }

    private void OnPreviousCornerCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = true;
        // Disabled at the first corner, and whenever no insights view model is attached.
        e.CanExecute = DataContext is IInsightsViewModel vm && vm.CurrentEventIndex > 0;
    }

    private void OnNextCornerCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.Handled = true;
        // With no events, Count - 1 is -1, so Next is disabled as well.
        e.CanExecute = DataContext is IInsightsViewModel vm && vm.CurrentEventIndex < vm.BrakingEvents.Count - 1;
    }

    /// <summary>Moves the graph cursor to the current event's chart start time.</summary>
    private void SyncCursorToWholeDataAtEventStartTime()
    {
        if (!(DataContext is IInsightsViewModel vm) || vm.CurrentEvent == null)
        {
            return;
        }

        ILapModel refLapModel = iSessionService.GetReferenceLapModelAndViewModel().Item1;
        if (refLapModel == null) return;

        // The event's chart start is converted to a cursor value against the reference lap, the
        // reverse of the CursorValueToElapsedTime conversion used elsewhere.
        double startElapsedSeconds = vm.CurrentEvent.ChartStartElapsedSeconds;
        double relativeTime = iGraphViewModel.ElapsedTimeToCursorValue(refLapModel, startElapsedSeconds);

        // The flag is raised before both the cursor assignment and the broadcast, so any
        // SyncTokenMessage reaching this window meanwhile is ignored.
        isSyncingCursor = true;
        iGraphViewModel.CursorValue = relativeTime;
        // Token marks the change as raised by this window
        IServiceHelper.Send(SyncTokenMessage.Create("CoachMode"));

        UpdateMapCursorHighlights();

        // The flag is cleared on a later dispatcher pass rather than at once, so handlers still
        // running in the current dispatch see it set.
        Dispatcher.InvokeAsync(() => isSyncingCursor = false);
    }

    /// <summary>Recomputes chart cursor overlays, the combo-G readout, the friction circle cursor and the map cursor from the graph cursor.</summary>
    private void UpdateMapCursorHighlights(double? exactBrakeCursorX = null, double? exactComboCursorX = null)
    {
        // The optional arguments carry the exact X of an active chart drag. Passing one keeps the
        // dragged chart's line under the mouse instead of snapping it to the nearest sample.
        if (!(DataContext is IInsightsViewModel vm) || vm.CurrentEvent == null) return;
        ILapModel referenceLapModel = iSessionService.GetReferenceLapModelAndViewModel().Item1;
        if (referenceLapModel == null) return;
        BrakingEvent brakingEvent = vm.CurrentEvent;

        // Graphs display the selected lap, so marker lookup must use the same source model for absolute indexes
        ILapModel selectedLapModel = lookupLapModelAndSessionModel(vm.SelectedLap?.Key).Item2;
        // When the selected lap cannot be resolved, the reference lap also serves as the graph
        // lap, and the mapping below is skipped.
        ILapModel referenceGraphLapModel = selectedLapModel ?? referenceLapModel;

        // Fractional sample index lets smoothed values be interpolated between samples
        double absoluteCursorSample = iGraphViewModel.CursorValueToElapsedTime(referenceLapModel, iGraphViewModel.CursorValue) * referenceLapModel.SampleRate;
        // Truncation gives the sample at or before the cursor. For 125.7 the index is 125, while
        // bestSubSampleFraction keeps 125.7 for interpolation.
        int absoluteCursorIndex = (int)absoluteCursorSample;
        int floorIndex = absoluteCursorIndex;
        double bestSubSampleFraction = absoluteCursorSample;

        int eventStart = brakingEvent.CorneringTrackSectionStartIndex;
        // Here eventEnd is the last sample itself, so the cursor counts as inside the event for
        // indexes start to start + Count - 1.
        int eventEnd = eventStart + brakingEvent.CorneringTrackSection.Count - 1;
        bool cursorIsWithinEvent = absoluteCursorIndex >= eventStart && absoluteCursorIndex <= eventEnd;

        // Selected-vs-reference are separate recordings, so the same cursor time maps to different
        // absolute indexes. Map via the nearest position within the corner instead.
        if (cursorIsWithinEvent && selectedLapModel != null && selectedLapModel.Key != referenceLapModel.Key
            && absoluteCursorIndex >= 0 && absoluteCursorIndex < referenceLapModel.SampleModels.Count)
        {
            // Position of the reference lap at the cursor; the loop below looks for the closest
            // sample of the selected lap within the corner.
            double refLatitude = referenceLapModel.SampleModels[absoluteCursorIndex].GetChannelValue(VBoxChannel.Latitude);
            double refLongitude = referenceLapModel.SampleModels[absoluteCursorIndex].GetChannelValue(VBoxChannel.Longitude);

            double bestMatchDistanceSquared = double.MaxValue;
            int bestMatchIndex = eventStart;
            // The scan covers only the event's cornering range and stops at the end of the
            // selected lap's samples.
            int scanLimit = System.Math.Min(referenceGraphLapModel.SampleModels.Count, eventStart + brakingEvent.CorneringTrackSection.Count);

            for (int j = eventStart; j < scanLimit; j++)
            {
                double diffLatitude = referenceGraphLapModel.SampleModels[j].GetChannelValue(VBoxChannel.Latitude) - refLatitude;
                double diffLongitude = referenceGraphLapModel.SampleModels[j].GetChannelValue(VBoxChannel.Longitude) - refLongitude;
                // The squared difference in degrees is enough to rank candidates, so no square
                // root is taken.
                double distanceSquared = diffLatitude * diffLatitude + diffLongitude * diffLongitude;

                if (distanceSquared < bestMatchDistanceSquared)
                {
                    bestMatchDistanceSquared = distanceSquared;
                    bestMatchIndex = j;
                }
            }

            // After mapping, the fractional index equals a whole sample index, so interpolation
            // later returns that sample's value exactly.
            floorIndex = bestMatchIndex;
            bestSubSampleFraction = bestMatchIndex;
        }

        IGeneralSettingsModel settings = IServiceHelper.GetService<IGeneralSettingsModel>();
        bool useGraphSmoothing = settings.UseGraphSmoothingForCornerDetection;

        if (brakingEvent.LongAccs.Count > 0)
        {
            // Track-absolute floorIndex is clamped into the braking list's range
            int brakingListIndex = System.Math.Clamp(floorIndex - brakingEvent.TrackSectionStartIndex, 0, brakingEvent.LongAccs.Count - 1);
            double bestX = exactBrakeCursorX ?? brakingEvent.LongAccs[brakingListIndex].X;
            vm.LongAccCursorDataX = bestX;

            UpdateChartCursorOverlay(BrakingChart, BrakingCursorOverlay, bestX, brakingEvent.LongAccs);
        }

        if (brakingEvent.ComboGs.Count > 0)
        {
            int comboListIndex = System.Math.Clamp(floorIndex - brakingEvent.CorneringTrackSectionStartIndex, 0, brakingEvent.ComboGs.Count - 1);
            // The combo chart uses the cornering start as its offset, while the braking chart
            // above uses the track section start.
            double bestX = exactComboCursorX ?? brakingEvent.ComboGs[comboListIndex].X;
            vm.ComboGCursorDataX = bestX;

            UpdateChartCursorOverlay(TurnInChart, TurnInCursorOverlay, bestX, brakingEvent.ComboGs);

            (double conversionFactor, string symbol) = settings.AccelerationUnits switch
            {
                AccelerationUnit.MetresPerSecondSquared => (AccelerationConstants.GToMetresPerSecondSquared, Properties.Resources.Acceleration_M),
                AccelerationUnit.FeetPerSecondSquared => (AccelerationConstants.GToFeetPerSecondSquared, Properties.Resources.Acceleration_F),
                _ => (1.0, Properties.Resources.Acceleration_G),
            };

            // Prefer the lap-wide smoothed combo G; fall back to the event's own series outside its range.
            if (floorIndex >= 0 && floorIndex < vm.LapComboGSmoothed.Count)
            {
                // LapComboGSmoothed is indexed by absolute sample, so floorIndex is used directly.
                // With smoothing on, the value between samples is interpolated from the fractional
                // index.
                double smoothedComboG = (useGraphSmoothing ? LerpSmoothedValue(vm.LapComboGSmoothed, bestSubSampleFraction) : vm.LapComboGSmoothed[floorIndex]) * conversionFactor;
                vm.CurrentComboGText = smoothedComboG.ToString("F2", System.Globalization.CultureInfo.CurrentCulture) + " " + symbol;
            }
            else
            {
                vm.CurrentComboGText = brakingEvent.ComboGs[comboListIndex].Y.ToString("F2", System.Globalization.CultureInfo.CurrentCulture) + " " + symbol;
            }
        }
        else
        {
            // An event with no combo G points shows an empty readout.
            vm.CurrentComboGText = string.Empty;
        }

        // FrictionCirclePoints is indexed by cornering-list offset
        int frictionCircleIndex = floorIndex - brakingEvent.CorneringTrackSectionStartIndex;
        bool frictionCirclePointValid = frictionCircleIndex >= 0 && frictionCircleIndex < brakingEvent.FrictionCirclePoints.Count;

        // An index of -1 means none of the event's friction circle points is highlighted.
        vm.FrictionCircleCursorIndex = frictionCirclePointValid ? frictionCircleIndex : -1;

        // Outside the event's points, a free cursor point is built from the lap-wide lateral and
        // longitudinal series. Inside, the point is cleared and the index above is used.
        if (!frictionCirclePointValid && floorIndex >= 0 && floorIndex < vm.LapLatAccSmoothed.Count
            && floorIndex < vm.LapLongAccSmoothed.Count)
        {
            vm.FrictionCircleCursorPoint = useGraphSmoothing
                ? new System.Windows.Point(LerpSmoothedValue(vm.LapLatAccSmoothed, bestSubSampleFraction), LerpSmoothedValue(vm.LapLongAccSmoothed, bestSubSampleFraction))
                : new System.Windows.Point(vm.LapLatAccSmoothed[floorIndex], vm.LapLongAccSmoothed[floorIndex]);
        }
        else
        {
            vm.FrictionCircleCursorPoint = null;
        }

        // Inside the corner the map follows the selected lap at the mapped index; outside it, the
        // reference lap at the raw cursor index.
        ILapModel displayLapModel = cursorIsWithinEvent ? referenceGraphLapModel : referenceLapModel;
        int displayCursorIndex = cursorIsWithinEvent ? floorIndex : absoluteCursorIndex;

        if (displayCursorIndex < 0 || displayCursorIndex >= displayLapModel.SampleModels.Count)
        {
            // An index outside the lap puts the map cursor at the default point (0, 0).
            vm.CursorPosition = new System.Windows.Point();
            return;
        }

        // The map uses longitude as X and latitude as Y.
        double cursorX = displayLapModel.SampleModels[displayCursorIndex].GetChannelValue(VBoxChannel.Longitude);
        double cursorY = displayLapModel.SampleModels[displayCursorIndex].GetChannelValue(VBoxChannel.Latitude);
        vm.CursorPosition = new System.Windows.Point(cursorX, cursorY);

        if (vm.SelectedLap is not null)
        {
            // The cursor takes the selected lap's display colour; with no selected lap the
            // previous colour stays.
            vm.CursorColor = vm.SelectedLap.DisplayColour;
        }
    }

    /// <summary>
    /// Linear interpolation of a per-sample series at a fractional index, so the friction circle and
    /// G readouts glide between samples instead of snapping.
    /// </summary>
    private static double LerpSmoothedValue(System.Collections.Generic.IReadOnlyList<double> values, double fractionalIndex)
    {
        if (values.Count == 0) return 0.0;
        // Indexes before the first or after the last sample clamp to the end values, so lower + 1
        // below is always in range.
        if (fractionalIndex <= 0.0) return values[0];
        if (fractionalIndex >= values.Count - 1) return values[values.Count - 1];

        int lower = (int)System.Math.Floor(fractionalIndex);
        double frac = fractionalIndex - lower;
        // Example: values [1, 3, 5] at 1.25 give lower 1 and frac 0.25, so 3 + (5 - 3) * 0.25 =
        // 3.5.
        return values[lower] + (values[lower + 1] - values[lower]) * frac;
    }

    /// <summary>Positions an overlay Line at the current corner cursor value within the chart.</summary>
    private static void UpdateChartCursorOverlay(FrameworkElement chart, System.Windows.Shapes.Line overlay, double dataX, System.Collections.Generic.IList<System.Windows.Point> points)
    {
        // A line needs at least two points to define an X range, and a NaN cursor has no position,
        // so the overlay is hidden in both cases.
        if (points is not { Count: >= 2 } || double.IsNaN(dataX))
        {
            overlay.Visibility = Visibility.Collapsed;
            return;
        }

        (double gridX, double gridY, double gridWidth, double gridHeight)? gridRect = getChartGridRect(chart);

        // The overlay is hidden when no grid element exists or the grid has not been laid out yet.
        if (gridRect is null)
        {
            overlay.Visibility = Visibility.Collapsed;
            return;
        }

        double originX = points[0].X;
        double range = points[points.Count - 1].X - originX;

        // A zero or NaN X range would divide by zero below, so the overlay is hidden instead.
        if (System.Math.Abs(range) < 1e-9 || double.IsNaN(range))
        {
            overlay.Visibility = Visibility.Collapsed;
            return;
        }

        // The first-to-last X range is spread linearly across the grid width. Points from 0 to 10
        // with grid X 40 and width 400 put dataX 2.5 at 40 + 0.25 * 400 = 140.
        double viewportX = gridRect.Value.gridX + (dataX - originX) / range * gridRect.Value.gridWidth;
        overlay.X1 = overlay.X2 = viewportX;
        overlay.Y1 = gridRect.Value.gridY;
        overlay.Y2 = gridRect.Value.gridY + gridRect.Value.gridHeight;
        overlay.Visibility = Visibility.Visible;
    }

    /// <summary>Returns the chart's internal grid-lines visual rect (X,Y,W,H) by walking the visual tree.</summary>
    private static (double gridX, double gridY, double gridWidth, double gridHeight)? getChartGridRect(FrameworkElement chart)
    {
        // Find the grid visual by type name, falling back to the named drawing surface.
        FrameworkElement gridVisual = findVisualByTypeName(chart, GridVisualTypeName)
                                   ?? findNamedFrameworkElement(chart, GridDrawingSurfaceName);

        // A zero width means the grid has not been measured yet, and callers then hide the overlay
        // or skip the seek.
        if (gridVisual is null || gridVisual.ActualWidth <= 0) return null;

        // The grid's top-left is expressed in the chart's own coordinates, the same space that
        // e.GetPosition(chart) uses in the mouse handlers.
        Point topLeft = gridVisual.TransformToAncestor(chart).Transform(new Point(0, 0));
        return (topLeft.X, topLeft.Y, gridVisual.ActualWidth, gridVisual.ActualHeight);
    }

    private static FrameworkElement findNamedFrameworkElement(DependencyObject root, string name)
    {
        // Depth-first, pre-order search: the first matching element found in child order is
        // returned, and null when nothing matches.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && fe.Name == name) return fe;
            FrameworkElement nested = findNamedFrameworkElement(child, name);
            if (nested is not null) return nested;
        }

        return null;
    }

    private static FrameworkElement findVisualByTypeName(DependencyObject root, string typeName)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            // Only the runtime type's short name is compared, without its namespace.
            if (child is FrameworkElement fe && fe.GetType().Name == typeName) return fe;
            FrameworkElement nested = findVisualByTypeName(child, typeName);
            if (nested is not null) return nested;
        }

        return null;
    }

    /// <summary>Begins a cursor drag on the braking chart and seeks to the pressed position.</summary>
    private void OnChartOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is FrameworkElement chart))
        {
            return;
        }

        // The drag flag is set before capture, so every move event delivered while captured keeps
        // seeking, even outside the chart.
        isDraggingBrakingCursor = true;
        chart.CaptureMouse();
        // Pressing also seeks, so a click without a drag moves the cursor to the pressed position.
        UpdateFromMousePosition(chart, e.GetPosition(chart).X, /*brakeChart*/ true);
        e.Handled = true;
    }

    /// <summary>Updates the mouse cursor shape over the braking chart and seeks while dragging.</summary>
    private void OnChartOverlayMouseMove(object sender, MouseEventArgs e)
    {
        if (!(sender is FrameworkElement chart))
        {
            return;
        }

        double mouseX = e.GetPosition(chart).X;
        // The cursor shape is updated on every move, so hovering near the line shows the resize
        // cursor before a drag starts.
        UpdateChartCursor(chart, mouseX, true);

        if (!isDraggingBrakingCursor)
        {
            return;
        }

        UpdateFromMousePosition(chart, mouseX, true);
        e.Handled = true;
    }

    private void OnChartOverlayMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!isDraggingBrakingCursor)
        {
            return;
        }

        // The flag is cleared first, so move events raised after this point no longer seek.
        isDraggingBrakingCursor = false;

        if (sender is FrameworkElement chart)
        {
            chart.ReleaseMouseCapture();
        }

        // Flush any pending sync so the final position lands immediately.
        StopThrottleAndFlushIfPending();
        e.Handled = true;
    }

    private void OnChartOverlayMouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement chart)
        {
            // ClearValue restores the inherited cursor instead of forcing a specific cursor shape.
            chart.ClearValue(FrameworkElement.CursorProperty);
        }
    }

    /// <summary>Begins a cursor drag on the turn-in chart and seeks to the pressed position.</summary>
    private void OnTurnInChartMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is FrameworkElement chart))
        {
            return;
        }

        isDraggingTurnInCursor = true;
        chart.CaptureMouse();
        // false selects the turn-in chart, whose X range comes from the event's ComboGs instead of
        // LongAccs.
        UpdateFromMousePosition(chart, e.GetPosition(chart).X, false);
        e.Handled = true;
    }

    /// <summary>Updates the mouse cursor shape over the turn-in chart and seeks while dragging.</summary>
    private void OnTurnInChartMouseMove(object sender, MouseEventArgs e)
    {
        if (!(sender is FrameworkElement chart))
        {
            return;
        }

        double mouseX = e.GetPosition(chart).X;
        UpdateChartCursor(chart, mouseX, false);

        if (!isDraggingTurnInCursor)
        {
            return;
        }

        UpdateFromMousePosition(chart, mouseX, false);
        e.Handled = true;
    }

    private void OnTurnInChartMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!isDraggingTurnInCursor)
        {
            return;
        }

        isDraggingTurnInCursor = false;

        if (sender is FrameworkElement chart)
        {
            chart.ReleaseMouseCapture();
        }

        StopThrottleAndFlushIfPending();
        e.Handled = true;
    }

    private void OnTurnInChartMouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement chart)
        {
            chart.ClearValue(FrameworkElement.CursorProperty);
        }
    }

    /// <summary>Maps a chart-relative mouse X onto the chart's data range, sets the graph cursor there
    /// and refreshes the highlights, broadcasting the change through the throttle.</summary>
    private void UpdateFromMousePosition(FrameworkElement chart, double mouseX, bool brakeChart)
    {
        if (!(DataContext is IInsightsViewModel vm) || vm.CurrentEvent == null)
        {
            return;
        }

        List<Point> points = brakeChart ? vm.CurrentEvent.LongAccs : vm.CurrentEvent.ComboGs;
        if (points.Count < 2)
        {
            return;
        }

        (double gridX, double gridY, double gridWidth, double gridHeight)? gridRect = getChartGridRect(chart);
        if (gridRect is null)
        {
            return;
        }

        // The mouse position becomes a 0 to 1 fraction of the grid width, clamped so positions
        // past either edge pin to the ends. With grid X 40 and width 400, mouseX 240 gives 0.5,
        // and points from 3.0 to 7.0 give dataX 5.0.
        double fraction = System.Math.Clamp((mouseX - gridRect.Value.gridX) / gridRect.Value.gridWidth, 0.0, 1.0);
        double firstX = points[0].X;
        double lastX = points[points.Count - 1].X;
        double dataX = firstX + fraction * (lastX - firstX);

        iGraphViewModel.SetCursorValue(dataX);
        // Only the dragged chart gets the exact X; the other chart snaps to its nearest sample.
        UpdateMapCursorHighlights(brakeChart ? dataX : (double?)null, brakeChart ? (double?)null : dataX);
        // Local overlays update at once, while the broadcast to other views goes through the
        // throttle.
        ScheduleThrottledCursorSync();
    }

    /// <summary>Shows a resize cursor while dragging or when the mouse is near the chart's cursor line.</summary>
    private void UpdateChartCursor(FrameworkElement chart, double mouseX, bool brakeChart)
    {
        if (!(DataContext is IInsightsViewModel vm) || vm.CurrentEvent == null)
        {
            chart.ClearValue(FrameworkElement.CursorProperty);
            return;
        }

        // During that chart's own drag the resize cursor is kept whatever the distance to the
        // line.
        if (brakeChart ? isDraggingBrakingCursor : isDraggingTurnInCursor)
        {
            chart.Cursor = Cursors.SizeWE;
            return;
        }

        List<Point> points = brakeChart ? vm.CurrentEvent.LongAccs : vm.CurrentEvent.ComboGs;
        // The hit test uses the last X drawn by UpdateMapCursorHighlights, so it matches the
        // visible line.
        double? cursorDataX = brakeChart ? vm.LongAccCursorDataX : vm.ComboGCursorDataX;

        (double gridX, double gridY, double gridWidth, double gridHeight)? gridRect =
            points.Count >= 2 && cursorDataX.HasValue ? getChartGridRect(chart) : null;

        if (gridRect is null)
        {
            chart.ClearValue(FrameworkElement.CursorProperty);
            return;
        }

        double originX = points[0].X;
        double range = points[points.Count - 1].X - originX;

        if (System.Math.Abs(range) < 1e-9)
        {
            chart.ClearValue(FrameworkElement.CursorProperty);
            return;
        }

        // Same data-to-pixel mapping as UpdateChartCursorOverlay, so the hit area lines up with
        // the drawn overlay.
        double cursorPixelX = gridRect.Value.gridX + (cursorDataX.Value - originX) / range * gridRect.Value.gridWidth;

        if (System.Math.Abs(mouseX - cursorPixelX) <= CursorDragAffinityPixels)
        {
            chart.Cursor = Cursors.SizeWE;
            return;
        }

        chart.ClearValue(FrameworkElement.CursorProperty);
    }

    private void OnNotesTextBoxLoaded(object sender, RoutedEventArgs e)
    {
        notesTextBox = sender as TextBox;
    }

    /// <summary>Commits the event notes when the notes box loses focus.</summary>
    private void OnNotesTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Losing focus is the point where edits typed in the notes box reach the session.
        CommitEventNotes();
    }

    /// <summary>Enter leaves the notes box.</summary>
    private void OnNotesTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Clearing focus raises LostKeyboardFocus, which commits the notes, and marking the key
        // handled keeps Enter out of the box.
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    /// <summary>Writes the braking events' notes into the current session.</summary>
    private void CommitEventNotes()
    {
        if (!(DataContext is IInsightsViewModel vm) || vm.CurrentSession == null)
        {
            return;
        }

        // With no braking events there are no notes to write, and the service is not called.
        if (vm.BrakingEvents.Count == 0)
        {
            return;
        }

        IServiceHelper.GetService<IInsightsService>().CommitEventNotesToSession(vm.CurrentSession, vm.BrakingEvents);
    }

    private void OnSuggestNoteButtonClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>Opens the braking force target dialog and saves the chosen targets.</summary>
    private void OnBrakingForceTargetClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;

        if (!(DataContext is IInsightsViewModel vm) || vm.CurrentEvent == null)
        {
            return;
        }

        IGeneralSettingsModel settings = IServiceHelper.GetService<IGeneralSettingsModel>();

        (double conversionFactor, string symbol) = settings.AccelerationUnits switch
        {
            AccelerationUnit.MetresPerSecondSquared => (AccelerationConstants.GToMetresPerSecondSquared, Properties.Resources.Acceleration_M),
            AccelerationUnit.FeetPerSecondSquared => (AccelerationConstants.GToFeetPerSecondSquared, Properties.Resources.Acceleration_F),
            _ => (1.0, Properties.Resources.Acceleration_G),
        };

        // The automatic target is the lap's peak longitudinal acceleration, in display units,
        // rounded to the configured decimal places. In g with 2 places, -1.234 becomes 1.23.
        double autoTarget = System.Math.Round(System.Math.Abs(vm.MaxInLapLongAcc) * conversionFactor, settings.DecimalPlaces);

        BrakingForceTargetDialog dialog = new BrakingForceTargetDialog(
            vm.CurrentEvent.BrakingForceTargetValue,
            vm.CurrentEvent.PeakGSessionValue,
            vm.CurrentEvent.PeakGCornerValue,
            autoTarget,
            symbol,
            settings.DecimalPlaces,
            settings.CoachBrakingConsistencyTarget,
            settings.CoachTurnInGripTarget)
        {
            Owner = this
        };

        // ShowDialog returns null or false when cancelled, and GetValueOrDefault turns null into
        // false, so nothing is saved.
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        // A target equal to the automatic value is stored as 0 so it keeps following the lap
        bool isAutoTarget = System.Math.Abs(dialog.TargetValue - autoTarget) < AutoTargetTolerance;
        // Manual targets are stored in g by dividing out the display factor. In g, a chosen 1.30
        // against an automatic 1.23 is stored as 1.30.
        settings.CoachBrakingForceTarget = isAutoTarget ? 0.0 : dialog.TargetValue / conversionFactor;
        settings.CoachBrakingConsistencyTarget = dialog.BrakingConsistencyTarget;
        settings.CoachTurnInGripTarget = dialog.TurnInGripTarget;
        // The settings model is updated before regeneration, so the new insights use the new
        // targets; SaveSettings writes them out.
        IServiceHelper.GetService<IFileService>().SaveSettings();

        RegenerateInsightsForSelectedLap();
    }

    /// <summary>Regenerates insights whenever the user picks another lap.</summary>
    private void OnLapComboBoxChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isInitialising)
        {
            return;
        }

        // Selection changes raised while the lap list is rebuilt or insights are regenerated come
        // from this window itself and are ignored.
        if (isChangingLap)
        {
            return;
        }

        if (DataContext is IInsightsViewModel vm && vm.SelectedLap != null)
        {
            RegenerateInsightsForSelectedLap();
        }
    }

    /// <summary>Queues regeneration of insights for the selected lap, keeping the current corner selected where possible.</summary>
    private void RegenerateInsightsForSelectedLap()
    {
        // Further requests are dropped until the queued work starts running.
        if (isTargetChangeQueued)
        {
            return;
        }

        if (!(DataContext is IInsightsViewModel vm))
        {
            return;
        }

        // The corner name is captured before generation replaces the event list, so the same
        // corner can be reselected afterwards.
        string previousCornerName = vm.CurrentEvent?.CornerName;
        (ISessionModel iSessionModel, ILapModel lapModel) = lookupLapModelAndSessionModel(vm.SelectedLap?.Key);

        if (lapModel == null || iSessionModel == null)
        {
            return;
        }

        // Notes for the outgoing lap are committed before its events are regenerated.
        if (vm.CurrentSession != null && vm.BrakingEvents.Count > 0)
        {
            IServiceHelper.GetService<IInsightsService>().CommitEventNotesToSession(vm.CurrentSession, vm.BrakingEvents);
        }

        isTargetChangeQueued = true;
        // The flag is cleared at the start of the queued work, so a request made during generation
        // can queue again.
        Dispatcher.InvokeAsync(() =>
        {
            isTargetChangeQueued = false;
            // isChangingLap covers the generation, so lap combo changes it causes do not start
            // another regeneration.
            isChangingLap = true;
            IServiceHelper.GetService<IInsightsService>().GenerateInsights(iSessionModel, lapModel, false, null, true);

            if (previousCornerName != null)
            {
                // The view model was captured when the work was queued. If the corner no longer
                // exists, the index chosen by generation stays.
                int index = vm.BrakingEvents.FindIndex(b => b.CornerName == previousCornerName);
                if (index >= 0)
                {
                    // shouldSyncCursor is not set, so reselecting the corner leaves the graph
                    // cursor where it was.
                    vm.CurrentEventIndex = index;
                }
            }

            isChangingLap = false;
        }, DispatcherPriority.Background);
    }

    /// <summary>Rebuilds the lap list for the current session mode and keeps the selected lap when it is still available.</summary>
    private void RebuildAvailableLaps()
    {
        if (!(DataContext is IInsightsViewModel vm))
        {
            return;
        }

        isChangingLap = true;

        // In All mode each session contributes its whole-session entry, and sessions without one
        // are skipped; otherwise the selected laps are listed.
        if (IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionMode.All)
        {
            ISessionsViewModel sessionsViewModel = IServiceHelper.GetService<ISessionsViewModel>();
            vm.AvailableLaps = sessionsViewModel.SessionViewModels
                .Select(s => s.WholeSessionViewModel)
                .Where(v => v != null)
                .Cast<ILapViewModel>()
                .ToList();
        }
        else
        {
            List<ILapViewModel> selectedLaps = IServiceHelper.GetService<ISessionService>().GetAllSelectedLapModelsAndLapViewModels().Item2;
            vm.AvailableLaps = selectedLaps;
        }

        // The old selection is matched by Key, and the instance from the new list is selected so
        // it is one of the combo's current items. An empty list leaves SelectedLap unchanged.
        if (vm.SelectedLap != null && vm.AvailableLaps.Any(l => l.Key == vm.SelectedLap.Key))
        {
            vm.SelectedLap = vm.AvailableLaps.First(l => l.Key == vm.SelectedLap.Key);
        }
        else if (vm.AvailableLaps.Count > 0)
        {
            vm.SelectedLap = vm.AvailableLaps[0];
        }

        // Reset only after SelectedLap is set, so the selection change above is ignored by
        // OnLapComboBoxChanged.
        isChangingLap = false;
    }

    /// <summary>Refreshes the lap list after a session is closed and regenerates insights if the selected lap changed.</summary>
    public void RefreshAfterSessionClosed()
    {
        if (!(DataContext is IInsightsViewModel vm))
        {
            return;
        }

        // The key is captured before the rebuild, which may replace the selection.
        string previousLapKey = vm.SelectedLap?.Key;
        RebuildAvailableLaps();
        ShowNoLapsPromptIfNeeded();

        // Nothing is regenerated when no lap remains or the same lap stays selected; string.Equals
        // also treats two nulls as equal.
        if (vm.SelectedLap == null || string.Equals(vm.SelectedLap.Key, previousLapKey))
        {
            return;
        }

        (ISessionModel sessionModel, ILapModel lapModel) = lookupLapModelAndSessionModel(vm.SelectedLap.Key);
        if (sessionModel == null || lapModel == null)
        {
            return;
        }

        isChangingLap = true;
        // Unlike RegenerateInsightsForSelectedLap, this generation runs at once rather than on the
        // dispatcher.
        IServiceHelper.GetService<IInsightsService>().GenerateInsights(sessionModel, lapModel, false, null, true);
        isChangingLap = false;
    }

    /// <summary>Finds the session and lap model for a lap key in the current session mode.</summary>
    private (ISessionModel, ILapModel) lookupLapModelAndSessionModel(string lapKey)
    {
        if (lapKey == null)
        {
            // A null key resolves to no session and no lap.
            return (null, null);
        }

        if (IServiceHelper.GetService<IGeneralSettingsModel>().SessionMode == SessionMode.All)
        {
            // In All mode a lap key identifies a whole-session model, so the session is found by
            // that key.
            ISessionModel sessionModel = IServiceHelper.GetService<ISessionsModel>().SessionModels
                .FirstOrDefault(s => s.WholeSessionModel?.Key == lapKey);
            return (sessionModel, sessionModel?.WholeSessionModel);
        }

        ILapModel lapModel = iSessionService.GetAllSelectedLapModelsAndLapViewModels().Item1
            .FirstOrDefault(l => l.Key == lapKey);
        // The session is looked up only when the lap was found; otherwise both results are null.
        return (lapModel != null ? iSessionService.GetSessionModelForLapKey(lapModel.Key) : null, lapModel);
    }

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        Close();
    }

    /// <summary>Toggles the expander button referenced by a section header's Tag.</summary>
    private void OnSectionHeaderMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The header's Tag must hold a ToggleButton; otherwise the click is left unhandled.
        if (!(sender is FrameworkElement header) || !(header.Tag is System.Windows.Controls.Primitives.ToggleButton toggle))
        {
            return;
        }

        // A null IsChecked counts as unchecked, so the first click checks it.
        toggle.IsChecked = !toggle.IsChecked.GetValueOrDefault();
        e.Handled = true;
    }

    private void OnComboGMapButtonClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is IInsightsViewModel vm)
        {
            // This button and the friction circle button switch the same flag, choosing between
            // the combo G map and the friction circle.
            vm.ShowFrictionCircle = false;
        }

        e.Handled = true;
    }

    private void OnResetCornerMapClick(object sender, RoutedEventArgs e)
    {
        CornerMap.ResetView();
        e.Handled = true;
    }

    private void OnFrictionCircleButtonClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is IInsightsViewModel vm)
        {
            vm.ShowFrictionCircle = true;
        }

        e.Handled = true;
    }

    /// <summary>Schedules a throttled cursor sync so a fast mouse-drag on the chart doesn't trigger a full repaint on every pixel.</summary>
    private void ScheduleThrottledCursorSync()
    {
        // Throttling sends on the leading edge. The first move broadcasts at once and starts the
        // timer; moves while it runs only mark a pending sync. Each tick sends if pending and
        // stops when idle. With moves at 0, 10, 20 and 50 ms and a 40 ms interval, sends happen at
        // 0, 40 and 80 ms, and the timer stops at 120 ms.
        hasPendingCursorSync = true;

        // Lazily create the timer the first time a drag fires
        if (cursorSyncTimer is null)
        {
            // Background priority lets input and rendering go first, so ticks do not hold up the
            // drag.
            cursorSyncTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = CursorSyncThrottle };
            cursorSyncTimer.Tick += OnCursorSyncTimerTick;
        }

        if (cursorSyncTimer.IsEnabled)
        {
            return;
        }

        cursorSyncTimer.Start();
        ApplyThrottledCursorSync();
    }

    /// <summary>Stops the throttle and force-applies any pending sync — used at mouse-up so the final position lands without waiting another tick</summary>
    private void StopThrottleAndFlushIfPending()
    {
        // The timer is stopped before flushing, so a later tick cannot send a second time for the
        // same move.
        cursorSyncTimer?.Stop();

        if (hasPendingCursorSync)
        {
            ApplyThrottledCursorSync();
        }
    }

    /// <summary>Broadcasts the cursor change made in this window.</summary>
    private void ApplyThrottledCursorSync()
    {
        hasPendingCursorSync = false;
        // The flag makes Receive ignore the echo of this message, and the finally block clears it
        // on a later dispatcher pass even if Send throws.
        isSyncingCursor = true;

        try
        {
            IServiceHelper.Send(SyncTokenMessage.Create("CoachMode"));
        }
        finally
        {
            Dispatcher.InvokeAsync(() => isSyncingCursor = false);
        }
    }

    /// <summary>Applies any pending sync on each tick and stops the timer once idle.</summary>
    private void OnCursorSyncTimerTick(object sender, System.EventArgs e)
    {
        if (hasPendingCursorSync)
        {
            ApplyThrottledCursorSync();
            return;
        }

        // One idle interval with no pending move stops the timer, and the next drag move restarts
        // it.
        cursorSyncTimer?.Stop();
    }

    /// <summary>Re-activates the window when it is deactivated while the mouse is over it.</summary>
    private void OnWindowDeactivated_ReactivateIfMouseOver(object sender, EventArgs e)
    {
        if (suppressMouseOverReactivation)
        {
            return;
        }

        // Activation is queued rather than done inside the Deactivated handler, so it runs after
        // the activation change has completed.
        if (IsMouseOver)
        {
            Dispatcher.InvokeAsync(new Func<bool>(Activate));
        }
    }

    /// <summary>Commits notes and opens the track report for the current session and selected lap.</summary>
    private void OnTrackReportButtonClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Notes are committed to the session before the session is handed to the report.
        CommitEventNotes();

        IInsightsViewModel vm = DataContext as IInsightsViewModel;
        // With no current session the first loaded session is used, and with none at all no report
        // opens.
        ISessionModel sessionModel = vm?.CurrentSession
                                     ?? IServiceHelper.GetService<ISessionsModel>().SessionModels.FirstOrDefault();

        if (sessionModel == null)
        {
            return;
        }

        // Don't pull focus back while the report window opens
        suppressMouseOverReactivation = true;
        // The flag is cleared only at ApplicationIdle, after the report window has opened and the
        // dispatcher has gone idle.
        Dispatcher.BeginInvoke(new Func<bool>(() => suppressMouseOverReactivation = false), DispatcherPriority.ApplicationIdle);
        IServiceHelper.GetService<ITrackReportService>().ShowTrackReport(sessionModel, vm?.SelectedLap);
    }
}
