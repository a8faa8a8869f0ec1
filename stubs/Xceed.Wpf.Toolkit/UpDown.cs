// Stand-in for the Extended WPF Toolkit (Xceed.Wpf.Toolkit), which NuGet does not serve here:
// only the up-down controls GeneratePluTemplate.xaml uses (IntegerUpDown, DoubleUpDown,
// LongUpDown), each a text box for a number with the properties that XAML sets: Value, bound two
// ways, and Minimum, below which Value is not taken. The Up and Down keys step the value by one.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Unlike the toolkit's up-down controls, which show spinner buttons and also have Maximum and
    /// Increment, this stub is a plain text box with only Value and Minimum. Each key press steps
    /// by exactly one.
    /// </summary>
    public abstract class UpDownBase<T> : TextBox where T : struct, IComparable<T>
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(T?), typeof(UpDownBase<T>),
            new PropertyMetadata(null, (d, e) => d.CoerceValue(ValueProperty)));

        public T? Value
        {
            get { return (T?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public T? Minimum
        {
            get { return (T?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        protected abstract bool TryParse(string text, out T value);

        protected abstract T Step(T value, int by);

        private static object CoerceValue(DependencyObject d, object value)
        {
            T? minimum = ((UpDownBase<T>)d).Minimum;
            T? number = (T?)value;
            return number.HasValue && minimum.HasValue && number.Value.CompareTo(minimum.Value) < 0 ? minimum : number;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDownBase<T> box = (UpDownBase<T>)d;
            string text = e.NewValue == null ? "" : string.Format(CultureInfo.CurrentCulture, "{0}", e.NewValue);
            if (box.Text != text)
                box.Text = text;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            T number;
            if (TryParse(Text, out number))
                Value = number;
            else if (Text.Length == 0)
                Value = null;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = Step(Value ?? default(T), e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }

    public class IntegerUpDown : UpDownBase<int>
    {
        protected override bool TryParse(string text, out int value) { return int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value); }
        protected override int Step(int value, int by) { return value + by; }
    }

    public class LongUpDown : UpDownBase<long>
    {
        protected override bool TryParse(string text, out long value) { return long.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value); }
        protected override long Step(long value, int by) { return value + by; }
    }

    public class DoubleUpDown : UpDownBase<double>
    {
        protected override bool TryParse(string text, out double value) { return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value); }
        protected override double Step(double value, int by) { return value + by; }
    }
}
