using System;
using System.Windows.Controls;

namespace EvleVo
{
    /// <summary>
    /// The page's calendar; raises DaySelected when its selected date changes.
    /// </summary>
    public class CalendarControl : UserControl
    {
        public Calendar CalendarContr { get; } = new Calendar();

        public event EventHandler DaySelected;

        public CalendarControl()
        {
            Content = CalendarContr;
            CalendarContr.SelectedDatesChanged += (sender, e) => DaySelected?.Invoke(this, e);
        }
    }
}
