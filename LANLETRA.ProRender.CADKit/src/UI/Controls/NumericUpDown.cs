/*
 * Provides a numeric field with step buttons by keeping a double dependency property and a text
 * box in step. Changes to Value or DecimalPlaces reformat the text through UpdateText. User input
 * goes the other way: Step and CommitText pass through SetUserValue, which rounds and clamps
 * before writing Value. Because Value binds two-way by default, a write from user input flows back
 * to a bound source, and the change callback then redraws the text.
 */
namespace LANLETRA.ProRender.CADKit.UI.Controls
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    /// <summary>
    /// Numeric entry with a text field and up/down buttons. What the user enters or steps to is
    /// clamped to Minimum..Maximum and rounded to DecimalPlaces (a bound value is shown as it is,
    /// never corrected back into its source); typed text is committed on ENTER or when the field
    /// loses focus. CommandBatcher wraps each press (button or field) into one merged undo step.
    /// </summary>
    public class NumericUpDown : UserControl
    {
        /// <summary>
        /// Two-way by default, so values the user enters reach the source without Mode=TwoWay being
        /// set; OnValueChanged redraws the text after every change, whether it came from the user
        /// or from the source.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged));

        /// <summary>
        /// The defaults span the whole double range, so without bounds only rounding applies; when
        /// Minimum exceeds Maximum, SetUserValue always yields Minimum.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown),
                new PropertyMetadata(double.MinValue));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown),
                new PropertyMetadata(double.MaxValue));

        public static readonly DependencyProperty IncrementProperty =
            DependencyProperty.Register(nameof(Increment), typeof(double), typeof(NumericUpDown),
                new PropertyMetadata(1.0));

        /// <summary>
        /// Used for rounding in SetUserValue, limited to 0..15, and for the F format in
        /// FormatValue, where a negative count is treated as 0.
        /// </summary>
        public static readonly DependencyProperty DecimalPlacesProperty =
            DependencyProperty.Register(nameof(DecimalPlaces), typeof(int), typeof(NumericUpDown),
                new PropertyMetadata(2, OnDecimalPlacesChanged));

        private readonly TextBox _textBox;

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double Increment
        {
            get { return (double)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        public int DecimalPlaces
        {
            get { return (int)GetValue(DecimalPlacesProperty); }
            set { SetValue(DecimalPlacesProperty, value); }
        }

        public NumericUpDown()
        {
            _textBox = new TextBox
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                // The field's own undo would fight the bound value, as in TextBoxEx.
                IsUndoEnabled = false
            };
            _textBox.KeyDown += OnTextBoxKeyDown;
            _textBox.LostKeyboardFocus += (s, e) => CommitText();

            // Focusable is off so a press does not take keyboard focus from the text box;
            // RepeatButton raises Click repeatedly while held, and each Click steps once.
            var up = new RepeatButton { Content = "\u25B4", Padding = new Thickness(3, 0, 3, 0), Focusable = false };
            var down = new RepeatButton { Content = "\u25BE", Padding = new Thickness(3, 0, 3, 0), Focusable = false };
            up.Click += (s, e) => Step(1);
            down.Click += (s, e) => Step(-1);

            var buttons = new UniformGrid { Rows = 2, Columns = 1 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_textBox, 0);
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(_textBox);
            grid.Children.Add(buttons);

            Content = grid;

            // The change callback does not run for the default value, so the initial 0 is
            // formatted here, for example as 0.00 with two decimal places.
            UpdateText();
        }

        private void Step(int direction)
        {
            // Example: Value 9.5, Increment 1 and Maximum 10; the up button gives 10.5, which
            // rounds to 10.5 and is then clamped to 10.
            SetUserValue(Value + direction * Increment);
        }

        private void SetUserValue(double value)
        {
            // Rounding comes before clamping, so a bound is kept as it is even if it has more
            // places. Math.Round accepts only 0..15 digits, which is why the count is limited.
            // With two places, 1.236 becomes 1.24.
            value = Math.Round(value, Math.Min(15, Math.Max(0, DecimalPlaces)));
            Value = Math.Max(Minimum, Math.Min(Maximum, value));
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Each key handled here is marked Handled so it goes no further; Escape drops the
            // typed text by redrawing the current value.
            switch (e.Key)
            {
                case Key.Return:
                    CommitText();
                    e.Handled = true;
                    break;
                case Key.Up:
                    Step(1);
                    e.Handled = true;
                    break;
                case Key.Down:
                    Step(-1);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    UpdateText();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Text that does not parse restores the current value's text; text the user left as it
        /// was changes nothing.
        /// </summary>
        private void CommitText()
        {
            // A bound 1.236 shown as 1.24 is not rewritten to 1.24 just because focus passed
            // through the field unchanged.
            if (_textBox.Text == FormatValue())
            {
                return;
            }

            // Float allows surrounding white space, a sign, a decimal point and an exponent in the
            // current culture, but no group separators; NaN is rejected, and an infinity is
            // clamped to a bound.
            if (double.TryParse(_textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) && !double.IsNaN(value))
            {
                SetUserValue(value);
            }

            // Also redisplays a value that was clamped or that stayed the same.
            UpdateText();
        }

        private void UpdateText()
        {
            _textBox.Text = FormatValue();
        }

        private string FormatValue()
        {
            // Example: Value 3.14159 with DecimalPlaces 2 gives 3.14, using the culture's decimal
            // separator.
            return Value.ToString("F" + Math.Max(0, DecimalPlaces), CultureInfo.CurrentCulture);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NumericUpDown)d).UpdateText();
        }

        private static void OnDecimalPlacesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NumericUpDown)d).UpdateText();
        }
    }
}
