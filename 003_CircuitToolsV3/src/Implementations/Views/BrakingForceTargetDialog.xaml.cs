/*
 * A modal dialog that collects three targets: a braking-force value, and braking-consistency and
 * turn-in-grip percentages. The constructor fills the text boxes and the peak readouts, and Loaded
 * focuses the target box. Quick-fill buttons write preset text into the boxes. OK parses each box
 * on its own. When a box does not parse, its property keeps the value passed to the constructor.
 * Setting DialogResult closes the window, after which the caller reads the three properties.
 */
using System;
using System.Globalization;
using System.Windows;

namespace CircuitToolsV3.Implementations.Views
{
    public partial class BrakingForceTargetDialog : Window
    {
        private const double DefaultPercentTarget = 90.0;
        private readonly double _peakLapValue;

        public double TargetValue { get; private set; }
        public double BrakingConsistencyTarget { get; private set; }
        public double TurnInGripTarget { get; private set; }

        public BrakingForceTargetDialog(double currentTarget, double peakSessionValue, double peakCornerValue, double peakLapValue, string unitLabel, int decimalPlaces, double currentConsistencyTarget, double currentTurnInGripTarget)
        {
            InitializeComponent();

            _peakLapValue = peakLapValue;
            TargetValue = currentTarget;
            BrakingConsistencyTarget = currentConsistencyTarget;
            TurnInGripTarget = currentTurnInGripTarget;

            // With decimalPlaces 2, a value of 12.345 is shown as "12.35".
            string format = $"F{decimalPlaces}";
            TargetTextBox.Text = currentTarget.ToString(format);
            UnitLabel.Text = unitLabel;
            SessionPeakText.Text = $"{peakSessionValue.ToString(format)}{unitLabel}";
            LapPeakText.Text = $"{peakLapValue.ToString(format)}{unitLabel}";
            CornerPeakText.Text = $"{peakCornerValue.ToString(format)}{unitLabel}";

            // Show consistency target as whole percentage
            ConsistencyTextBox.Text = ((int)currentConsistencyTarget).ToString(CultureInfo.CurrentCulture);
            TurnInGripTextBox.Text = ((int)currentTurnInGripTarget).ToString(CultureInfo.CurrentCulture);

            Loaded += OnLoaded;
        }

        /// <summary>
        /// Focus is set once the window has loaded, so typing replaces the selected value straight
        /// away.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            TargetTextBox.Focus();
            TargetTextBox.SelectAll();
        }

        private void UsePercentage_Click(object sender, RoutedEventArgs e)
        {
            // This writes the unrounded lap peak in the current culture, without the decimalPlaces
            // format used in the constructor.
            TargetTextBox.Text = _peakLapValue.ToString(CultureInfo.CurrentCulture);
            TargetTextBox.Focus();
            TargetTextBox.SelectAll();
        }

        private void UseConsistencyPercentage_Click(object sender, RoutedEventArgs e)
        {
            ConsistencyTextBox.Text = DefaultPercentTarget.ToString(CultureInfo.CurrentCulture);
            ConsistencyTextBox.Focus();
            ConsistencyTextBox.SelectAll();
        }

        private void UseTurnInGripPercentage_Click(object sender, RoutedEventArgs e)
        {
            TurnInGripTextBox.Text = DefaultPercentTarget.ToString(CultureInfo.CurrentCulture);
            TurnInGripTextBox.Focus();
            TurnInGripTextBox.SelectAll();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The target is not clamped. Any number that parses is accepted as typed.
            if (double.TryParse(TargetTextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
            {
                TargetValue = value;
            }

            if (double.TryParse(ConsistencyTextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double consistencyValue))
            {
                // Percentages are kept between 0 and 100, so 120 becomes 100 and -5 becomes 0.
                BrakingConsistencyTarget = Math.Clamp(consistencyValue, 0.0, 100.0);
            }

            if (double.TryParse(TurnInGripTextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double turnInGripValue))
            {
                TurnInGripTarget = Math.Clamp(turnInGripValue, 0.0, 100.0);
            }

            // This is reached even when parsing fails, so OK always closes the dialog with a true
            // result.
            DialogResult = true;
        }
    }
}
