// Stand-in for the Xceed.Wpf.Toolkit package (not served): a TimePicker that edits the time of day
// of its Value in a text box, shown in its Format.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public enum DateTimeFormat { FullDateTime, LongDate, LongTime, MonthDay, RFC1123, ShortDate, ShortTime, SortableDateTime, UniversalSortableDateTime, YearMonth }

    public class TimePicker : ContentControl
    {
        private readonly TextBox textBox = new TextBox();
        private DateTime? value;

        public event RoutedPropertyChangedEventHandler<object> ValueChanged;

        public TimePicker()
        {
            Content = textBox;
            textBox.LostFocus += (s, e) => Text = textBox.Text;
            textBox.KeyDown += (s, e) => { if (e.Key == Key.Enter) Text = textBox.Text; };
        }

        public DateTimeFormat Format { get; set; } = DateTimeFormat.FullDateTime;

        /// <summary>
        /// A plain property here, whereas in the toolkit Value and Format are dependency
        /// properties, so neither can be a binding target in XAML.
        /// </summary>
        public DateTime? Value
        {
            get => value;
            set
            {
                var old = this.value;
                this.value = value;
                textBox.Text = value.HasValue ? value.Value.ToString(FormatString(), CultureInfo.CurrentCulture) : "";
                if (old != value)
                {
                    ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(old, value));
                }
            }
        }

        /// <summary>
        /// The shown text; a time typed here keeps the date of the current Value.
        /// </summary>
        public string Text
        {
            get => textBox.Text;
            set
            {
                textBox.Text = value;
                if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.NoCurrentDateDefault, out var time))
                {
                    Value = (this.value ?? DateTime.Today).Date + time.TimeOfDay;
                }
            }
        }

        private string FormatString()
        {
            switch (Format)
            {
                case DateTimeFormat.LongTime: return "T";
                case DateTimeFormat.ShortTime: return "t";
                case DateTimeFormat.LongDate: return "D";
                case DateTimeFormat.ShortDate: return "d";
                // Formats other than the four above all fall back to "G" here, and there is no
                // Custom format, unlike the toolkit.
                default: return "G";
            }
        }
    }
}
