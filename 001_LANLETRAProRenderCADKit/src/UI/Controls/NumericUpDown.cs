namespace LANLETRA.ProRender.CADKit.UI.Controls
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    /// <summary>
    /// Numeric entry with a text field and up/down buttons. Value is clamped to Minimum..Maximum
    /// and rounded to DecimalPlaces; typed text is committed on ENTER or when the field loses
    /// focus. CommandBatcher wraps each press (button or field) into one merged undo step.
    /// </summary>
    public class NumericUpDown : UserControl
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged, OnCoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown),
                new PropertyMetadata(double.MinValue, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown),
                new PropertyMetadata(double.MaxValue, OnRangeChanged));

        public static readonly DependencyProperty IncrementProperty =
            DependencyProperty.Register(nameof(Increment), typeof(double), typeof(NumericUpDown),
                new PropertyMetadata(1.0));

        public static readonly DependencyProperty DecimalPlacesProperty =
            DependencyProperty.Register(nameof(DecimalPlaces), typeof(int), typeof(NumericUpDown),
                new PropertyMetadata(2, OnRangeChanged));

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

            UpdateText();
        }

        private void Step(int direction)
        {
            Value = Value + direction * Increment;
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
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
        /// Text that does not parse restores the current value's text.
        /// </summary>
        private void CommitText()
        {
            if (double.TryParse(_textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
            {
                Value = value;
            }

            // Also redisplays a value that the coercion changed or that stayed the same.
            UpdateText();
        }

        private void UpdateText()
        {
            _textBox.Text = Value.ToString("F" + Math.Max(0, DecimalPlaces), CultureInfo.CurrentCulture);
        }

        private static object OnCoerceValue(DependencyObject d, object baseValue)
        {
            var control = (NumericUpDown)d;
            var value = (double)baseValue;

            if (double.IsNaN(value))
            {
                return control.Minimum > double.MinValue ? control.Minimum : 0.0;
            }

            value = Math.Round(value, Math.Min(15, Math.Max(0, control.DecimalPlaces)));
            value = Math.Max(control.Minimum, Math.Min(control.Maximum, value));

            return value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NumericUpDown)d).UpdateText();
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (NumericUpDown)d;
            control.CoerceValue(ValueProperty);
            control.UpdateText();
        }
    }
}
