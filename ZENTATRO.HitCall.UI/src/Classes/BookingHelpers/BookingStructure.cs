/*
 * Builds the cells of the booking grid as positioned ListBoxItems for three layouts: a seven-day
 * week, a Monday-to-Friday week, and a single day. Half-hour index h maps to grid row h + 1, and
 * hour H maps to row 2H + 1 with a span of two rows. So the half-hour cells and the hour blocks
 * laid over them line up for the hours that BookingTimeLimits allows. Each week builder first adds
 * the day columns, then the hour titles. Next, UpdateWeekDates finds the day headers by their
 * "day" tags and writes dates into them. Last comes an optional highlight for the selected date.
 * All cells come from BookingHelper, which gets the same dialog service.
 */
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace ZENTATRO.HitCall.UI.Classes.BookingHelpers
{
    public class BookingStructure: IStructure
    {
        private IDialogService _service;
        /// <summary>
        /// Creates every cell, day name, highlight and day-of-week lookup used by this class.
        /// </summary>
        private BookingHelper _bookingHelper;
        public BookingStructure(IDialogService service)
        {
            _service = service;
            _bookingHelper = new BookingHelper(service);
        }

        /// <summary>
        /// The seven-day layout. The headers need their tags before UpdateWeekDates runs, so
        /// GetWeek has to come first.
        /// </summary>
        public List<ListBoxItem> BuildWeek(BookingTimeLimits timeLimits, DateTime? selectedDate)
        {
            List<ListBoxItem> items = new List<ListBoxItem>();

            GetWeek(items, timeLimits);
            GetHourTitles(items, timeLimits);
            
            UpdateWeekDates(items, selectedDate);

            // The highlight goes at the start of the list, ahead of every cell. With no selected
            // date, the grid has no highlight and no dates in its headers.
            if (selectedDate != null )
            {
                items.Insert(0, _bookingHelper.CreateHighlightDay((DateTime)selectedDate, ListViewType.Week));
            }
            
            return items;
        }

        /// <summary>
        /// Same order as BuildWeek, but with five day columns. UpdateWeekDates also looks for tags
        /// day6 and day0, finds neither, and skips them.
        /// </summary>
        public List<ListBoxItem> BuildWeekdays(BookingTimeLimits timeLimits, DateTime? selectedDate)
        {
            List<ListBoxItem> items = new List<ListBoxItem>();
            
            GetWeekDays(items, timeLimits);
            GetHourTitles(items, timeLimits);
            
            UpdateWeekDates(items, selectedDate);

            // Only a Monday-to-Friday date gets a highlight, because a weekend date has no column
            // here. The check also rules out null, which keeps the cast on the next line from
            // failing.
            if (IsWeekDaySelected(selectedDate))
            {
                items.Insert(0, _bookingHelper.CreateHighlightDay((DateTime)selectedDate, ListViewType.Weekdays));
            }

            return items;
        }

        /// <summary>
        /// Uses no day columns. Half-hour cells and hour blocks span the whole width from column 0,
        /// because limit is 0.
        /// </summary>
        public List<ListBoxItem> BuildDay(BookingTimeLimits timeLimits)
        {
            var items = new List<ListBoxItem>();
            var limit = 0;

            // Half-hour cells go in before the hour blocks and titles, so those are added after
            // the cells that share their rows.
            GetHalfHours(items, timeLimits, limit);
            GetFullHours(items, timeLimits, limit);

            return items;
        }

        private bool IsWeekDaySelected(DateTime? selectedDate)
        {
            return selectedDate.HasValue 
                    && selectedDate.Value.DayOfWeek != DayOfWeek.Saturday
                    && selectedDate.Value.DayOfWeek != DayOfWeek.Sunday;
        }
        
        /// <summary>
        /// With a span of 67, the day columns start at 1, 68, 135, 202 and 269. The next start,
        /// 336, is not below the last index, so exactly five days are built, indexed 1 to 5.
        /// </summary>
        private List<ListBoxItem> GetWeekDays(List<ListBoxItem> items, BookingTimeLimits timeLimits)
        {
            var daySpan = 67;
            var dayIndex = 1;
            
            for (int i = BookingConstants.RESERVE_FIRST_COLUMN; i < BookingConstants.RESERVE_LIST_COLUMN_LAST_INDEX; i += daySpan)
            {
                // A background cell for the whole column, starting at row 1 and spanning 98 rows.
                // It is added before that day's half-hour cells.
                items.Add(_bookingHelper.CreateDayItem("", 1, i, 98, daySpan, null, Brushes.DarkGray));
                GetHalfHours(items, i, daySpan, dayIndex, timeLimits);
                GetDayHours(items, i, daySpan, dayIndex, timeLimits);

                string shortDayName = _bookingHelper.GetDayNameByIndex(dayIndex);

                ListBoxItem dayHeader = _bookingHelper.CreateDayItem(shortDayName, 0, i, 1, daySpan, Brushes.White, Brushes.DarkGray,
                    1, HorizontalAlignment.Center, VerticalAlignment.Center);
                // UpdateWeekDates finds this header by its tag.
                dayHeader.Tag = "day" + dayIndex;

                items.Add(dayHeader);

                dayIndex++;
            }

            return items;
        }

        /// <summary>
        /// Get full hours based on limit
        /// </summary>
        /// <param name="items"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        private List<ListBoxItem> GetFullHours(List<ListBoxItem> items, BookingTimeLimits timeLimits, int limit = 0)
        {
            // The width of the row, counted from column 0 and reduced by limit.
            var columnSpan = BookingConstants.RESERVE_LIST_COLUMNS - limit;

            // When the range ends at half past, the end hour still needs its own row. For example,
            // EndHour 17 that is not full gives 18, so hours 8 to 17 are drawn when StartHour is
            // 8.
            var endHour = timeLimits.EndHourIsFull ? timeLimits.EndHour : timeLimits.EndHour + 1;

            for (var hour = timeLimits.StartHour; hour < endHour; hour++)
            {
                // Hour H starts at the row of its first half hour, 2H + 1, and spans two rows.
                var rowIndex = (hour * 2) + BookingConstants.RESERVE_FIRST_ROW;
                var hourValue = hour;
                ListBoxItem title = _bookingHelper.CreateDayItem(string.Format("{0:D2}:00", hourValue), rowIndex, 0, 2, 1,
                    Brushes.White, Brushes.DarkGray, 1, HorizontalAlignment.Center, VerticalAlignment.Center);
                title.Tag = "time:" + hourValue;
                // Titles and hour blocks don't take mouse input, so they don't pick up clicks
                // meant for the cells in their rows.
                title.IsHitTestVisible = false;

                items.Add(title);

                ListBoxItem item = _bookingHelper.CreateDayItem("", rowIndex, 0, 2, columnSpan, null, Brushes.DarkGray);
                item.Tag = "time:" + hourValue;
                item.IsHitTestVisible = false;

                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Get half hours based on limit
        /// </summary>
        /// <param name="items"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        private List<ListBoxItem> GetHalfHours(List<ListBoxItem> items, BookingTimeLimits timeLimits, int limit = 0)
        {
            var startHourSpan = (timeLimits.StartHour * 2);
            // Counts half-hour slots. StartHour 8 gives 16. EndHour 17 gives 34 when full, or 36
            // when not full, which includes the 17:30 slot.
            var endHourSpan = timeLimits.EndHourIsFull ? (timeLimits.EndHour * 2) : (timeLimits.EndHour * 2) + 2;
            var columnSpan = BookingConstants.RESERVE_LIST_COLUMNS - limit;

            for (var hour = startHourSpan; hour < endHourSpan; hour++)
            {
                var rowIndex = hour + BookingConstants.RESERVE_FIRST_ROW;
                Brush background = null;

                // A range that begins at half past greys out the first slot (for example, 08:00 to
                // 08:30). A range that ends at half past greys out the last one (17:30 to 18:00).
                // Both match the minutes in BookingTimeLimits.
                if (hour == startHourSpan && !timeLimits.StartHourIsFull)
                {
                    background = Brushes.DarkGray;
                }
                else if (hour == endHourSpan - 1 && !timeLimits.EndHourIsFull)
                {
                    background = Brushes.DarkGray;
                }

                ListBoxItem halfHour = _bookingHelper.CreateDayItem("", rowIndex, 0, 1, columnSpan, background, Brushes.LightGray);
                // This tag holds the half-hour index, not the clock hour: 08:30 is tagged
                // "time:17".
                halfHour.Tag = "time:" + hour;

                items.Add(halfHour);
            }

            return items;
        }
        
        /// <summary>
        /// Get half hours based on column and column span
        /// </summary>
        /// <param name="items"></param>
        /// <param name="column"></param>
        /// <param name="columnSpan"></param>
        /// <param name="dayIndex"></param>
        /// <param name="timeLimits"></param>
        /// <returns></returns>
        private List<ListBoxItem> GetHalfHours(List<ListBoxItem> items, int column, int columnSpan, int dayIndex, BookingTimeLimits timeLimits)
        {
            var startHourSpan = (timeLimits.StartHour * 2);
            var endHourSpan = timeLimits.EndHourIsFull ? (timeLimits.EndHour * 2) : (timeLimits.EndHour * 2) + 2;

            for (var hour = startHourSpan; hour < endHourSpan; hour++)
            {
                var rowIndex = hour + BookingConstants.RESERVE_FIRST_ROW;
                Brush background = null;
                
                if (hour == startHourSpan && !timeLimits.StartHourIsFull)
                {
                    background = Brushes.DarkGray;
                }
                else if (hour == endHourSpan - 1 && !timeLimits.EndHourIsFull)
                {
                    background = Brushes.DarkGray;
                }

                ListBoxItem halfHour = _bookingHelper.CreateDayItem("", rowIndex, column, 1, columnSpan, background, Brushes.LightGray);
                // The day index is added so that cells in different columns with the same slot can
                // be told apart.
                halfHour.Tag = string.Format("time:{0} day:{1}", hour, dayIndex);
                
                items.Add(halfHour);
            }

            return items;
        }

        /// <summary>
        /// With a span of 48, the columns start at 1, 49, … 289, so seven days are built. Indices
        /// run 1 to 6, and the seventh column is reset to 0 below, so the tags are day1…day6 and
        /// then day0.
        /// </summary>
        private List<ListBoxItem> GetWeek(List<ListBoxItem> items, BookingTimeLimits timeLimits)
        {
            var daySpan = 48;
            var dayIndex = 1;
            
            for (int i = BookingConstants.RESERVE_FIRST_COLUMN; i < BookingConstants.RESERVE_LIST_COLUMN_LAST_INDEX; i += daySpan)
            {
                items.Add(_bookingHelper.CreateDayItem("", 1, i, 98, daySpan, null, Brushes.DarkGray));

                // The last column gets index 0, the same number that DayOfWeek gives Sunday.
                // UpdateWeekDates relies on this mapping.
                if (dayIndex == 7)
                {
                    dayIndex = 0;
                }

                GetHalfHours(items, i, daySpan, dayIndex, timeLimits);
                GetDayHours(items, i, daySpan, dayIndex, timeLimits);

                var shortDayName = _bookingHelper.GetDayNameByIndex(dayIndex);
                
                ListBoxItem dayHeader = _bookingHelper.CreateDayItem(shortDayName, 0, i, 1, daySpan, Brushes.White, Brushes.DarkGray,
                    1, HorizontalAlignment.Center, VerticalAlignment.Center);

                dayHeader.Tag = "day" + dayIndex;
                
                items.Add(dayHeader);

                dayIndex++;
            }

            return items;
        }

        /// <summary>
        /// Adds only the hour titles in column 0. In the week layouts, the hour blocks are added
        /// per day by GetDayHours.
        /// </summary>
        private List<ListBoxItem> GetHourTitles(List<ListBoxItem> items, BookingTimeLimits timeLimits)
        {
            var endHour = timeLimits.EndHourIsFull ? timeLimits.EndHour : timeLimits.EndHour + 1;
            
            for (int hour = timeLimits.StartHour; hour < endHour; hour++)
            {
                var rowIndex = (hour * 2) + BookingConstants.RESERVE_FIRST_ROW;
                var hourValue = hour;

                ListBoxItem title = _bookingHelper.CreateDayItem(string.Format("{0:D2}:00", hourValue), rowIndex, 0, 2, 1,
                    Brushes.White, Brushes.DarkGray, 1, HorizontalAlignment.Center, VerticalAlignment.Center);
                title.Tag = "time:" + hourValue;
                title.IsHitTestVisible = false;

                items.Add(title);
            }

            return items;
        }

        /// <summary>
        /// Writes the date of each column into its header. A null date or a null list leaves the
        /// headers unchanged.
        /// </summary>
        public void UpdateWeekDates(List<ListBoxItem> items, DateTime? selectedDate)
        {
            if (selectedDate != null && items != null)
            {
                var currentDay = _bookingHelper.GetDayOfWeek((DateTime)selectedDate);
                // Turns 0 into 7, so the date falls in the last column and the week runs from
                // column 1 to column 7.
                currentDay = currentDay == 0 ? 7 : currentDay;
                
                var pattern = Utils.GetDayMonthShortPattern();

                for (var columnIndex = 1; columnIndex <= 7; columnIndex++)
                {
                    // Column 7 holds the header tagged day0, as set up in GetWeek.
                    var dayIndex = (columnIndex == 7) ? 0 : columnIndex;
                    
                    var item = items.FirstOrDefault(x => x.Tag != null && x.Tag.Equals("day" + dayIndex));
                    if (item != null)
                    {
                        // The offset from the selected day. A selected Wednesday (3) gives column
                        // 1 a shift of −2 days and column 7 a shift of +4. A Sunday (0, so 7)
                        // gives column 1 a shift of −6.
                        var calculateDay = ((DateTime)selectedDate).AddDays(columnIndex - currentDay);
                        // Keeps only the text before the first space, so calling this again
                        // replaces the old date instead of adding a second one.
                        var dayName = item.Content.ToString().Split(' ')[0];
                        item.Content = dayName + " " + calculateDay.Date.ToString(pattern);
                    }
                }
            }
        }

        /// <summary>
        /// Get hour blocks of a day column
        /// </summary>
        /// <param name="items"></param>
        /// <param name="column"></param>
        /// <param name="columnSpan"></param>
        /// <param name="dayIndex"></param>
        /// <param name="timeLimits"></param>
        /// <returns></returns>
        private List<ListBoxItem> GetDayHours(List<ListBoxItem> items, int column, int columnSpan, int dayIndex, BookingTimeLimits timeLimits)
        {
            var row = 1;
            var endHour = timeLimits.EndHourIsFull ? timeLimits.EndHour : timeLimits.EndHour + 1;

            for (var hour = timeLimits.StartHour; hour < endHour; hour++)
            {
                // Uses the same row mapping as GetFullHours, 2H + 1, but is limited to one day
                // column.
                var rowIndex = (hour * 2) + row;
                var hourValue = hour;

                ListBoxItem item = _bookingHelper.CreateDayItem("", rowIndex, column, 2, columnSpan, null, Brushes.DarkGray);

                item.Tag = string.Format("time:{0} day:{1}", hourValue, dayIndex);
                // Not hit-testable, so clicks reach the cells of the day instead of this hour
                // block.
                item.IsHitTestVisible = false;

                items.Add(item);
            }

            return items;
        }
    }
}
