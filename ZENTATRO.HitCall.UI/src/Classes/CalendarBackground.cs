using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZENTATRO.HitCall.UI.Classes
{
    /// <summary>
    /// Background brush of the month calendar: each added date gets a coloured cell by its
    /// DayStatus, where the calendar shows that day. The Special variants get an orange frame.
    /// </summary>
    public class CalendarBackground
    {
        /// <summary>
        /// The month view stacks a header row, the day names and six week rows.
        /// </summary>
        private const int ROWS = 8;
        private const int FIRST_WEEK_ROW = 2;
        private const int SHOWN_DAYS = 42;

        private Calendar _calendar;
        private Dictionary<DateTime, DayStatus> _dates = new Dictionary<DateTime, DayStatus>();

        public CalendarBackground(Calendar calendar)
        {
            _calendar = calendar;
        }

        public void ClearDates()
        {
            _dates.Clear();
        }

        public void AddDate(DateTime date, DayStatus status)
        {
            _dates[date.Date] = status;
        }

        /// <summary>
        /// Cells follow the month of the calendar's selected date, or of its display date. Like the
        /// calendar, the grid starts with a whole week of the previous month when the month begins
        /// on the first day of the week.
        /// </summary>
        public Brush GetBackground()
        {
            DateTime shown = _calendar.SelectedDate ?? _calendar.DisplayDate;
            DateTime first = new DateTime(shown.Year, shown.Month, 1);
            int leadingDays = (7 + (first.DayOfWeek - _calendar.FirstDayOfWeek)) % 7;
            if (leadingDays == 0)
            {
                leadingDays = 7;
            }
            DateTime gridStart = first.AddDays(-leadingDays);

            var drawing = new DrawingGroup();
            // A transparent frame keeps the drawing's extent the whole calendar.
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 7, ROWS))));

            foreach (var date in _dates)
            {
                int index = (int)(date.Key - gridStart).TotalDays;
                if (index < 0 || index >= SHOWN_DAYS)
                {
                    continue;
                }

                var cell = new Rect(index % 7, FIRST_WEEK_ROW + index / 7, 1, 1);
                drawing.Children.Add(new GeometryDrawing(GetFill(date.Value), GetFrame(date.Value), new RectangleGeometry(cell)));
            }

            var brush = new DrawingBrush(drawing) { Stretch = Stretch.Fill };
            brush.Freeze();

            return brush;
        }

        private Brush GetFill(DayStatus status)
        {
            switch (status)
            {
                case DayStatus.Full:
                case DayStatus.FullSpecial:
                    return new SolidColorBrush(Color.FromRgb(0xF4, 0xA6, 0xA0));
                case DayStatus.Partial:
                case DayStatus.PartialSpecial:
                    return new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x8A));
                default:
                    return new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD));
            }
        }

        private Pen GetFrame(DayStatus status)
        {
            if (status == DayStatus.FullSpecial || status == DayStatus.PartialSpecial || status == DayStatus.OutOfRangeSpecial)
            {
                return new Pen(Brushes.DarkOrange, 0.1);
            }

            return null;
        }
    }
}
