/*
 * Shows a performance insight from dependency properties that a host sets or binds, and provides
 * an inline editor for a numeric target. IsEditing is the state shared by the button, key and
 * focus handlers. With ShowManualAutoButtons set, the button only raises TargetChangeRequested.
 * Otherwise one click writes TargetValue into the text box at the configured decimal places, and
 * the next click pushes the text back through the binding. Enter, Escape and focus loss also
 * commit or end an edit, and each of these paths raises the bubbling TargetChanged event. Changing
 * ChartYMin or ChartYMax recomputes ChartYTickInterval as a rounded step.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;

namespace CircuitToolsV3.Implementations.Controls;

public partial class InsightsPanel : UserControl
{
    /// <summary>
    /// Properties registered without metadata take their type's default until set: null for string,
    /// IEnumerable and object, 0 for numbers, false for bool and (0,0) for Point.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty ProgressValueProperty = DependencyProperty.Register(nameof(ProgressValue), typeof(int), typeof(InsightsPanel));
    public static readonly DependencyProperty TargetTextProperty = DependencyProperty.Register(nameof(TargetText), typeof(string), typeof(InsightsPanel));

    /// <summary>
    /// TargetValue is the number the inline editor edits; BindsTwoWayByDefault lets a host binding
    /// on it write back without Mode=TwoWay, so a value pushed from the text box reaches the host's
    /// source too.
    /// </summary>
    public static readonly DependencyProperty TargetValueProperty = DependencyProperty.Register(nameof(TargetValue), typeof(double), typeof(InsightsPanel),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty IsEditingProperty = DependencyProperty.Register(nameof(IsEditing), typeof(bool), typeof(InsightsPanel));
    public static readonly DependencyProperty FeedbackTextProperty = DependencyProperty.Register(nameof(FeedbackText), typeof(string), typeof(InsightsPanel));
    /// <summary>
    /// The default is the shared Brushes.Red instance, which is frozen, so all panels start with
    /// the same brush until FeedbackBrush is set.
    /// </summary>
    public static readonly DependencyProperty FeedbackBrushProperty = DependencyProperty.Register(nameof(FeedbackBrush), typeof(Brush), typeof(InsightsPanel), new PropertyMetadata(System.Windows.Media.Brushes.Red));
    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(nameof(Description), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty ChartDataProperty = DependencyProperty.Register(nameof(ChartData), typeof(IEnumerable), typeof(InsightsPanel));
    public static readonly DependencyProperty ChartXAxisTitleProperty = DependencyProperty.Register(nameof(ChartXAxisTitle), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty ChartYAxisTitleProperty = DependencyProperty.Register(nameof(ChartYAxisTitle), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty ChartCursorDataProperty = DependencyProperty.Register(nameof(ChartCursorData), typeof(IEnumerable), typeof(InsightsPanel));
    public static readonly DependencyProperty ChartTargetDataProperty = DependencyProperty.Register(nameof(ChartTargetData), typeof(IEnumerable), typeof(InsightsPanel));
    /// <summary>
    /// ChartYMin and ChartYMax both run FitChartYAxis_Changed; WPF calls it only when the value
    /// actually changes, so while both stay at 0.0 the interval stays at its 0.2 default.
    /// </summary>
    public static readonly DependencyProperty ChartYMinProperty = DependencyProperty.Register(nameof(ChartYMin), typeof(double), typeof(InsightsPanel), new PropertyMetadata(0.0, FitChartYAxis_Changed));
    public static readonly DependencyProperty ChartYMaxProperty = DependencyProperty.Register(nameof(ChartYMax), typeof(double), typeof(InsightsPanel), new PropertyMetadata(0.0, FitChartYAxis_Changed));
    /// <summary>
    /// 0.2 equals what FitChartYAxis returns for a zero or negative range, so the initial state and
    /// a collapsed range use the same step.
    /// </summary>
    public static readonly DependencyProperty ChartYTickIntervalProperty = DependencyProperty.Register(nameof(ChartYTickInterval), typeof(double), typeof(InsightsPanel), new PropertyMetadata(0.2));
    public static readonly DependencyProperty ChartRefDataProperty = DependencyProperty.Register(nameof(ChartRefData), typeof(IEnumerable), typeof(InsightsPanel));
    public static readonly DependencyProperty TrackPointsProperty = DependencyProperty.Register(nameof(TrackPoints), typeof(IEnumerable), typeof(InsightsPanel));
    public static readonly DependencyProperty TrackCursorPositionProperty = DependencyProperty.Register(nameof(TrackCursorPosition), typeof(Point), typeof(InsightsPanel));
    public static readonly DependencyProperty TrackUseComboGProperty = DependencyProperty.Register(nameof(TrackUseComboG), typeof(bool), typeof(InsightsPanel));
    public static readonly DependencyProperty TrackTargetValueProperty = DependencyProperty.Register(nameof(TrackTargetValue), typeof(double), typeof(InsightsPanel));
    public static readonly DependencyProperty CornerEntryPositionProperty = DependencyProperty.Register(nameof(CornerEntryPosition), typeof(Point), typeof(InsightsPanel));
    public static readonly DependencyProperty CornerExitPositionProperty = DependencyProperty.Register(nameof(CornerExitPosition), typeof(Point), typeof(InsightsPanel));
    public static readonly DependencyProperty TrackOutlineProperty = DependencyProperty.Register(nameof(TrackOutline), typeof(IEnumerable), typeof(InsightsPanel));
    /// <summary>
    /// These have explicit defaults (false, yellow, white, white); without them a Color property
    /// would default to transparent black.
    /// </summary>
    public static readonly DependencyProperty ShowCornerMarkersProperty = DependencyProperty.Register(nameof(ShowCornerMarkers), typeof(bool), typeof(InsightsPanel), new PropertyMetadata(false));
    public static readonly DependencyProperty TrackCursorColorProperty = DependencyProperty.Register(nameof(TrackCursorColor), typeof(System.Windows.Media.Color), typeof(InsightsPanel), new PropertyMetadata(System.Windows.Media.Colors.Yellow));
    public static readonly DependencyProperty ChartLineColorProperty = DependencyProperty.Register(nameof(ChartLineColor), typeof(System.Windows.Media.Color), typeof(InsightsPanel), new PropertyMetadata(System.Windows.Media.Colors.White));
    public static readonly DependencyProperty ChartRefLineColorProperty = DependencyProperty.Register(nameof(ChartRefLineColor), typeof(System.Windows.Media.Color), typeof(InsightsPanel), new PropertyMetadata(System.Windows.Media.Colors.White));
    public static readonly DependencyProperty Description2Property = DependencyProperty.Register(nameof(Description2), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty ShowManualAutoButtonsProperty = DependencyProperty.Register(nameof(ShowManualAutoButtons), typeof(bool), typeof(InsightsPanel));
    public static readonly DependencyProperty PeakGSessionLineProperty = DependencyProperty.Register(nameof(PeakGSessionLine), typeof(IEnumerable), typeof(InsightsPanel));
    public static readonly DependencyProperty PeakGLapLineProperty = DependencyProperty.Register(nameof(PeakGLapLine), typeof(IEnumerable), typeof(InsightsPanel));
    public static readonly DependencyProperty PeakGCornerLineProperty = DependencyProperty.Register(nameof(PeakGCornerLine), typeof(IEnumerable), typeof(InsightsPanel));
    public static readonly DependencyProperty PeakGSessionTextProperty = DependencyProperty.Register(nameof(PeakGSessionText), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty PeakGCornerTextProperty = DependencyProperty.Register(nameof(PeakGCornerText), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty PeakGLapTextProperty = DependencyProperty.Register(nameof(PeakGLapText), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty TargetLegendTextProperty = DependencyProperty.Register(nameof(TargetLegendText), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty PeakCornerAllLapsTextProperty = DependencyProperty.Register(nameof(PeakCornerAllLapsText), typeof(string), typeof(InsightsPanel));

    public static readonly DependencyProperty LeftHeaderContentProperty = DependencyProperty.Register(nameof(LeftHeaderContent), typeof(object), typeof(InsightsPanel));

    public static readonly DependencyProperty HeaderContentProperty = DependencyProperty.Register(nameof(HeaderContent), typeof(object), typeof(InsightsPanel));

    public object LeftHeaderContent { get => GetValue(LeftHeaderContentProperty); set => SetValue(LeftHeaderContentProperty, value); }
    public static readonly DependencyProperty ChartHeaderContentProperty = DependencyProperty.Register(nameof(ChartHeaderContent), typeof(object), typeof(InsightsPanel));
    public static readonly DependencyProperty TextFooterContentProperty = DependencyProperty.Register(nameof(TextFooterContent), typeof(object), typeof(InsightsPanel));
    public object HeaderContent { get => GetValue(HeaderContentProperty); set => SetValue(HeaderContentProperty, value); }
    public object ChartHeaderContent { get => GetValue(ChartHeaderContentProperty); set => SetValue(ChartHeaderContentProperty, value); }
    public static readonly DependencyProperty ChartVerticalAlignmentProperty = DependencyProperty.Register(nameof(ChartVerticalAlignment), typeof(VerticalAlignment), typeof(InsightsPanel), new PropertyMetadata(VerticalAlignment.Bottom));
    public object TextFooterContent { get => GetValue(TextFooterContentProperty); set => SetValue(TextFooterContentProperty, value); }
    public VerticalAlignment ChartVerticalAlignment { get => (VerticalAlignment)GetValue(ChartVerticalAlignmentProperty); set => SetValue(ChartVerticalAlignmentProperty, value); }
    /// <summary>
    /// FlipColours also binds two-way by default, so a change made through the panel reaches a host
    /// binding without Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty FlipColoursProperty = DependencyProperty.Register(nameof(FlipColours), typeof(bool), typeof(InsightsPanel), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty MapMinTextProperty = DependencyProperty.Register(nameof(MapMinText), typeof(string), typeof(InsightsPanel));
    public static readonly DependencyProperty MapMaxTextProperty = DependencyProperty.Register(nameof(MapMaxText), typeof(string), typeof(InsightsPanel));
    /// <summary>
    /// All three routed events bubble, so an ancestor holding several panels can handle them with
    /// attached syntax; they carry plain RoutedEventArgs, whose Source is the raising panel, and
    /// handlers read values such as TargetValue from it.
    /// </summary>
    public static readonly RoutedEvent SelectedEvent = EventManager.RegisterRoutedEvent(nameof(Selected), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(InsightsPanel));
    /// <summary>
    /// Raised only by the button while ShowManualAutoButtons is true; in that mode the panel does
    /// no editing itself.
    /// </summary>
    public static readonly RoutedEvent TargetChangeRequestedEvent = EventManager.RegisterRoutedEvent(nameof(TargetChangeRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(InsightsPanel));
    /// <summary>
    /// Raised by Enter, Escape, focus loss while editing, and the button closing an edit; on every
    /// path except Escape, UpdateSource is called on the binding first.
    /// </summary>
    public static readonly RoutedEvent TargetChangedEvent = EventManager.RegisterRoutedEvent(nameof(TargetChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(InsightsPanel));

    public InsightsPanel()
    {
        // Loads the XAML, which creates the TargetValueTextBox field and wires the KeyDown,
        // LostFocus and Click handlers that the methods below depend on.
        InitializeComponent();
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public int ProgressValue { get => (int)GetValue(ProgressValueProperty); set => SetValue(ProgressValueProperty, value); }
    public string TargetText { get => (string)GetValue(TargetTextProperty); set => SetValue(TargetTextProperty, value); }
    public double TargetValue { get => (double)GetValue(TargetValueProperty); set => SetValue(TargetValueProperty, value); }
    public bool IsEditing { get => (bool)GetValue(IsEditingProperty); set => SetValue(IsEditingProperty, value); }
    public string FeedbackText { get => (string)GetValue(FeedbackTextProperty); set => SetValue(FeedbackTextProperty, value); }
    public Brush FeedbackBrush { get => (Brush)GetValue(FeedbackBrushProperty); set => SetValue(FeedbackBrushProperty, value); }
    public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
    public string ChartXAxisTitle { get => (string)GetValue(ChartXAxisTitleProperty); set => SetValue(ChartXAxisTitleProperty, value); }
    public string ChartYAxisTitle { get => (string)GetValue(ChartYAxisTitleProperty); set => SetValue(ChartYAxisTitleProperty, value); }
    public IEnumerable ChartData { get => (IEnumerable)GetValue(ChartDataProperty); set => SetValue(ChartDataProperty, value); }
    public IEnumerable ChartCursorData { get => (IEnumerable)GetValue(ChartCursorDataProperty); set => SetValue(ChartCursorDataProperty, value); }
    public IEnumerable ChartTargetData { get => (IEnumerable)GetValue(ChartTargetDataProperty); set => SetValue(ChartTargetDataProperty, value); }
    public double ChartYMin { get => (double)GetValue(ChartYMinProperty); set => SetValue(ChartYMinProperty, value); }
    public double ChartYMax { get => (double)GetValue(ChartYMaxProperty); set => SetValue(ChartYMaxProperty, value); }
    public double ChartYTickInterval { get => (double)GetValue(ChartYTickIntervalProperty); set => SetValue(ChartYTickIntervalProperty, value); }
    public IEnumerable ChartRefData { get => (IEnumerable)GetValue(ChartRefDataProperty); set => SetValue(ChartRefDataProperty, value); }
    public IEnumerable TrackPoints { get => (IEnumerable)GetValue(TrackPointsProperty); set => SetValue(TrackPointsProperty, value); }
    public Point TrackCursorPosition { get => (Point)GetValue(TrackCursorPositionProperty); set => SetValue(TrackCursorPositionProperty, value); }
    public bool TrackUseComboG { get => (bool)GetValue(TrackUseComboGProperty); set => SetValue(TrackUseComboGProperty, value); }
    public double TrackTargetValue { get => (double)GetValue(TrackTargetValueProperty); set => SetValue(TrackTargetValueProperty, value); }
    public Point CornerEntryPosition { get => (Point)GetValue(CornerEntryPositionProperty); set => SetValue(CornerEntryPositionProperty, value); }
    public Point CornerExitPosition { get => (Point)GetValue(CornerExitPositionProperty); set => SetValue(CornerExitPositionProperty, value); }
    public IEnumerable TrackOutline { get => (IEnumerable)GetValue(TrackOutlineProperty); set => SetValue(TrackOutlineProperty, value); }
    public bool ShowCornerMarkers { get => (bool)GetValue(ShowCornerMarkersProperty); set => SetValue(ShowCornerMarkersProperty, value); }
    public System.Windows.Media.Color TrackCursorColor { get => (System.Windows.Media.Color)GetValue(TrackCursorColorProperty); set => SetValue(TrackCursorColorProperty, value); }
    public System.Windows.Media.Color ChartLineColor { get => (System.Windows.Media.Color)GetValue(ChartLineColorProperty); set => SetValue(ChartLineColorProperty, value); }
    public System.Windows.Media.Color ChartRefLineColor { get => (System.Windows.Media.Color)GetValue(ChartRefLineColorProperty); set => SetValue(ChartRefLineColorProperty, value); }
    public string Description2 { get => (string)GetValue(Description2Property); set => SetValue(Description2Property, value); }
    public bool ShowManualAutoButtons { get => (bool)GetValue(ShowManualAutoButtonsProperty); set => SetValue(ShowManualAutoButtonsProperty, value); }
    public IEnumerable PeakGSessionLine { get => (IEnumerable)GetValue(PeakGSessionLineProperty); set => SetValue(PeakGSessionLineProperty, value); }
    public IEnumerable PeakGLapLine { get => (IEnumerable)GetValue(PeakGLapLineProperty); set => SetValue(PeakGLapLineProperty, value); }
    public IEnumerable PeakGCornerLine { get => (IEnumerable)GetValue(PeakGCornerLineProperty); set => SetValue(PeakGCornerLineProperty, value); }
    public string PeakGSessionText { get => (string)GetValue(PeakGSessionTextProperty); set => SetValue(PeakGSessionTextProperty, value); }
    public string PeakGCornerText { get => (string)GetValue(PeakGCornerTextProperty); set => SetValue(PeakGCornerTextProperty, value); }
    public string PeakGLapText { get => (string)GetValue(PeakGLapTextProperty); set => SetValue(PeakGLapTextProperty, value); }
    public string TargetLegendText { get => (string)GetValue(TargetLegendTextProperty); set => SetValue(TargetLegendTextProperty, value); }
    public string PeakCornerAllLapsText { get => (string)GetValue(PeakCornerAllLapsTextProperty); set => SetValue(PeakCornerAllLapsTextProperty, value); }
    public bool FlipColours { get => (bool)GetValue(FlipColoursProperty); set => SetValue(FlipColoursProperty, value); }

    public string MapMinText { get => (string)GetValue(MapMinTextProperty); set => SetValue(MapMinTextProperty, value); }
    public string MapMaxText { get => (string)GetValue(MapMaxTextProperty); set => SetValue(MapMaxTextProperty, value); }

    /// <summary>
    /// Handlers go into the panel's routed handler store, so they are called during the same
    /// bubbling route that ancestors listen on.
    /// </summary>
    public event RoutedEventHandler Selected
    {
        add => AddHandler(SelectedEvent, value);
        remove => RemoveHandler(SelectedEvent, value);
    }

    public event RoutedEventHandler TargetChangeRequested
    {
        add => AddHandler(TargetChangeRequestedEvent, value);
        remove => RemoveHandler(TargetChangeRequestedEvent, value);
    }

    public event RoutedEventHandler TargetChanged
    {
        add => AddHandler(TargetChangedEvent, value);
        remove => RemoveHandler(TargetChangedEvent, value);
    }

    /// <summary>
    /// Sets ChartYTickInterval from the current span, overwriting any interval the host assigned;
    /// when both bounds change in turn, the first call sees the old other bound and the second call
    /// sets the final interval.
    /// </summary>
    private static void FitChartYAxis_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is InsightsPanel panel)
        {
            // Example: ChartYMin 0 and ChartYMax 1.8 give a range of 1.8, which FitChartYAxis
            // turns into 0.2.
            var range = panel.ChartYMax - panel.ChartYMin;
            panel.ChartYTickInterval = FitChartYAxis(range);
        }
    }

    /// <summary>
    /// Picks a step of 1, 2 or 5 times a power of ten near a sixth of the range, giving roughly
    /// four to eleven intervals across the axis.
    /// </summary>
    private static double FitChartYAxis(double range)
    {
        // A zero range would make Log10 return negative infinity and a negative range would give
        // NaN, so a fixed 0.2 is returned instead.
        if (range <= 0)
        {
            return 0.2;
        }

        var rawInterval = range / 6.0;

        // magnitude is the largest power of ten not above rawInterval; for rawInterval 0.3, Log10
        // is about -0.52, its floor is -1, and magnitude is 0.1, leaving a residual of about 3.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawInterval)));
        var residual = rawInterval / magnitude;     // 1..10
        // The cut points are 1.5, 3.5 and 7.5, so a residual of 3 becomes 2, while exactly 7.5
        // falls to the last arm and becomes 10.
        double niceResidual() => residual switch
        {
            < 1.5 => 1,
            < 3.5 => 2,
            < 7.5 => 5,
            _ => 10
        };

        // Continuing the examples: 2 × 0.1 gives 0.2 for range 1.8, and range 45 gives rawInterval
        // 7.5, magnitude 1, and interval 10.
        var niceInterval = niceResidual() * magnitude;
        return niceInterval;
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
    }

    /// <summary>
    /// The button has two roles: a request to the host in manual/auto mode, or a toggle that opens
    /// the editor on one click and commits it on the next.
    /// </summary>
    private void TargetButton_Click(object sender, RoutedEventArgs e)
    {
        if (ShowManualAutoButtons)
        {
            RaiseEvent(new RoutedEventArgs(TargetChangeRequestedEvent));
        }
        else
        {
            if (IsEditing)
            {
                // Clearing IsEditing before pushing means a later LostFocus, which checks it,
                // returns without pushing or raising again. If the text box has already lost
                // focus, LostFocus has pushed and raised, so only edit mode ends here.
                IsEditing = false;
                if (!TargetValueTextBox.IsFocused)
                {
                    return;
                }

                // UpdateSource converts the text to double and writes it to TargetValue through
                // the ElementName binding; if the text does not convert, TargetValue keeps its old
                // value but TargetChanged is still raised.
                var binding = TargetValueTextBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                binding?.UpdateSource();
                RaiseEvent(new RoutedEventArgs(TargetChangedEvent));
            }
            else
            {
                // The decimal-place setting is fetched through IServiceHelper.GetService every
                // time editing starts; the panel does not keep it.
                var iServiceHelper = IServiceHelper.GetService<IGeneralSettingsModel>();
                var numDecimalPlaces = iServiceHelper.DecimalPlaces;
                // Setting Text directly makes the editor open at the configured precision; for
                // example, DecimalPlaces 2 turns 1.23456 into "1.23", using the current culture's
                // decimal separator.
                TargetValueTextBox.Text = TargetValue.ToString($"F{numDecimalPlaces}");
                IsEditing = true;
                // Focus and SelectAll come after IsEditing is set, so any focus loss from here on
                // counts as part of the edit, and typing replaces the whole formatted value.
                TargetValueTextBox.Focus();
                TargetValueTextBox.SelectAll();
            }
        }
    }


    /// <summary>
    /// Focus leaving the text box commits only while IsEditing is true; it pushes the text and
    /// raises TargetChanged but leaves IsEditing set, so the button or Escape must end edit mode.
    /// </summary>
    private void TargetTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!IsEditing)
        {
            return;
        }
        var binding = TargetValueTextBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
        binding?.UpdateSource();
        RaiseEvent(new RoutedEventArgs(TargetChangedEvent));
    }

    /// <summary>
    /// Only Enter and Escape are acted on; e.Handled is never set, so every key, including these
    /// two, keeps routing normally.
    /// </summary>
    private void TargetTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Escape)
        {

            // Enter commits the same way as the button but leaves IsEditing true, so edit mode
            // stays on and a later focus loss commits and raises TargetChanged again.
            if (e.Key == Key.Enter)
            {
                var binding = TargetValueTextBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                binding?.UpdateSource();
                RaiseEvent(new RoutedEventArgs(TargetChangedEvent));
            }
            else if (e.Key == Key.Escape)
            {
                // Escape ends edit mode without calling UpdateSource yet still raises
                // TargetChanged, so a handler cannot tell a cancel from a commit by the event
                // alone.
                IsEditing = false;
                RaiseEvent(new RoutedEventArgs(TargetChangedEvent));
            }
        }
    }
}
