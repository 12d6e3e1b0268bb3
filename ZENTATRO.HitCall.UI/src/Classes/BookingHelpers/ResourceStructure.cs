using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Media;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;
using Log = ZENTATRO.HitCall.Data.Log;

namespace ZENTATRO.HitCall.UI.Classes.BookingHelpers
{
    /// <summary>
    /// Implementation for Resource booking list structure builder
    /// </summary>
    public class ResourceStructure : IStructure
    {
        /// <summary>
        /// DialogService instance
        /// </summary>
        private IDialogService _service;

        /// <summary>
        /// Booking helper instance
        /// </summary>
        private BookingHelper _bookingHelper = null;

        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="service">Dialog service instance</param>
        public ResourceStructure(IDialogService service)
        {
            _service = service;
            _bookingHelper = new BookingHelper(service);
        }

        /// <summary>
        /// Builds day structure
        /// </summary>
        /// <param name="timeLimits">Booking time limits object</param>
        /// <returns>Built day structure as list of items</returns>
        public List<ListBoxItem> BuildDay(BookingTimeLimits timeLimits)
        {
            List<ListBoxItem> items = new List<ListBoxItem>();
            // A non-full end hour still needs a header for its last, half-filled hour.
            int end = timeLimits.EndHourIsFull ? timeLimits.EndHour : timeLimits.EndHour+1;
            int dayHours = timeLimits.GetHoursCount();
            // Doubled so each header covers one hour, two half-hour columns.
            int columnWidth = GetColumnLength(dayHours)*2;
            int hour = timeLimits.StartHour;
            int offset = 0;

            while (hour < end)
            {
                // Columns start at 1; column 0 holds the resource names.
                int column = offset * columnWidth +1;
                var item = _bookingHelper.CreateDayItem(hour.ToString("00"), 0, column, 1, columnWidth, null, Brushes.Gray, 1);

                item.Height = 24;
                items.Add(item);
                hour++;
                offset++;
            }

            return items;
        }

        /// <summary>
        /// Builds week structure
        /// </summary>
        /// <param name="timeLimits">Booking time limits object</param>
        /// <param name="selectedDate">Selected date</param>
        /// <returns>Built week structure as list of items</returns>
        public List<ListBoxItem> BuildWeek(BookingTimeLimits timeLimits, DateTime? selectedDate)
        {
            return CreateDaysAndHours(timeLimits, selectedDate, 7);
        }

        /// <summary>
        /// Builds weekdays structure
        /// </summary>
        /// <param name="timeLimits">Booking time limits object</param>
        /// <param name="selectedDate">Selected date</param>
        /// <returns>Built weekdays structure as list of items</returns>
        public List<ListBoxItem> BuildWeekdays(BookingTimeLimits timeLimits, DateTime? selectedDate)
        {
            return CreateDaysAndHours(timeLimits, selectedDate, 5);
        }

        /// <summary>
        /// Gets the booking duration as half hours
        /// </summary>
        /// <param name="starttime">Start time</param>
        /// <param name="endtime">End time</param>
        /// <param name="timeLimits">Booking time limits</param>
        /// <param name="singleDay">Booking day restriction for multi day selection</param>
        /// <returns>Duration as half hours</returns>
        private int GetResourceBookingDuration(DateTime starttime,  DateTime endtime, BookingTimeLimits timeLimits,  DateTime? singleDay = null)
        {
            // round times up to nearest next half hour
            DateTime start = _bookingHelper.RoundTimes(starttime, true);
            DateTime end = _bookingHelper.RoundTimes(endtime, false);

            start = CheckResourceUnderTime(timeLimits, start);
            end = CheckResourceOverTime(timeLimits, end);

            int value = 0;
            // Compared after clamping to the time limits, so the dates come from the rounded,
            // clamped times.
            bool isMultiDay = DateTime.Compare(start.Date,end.Date) != 0;

            // full day booking
            if(!isMultiDay || singleDay != null)
            {
                if (isMultiDay)
                {
                    // found start matching single day
                    if(DateTime.Compare(start.Date,singleDay.Value.Date) == 0)
                    {
                        // The start day runs from the clamped start to the day's end hour; 09:30
                        // to 16:00 gives 13 half hours. An end hour of 24 is midnight.
                        end = singleDay.Value.Date.AddHours(timeLimits.GetEndHour());
                        value = (int)(end - start).TotalMinutes/30;
                    }

                    // found end matching single day (end time is half hour accurate)
                    else if(DateTime.Compare(end.Date, singleDay.Value.Date) == 0)
                    {
                        // The end day runs from the start hour to the clamped end; 08:00 to 10:30
                        // gives 5 half hours.
                        start = new DateTime(singleDay.Value.Year, singleDay.Value.Month, singleDay.Value.Day,
                            timeLimits.StartHour, 0, 0);
                        value = (int) (end - start).TotalMinutes/30;
                    }

                    // single day is in between start/end -> fill whole day
                    else
                    {
                        // A day fully inside the range fills every half hour of the day.
                        value = timeLimits.GetHoursCount()*2;
                    }
                }
                else
                {
                    value = (int)((end - start).TotalMinutes/30);
                }
            }

            // booking on multiple days
            else
            {
                // Without a single day the span runs across the week: the rest of the start day,
                // full middle days and the head of the end day.
                int startSum = start.Hour*60 + start.Minute;
                int timeLimitsEnd = timeLimits.GetEndHour()*60;
                int timeLimitsStart = timeLimits.StartHour*60;

                // compute how many columns starting day booking occupies
                int startDayColumns = Math.Max(0, timeLimitsEnd - startSum)/30;

                // compute how many columns ending day booking occupies
                int endDayColumns = 0;
                int endSum = end.Hour*60+end.Minute;
                // An end at or before the day's start hour adds nothing for the last day.
                if (endSum > timeLimitsStart)
                {
                    endDayColumns = (int) Math.Abs(endSum - timeLimitsStart)/30;
                }

                // compute number of columns in days in between start and end days
                int middleColumns = 0;
                int days = (end.Date - start.Date).Days;
                // Only days strictly between start and end count as full; one day apart adds none.
                if (days>1)
                {
                    middleColumns = timeLimits.GetHoursCount()*2*(days - 1);
                }
                value = startDayColumns + endDayColumns + middleColumns;
            }
            return value;
        }

        /// <summary>
        /// Changes lower time limit according to booking limits.
        /// Will set start time to start hour if start time goes under start time limit.
        /// </summary>
        /// <param name="timeLimits">Booking time limits</param>
        /// <param name="start">Start time</param>
        /// <returns>Updated start time</returns>
        private DateTime CheckResourceUnderTime(BookingTimeLimits timeLimits, DateTime start)
        {
            // starttime under lower limit
            int startHour = timeLimits.StartHour;
            // Also clamps times inside the first half hour when the start hour is not full,
            // because then the day opens at hh:30.
            if (start.Hour < startHour || (!timeLimits.StartHourIsFull && start.Hour == startHour && start.Minute < 30))
            {
                // Moves the hour to the start hour; a full start hour drops the minutes, and a
                // zero minute is raised to :30 for a half-hour start.
                start = start.AddHours(startHour - start.Hour);

                if (timeLimits.StartHourIsFull)
                    start = start.AddMinutes(-start.Minute);
                else if (start.Minute == 0)
                    start = start.AddMinutes(30);
            }
            return start;
        }

        /// <summary>
        /// Changes upper time limit according to booking limits.
        /// Will set end time to end hour if end time goes over end time limit.
        /// </summary>
        /// <param name="timeLimits">Booking time limits</param>
        /// <param name="end">End time</param>
        /// <returns>Updated end time</returns>
        private DateTime CheckResourceOverTime(BookingTimeLimits timeLimits, DateTime end)
        {
            int endHour = timeLimits.GetEndHour();
            // end time over upper limit
            if (end.Hour > endHour)
            {
                // Past the end hour, the time is pulled back to exactly endHour:00 on the same
                // date.
                end = end.AddHours(endHour - end.Hour).AddMinutes(-end.Minute);
            }
            else if (end.Hour == endHour && end.Minute > 0)
            {
                // Minutes after the end hour are cut off, so the end never passes the grid.
                end = end.AddMinutes(-end.Minute);
            }
            return end;
        }

        /// <summary>
        /// Helper to define if booking is within day calendar
        /// </summary>
        /// <param name="resource">Resource to be checked</param>
        /// <param name="timeLimits">Current booking time limits</param>
        /// <returns>True if inside calendar</returns>
        public bool IsWithinCalendarRange(ResourceTime resource, BookingTimeLimits timeLimits)
        {
            // multiday booking, allow as of now
            if (resource.EndTime.Date - resource.StartTime.Date >= new TimeSpan(2, 0, 0, 0))
                return true;

            if (!_bookingHelper.IsInDayRange(resource.StartTime.Date, resource.StartTime, resource.EndTime, timeLimits))
                return false;

            return true;
        }

        /// <summary>
        /// Creates new week booking item
        /// </summary>
        /// <param name="rangeStart">Selected week range start</param>
        /// <param name="rangeEnd">Selected week range end</param>
        /// <param name="resource">Booking object</param>
        /// <param name="row">Row for item</param>
        /// <param name="timeLimits">Booking time limits object</param>
        /// <param name="isHistoryItem">Defines if item should be created as history item</param>
        /// <returns>Created list box item for the passed rows</returns>
        public ListBoxItem CreateBookingWeek(DateTime rangeStart, DateTime rangeEnd, ResourceTime resource, int row, BookingTimeLimits timeLimits, bool isHistoryItem)
        {
            // count which columns to skip when creating item
            int daysFromStart = (int)(resource.StartTime - rangeStart).TotalDays;
            if (daysFromStart < 0)
                daysFromStart = 0;

            int dayHours = timeLimits.GetHoursCount();
            // The week width is taken from the real range length, so a 5-day range gives wider
            // cells than a 7-day one.
            int columnWidth = GetColumnLength(dayHours, (int)(rangeEnd - rangeStart).TotalDays);
            int duration = GetResourceBookingDuration(resource.StartTime, resource.EndTime, timeLimits);

            // Zero or negative means the clamped booking covers no visible half hour; null is
            // returned, so callers must handle a missing item.
            if (duration <= 0)
            {
                Log.Instance.WriteLog(string.Format("Failed to create resource view week item (booking id: {0})", resource.BookingId));
                return null;
            }

            int startWithinDayItems = GetWeekStartColumnWithinDay(resource.StartTime, timeLimits, columnWidth);

            // Each earlier day adds dayHours*2 half-hour widths, plus the offset inside the start
            // day; the +1 skips the resource name column.
            int column = startWithinDayItems + daysFromStart *dayHours*columnWidth*2 + 1;

            int columnEnd = duration * columnWidth;

            TextBlock text = new TextBlock
            {
                Text = _bookingHelper.GetResourceViewBookingText(resource),
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            int zIndex = 1;
            Brush borderBrush = Brushes.LightGray;
            if (!string.IsNullOrEmpty(resource.BookingDescription))
            {
                zIndex = 2;
                borderBrush = Brushes.DarkOrange;
            }
            Brush background;
            Brush foreground;

            bool isTextSet;

            // history item, draw toniced color
            if (isHistoryItem)
            {
                foreground = Brushes.Gray;
                var converter = new BrushConverter();
                borderBrush = (Brush) converter.ConvertFromString("#FFCECECE");
                background = _bookingHelper.GetGradientHistoryReserveBackground();
                isTextSet = true;
            }
            else
            {
                // create future, explicitly unavailable (visually)
                var converter = new BrushConverter();

                foreground = Brushes.Gray;
                borderBrush = (Brush) converter.ConvertFromString("#FFCECECE");

                // create gradient background
                background = _bookingHelper.GetGradientReserveBackground();
                isTextSet = true;
            }


            ListBoxItem newItem = _bookingHelper.CreateDayItem("", row, column, 1, columnEnd, background, borderBrush,
                zIndex, HorizontalAlignment.Left, VerticalAlignment.Top, foreground, isTextSet);
            newItem.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
            // Z order follows the start column, so a later-starting booking draws over an earlier
            // one that overlaps it; this replaces the zIndex passed to CreateDayItem.
            newItem.SetValue(Panel.ZIndexProperty, column);
            newItem.IsEnabled = false;
            newItem.ToolTip = _bookingHelper.GetBookingText(resource);
            return newItem;
        }

        /// <summary>
        /// Create new reserve booking item for day view
        /// </summary>
        /// <param name="items">List of existing items</param>
        /// <param name="start">New reserve start</param>
        /// <param name="end">New reserve end</param>
        /// <param name="selectedDate">Selected date</param>
        /// <param name="selectedResources">Currently selected resources</param>
        /// <param name="timeLimits">Booking time limits object</param>
        /// <param name="resourceRows">Resource rows</param>
        /// <param name="isValid">Is new reserve valid</param>
        public void CreateNewReserveDay(List<ListBoxItem> items, DateTime start, DateTime end, DateTime selectedDate,
            List<Resource> selectedResources, BookingTimeLimits timeLimits, Dictionary<int, int> resourceRows, bool isValid)
        {
            var reserveBookingText = _bookingHelper.GetBookingTimeText(start, end);
            var reserveResourceText = _bookingHelper.GetResourceToolTip(string.Join(", ", selectedResources));

            int dayHours = timeLimits.GetHoursCount();
            int columnWidth = GetColumnLength(dayHours);
            int column = GetSingleDayStartingHalfHours(timeLimits, start, end, selectedDate) * columnWidth + 1;
            int columnEnd = GetResourceBookingDuration(start, end, timeLimits) * columnWidth;

            Brush background = BookingConstants.GetNewReserveColor(isValid);

            foreach (var resource in selectedResources)
            {
                // FirstOrDefault on a dictionary gives key 0 when nothing matches, so resources
                // with no row, or with an Id of 0 or less, are skipped.
                var rowPair = resourceRows.FirstOrDefault(x => x.Key == resource.Id);
                if (rowPair.Key > 0)
                {
                    int row = rowPair.Value;
                    var wrappingText = new TextBlock
                    {
                        Text = string.Empty,
                        TextWrapping = TextWrapping.WrapWithOverflow
                    };

                    ListBoxItem newItem = _bookingHelper.CreateDayItem(wrappingText, row, column, 1, columnEnd, background, Brushes.LightGray,
                        1, HorizontalAlignment.Left, VerticalAlignment.Top);
                    _bookingHelper.SetNewReserveProperties(newItem, isValid, reserveBookingText, selectedResources);

                    items.Add(newItem);
                }
            }
        }

        /// <summary>
        /// Create new reserve booking item for week views
        /// </summary>
        /// <param name="items">List of existing items</param>
        /// <param name="start">New reserve start</param>
        /// <param name="end">New reserve end</param>
        /// <param name="selectedDay">Selected day</param>
        /// <param name="selectedResources">Currently selected resources</param>
        /// <param name="timeLimits">Booking time limits object</param>
        /// <param name="resourceRows">Resource rows</param>
        /// <param name="viewType">Defines which list view is used</param>
        /// <param name="isValid">Is new reserve valid</param>
        public void CreateNewReserveWeek(List<ListBoxItem> items, DateTime start, DateTime end,  DateTime? selectedDay, 
            List<Resource> selectedResources, BookingTimeLimits timeLimits, Dictionary<int, int> resourceRows, ListViewType viewType, bool isValid)
        {
            // selectedDay must have a value here, or .Value throws.
            var weekStart = _bookingHelper.GetFirstDayOfWeek(selectedDay.Value);
            int amount = viewType == ListViewType.Week ? 7 : 5;
            var weekEnd = weekStart.AddDays(amount);

            // Truncated whole days; a start before the week start is clamped to the first day.
            int daysFromStart = (int)(start - weekStart).TotalDays;
            if (daysFromStart < 0)
                daysFromStart = 0;

            var reserveBookingText = _bookingHelper.GetBookingTimeText(start, end);
            var reserveResourceText = _bookingHelper.GetResourceToolTip(string.Join(", ", selectedResources));

            int dayHours = timeLimits.GetHoursCount();
            int columnWidth = GetColumnLength(dayHours, amount);
            int startWithinDayItems = GetWeekStartColumnWithinDay(start, timeLimits, columnWidth);
            int duration = GetResourceBookingDuration(start, end, timeLimits);

            // Same column formula as week bookings, so new reserves and existing bookings line up
            // in the same grid.
            int column = startWithinDayItems + daysFromStart *dayHours*columnWidth*2 + 1;
            int columnEnd = duration * columnWidth;

            Brush background = BookingConstants.GetNewReserveColor(isValid);

            foreach (var resource in selectedResources)
            {
                // A key of 0 means no row was found; such resources get no item.
                var rowPair = resourceRows.FirstOrDefault(x => x.Key == resource.Id);
                if (rowPair.Key > 0)
                {
                    int row = rowPair.Value;
                    var wrappingText = new TextBlock
                    {
                        Text = string.Empty,
                        TextWrapping = TextWrapping.WrapWithOverflow
                    };

                    ListBoxItem newItem = _bookingHelper.CreateDayItem(wrappingText, row, column, 1, columnEnd, background, Brushes.LightGray,
                        1, HorizontalAlignment.Left, VerticalAlignment.Top);
                    _bookingHelper.SetNewReserveProperties(newItem, isValid, reserveBookingText, selectedResources);

                    items.Add(newItem);
                }
            }
        }

        /// <summary>
        /// Creates resource view highlight day item
        /// </summary>
        /// <param name="date">Highlighted date</param>
        /// <param name="listView">Selected list view</param>
        /// <param name="timeLimits">Booking time limits</param>
        /// <returns>Created highlight item.</returns>
        public ListBoxItem CreateResourceHighLightDay(DateTime date, ListViewType listView, BookingTimeLimits timeLimits)
        {
            // Turns the Sunday-0 index into a Monday-0 grid position: Sunday goes to 6, Monday to
            // 0.
            int day = _bookingHelper.GetDayOfWeek(date);
            if (day == 0)
            {
                day = 6;
            }
            else
            {
                day = day - 1;
            }


            int amount = listView == ListViewType.Week ? 7 : 5;
            int dayHours = timeLimits.GetHoursCount();
            // Doubled to one hour's width, so daySize is one whole day in the week grid.
            int columnWidth = GetColumnLength(dayHours, amount)*2;

            // alignment: hours*halfhours*columnwidth
            int daySize = dayHours*columnWidth;
            int column = day*(daySize) + 1;

            var converter = new BrushConverter();
            Brush background = (Brush)converter.ConvertFromString("#FFD0FFFF");

            // Spans 99 rows so the highlight covers the header and every resource row below it.
            var newItem = _bookingHelper.CreateDayItem("", 0, column, 99, daySize, background);
            newItem.Tag = "highlight";

            return newItem;
        }

        /// <summary>
        /// Creates resource column header.
        /// </summary>
        /// <param name="resourceItems">List of existing resource items</param>
        /// <param name="viewType">Selected list view type</param>
        /// <returns>List of resource column and possible 'all day' for 'day' or 'empty' for 'week|weekdays' list views.</returns>
        public List<ListBoxItem> CreateResourceHeader(List<ListBoxItem> resourceItems, ListViewType viewType)
        {
            var resourceHeader = _bookingHelper.CreateDayItem(_service.Lang("lng_resources"), 0, 0, 1, 1);
            resourceHeader.Height = 24;
            resourceHeader.IsHitTestVisible = false;
            resourceItems.Add(resourceHeader);

            // day list doesn't have second row
            if (viewType != ListViewType.Day)
            {
                var resourceLine2 = _bookingHelper.CreateDayItem("", 1, 0, 1, 1);
                resourceLine2.Height = 24;
                resourceLine2.IsHitTestVisible = false;
                resourceItems.Add(resourceLine2);
            }
            return resourceItems;
        }

        /// <summary>
        /// Create new resource item
        /// </summary>
        /// <param name="row">Row for item</param>
        /// <param name="resource">Resource object</param>
        /// <param name="viewType">Selected view type as day|week|weekdays</param>
        /// <returns>Created list box item for the passed resource</returns>
        public ListBoxItem CreateResource(int row, Resource resource, ListViewType viewType)
        {
            // Resource rows sit below the header rows: one header row in the day view, two (days
            // and hours) in the week views.
            row = viewType == ListViewType.Day ? row + 1 : row + 2;
            ListBoxItem newItem = _bookingHelper.CreateDayItem(resource.Name, row, 0, 1, 1, null, Brushes.Gray, 1,
                null, VerticalAlignment.Center);
            newItem.Tag = string.Format("resource:{0}", resource.Id);
            return newItem;
        }

        /// <summary>
        /// Create new resource row of items
        /// </summary>
        /// <param name="row">Row for item</param>
        /// <param name="resource">Resource object</param>
        /// <param name="viewType">Selected view type</param>
        /// <param name="timeLimits">Booking time limits object</param>
        /// <returns>Created list box item for the passed rows</returns>
        public List<ListBoxItem> CreateResourceRow(int row, Resource resource, ListViewType viewType, BookingTimeLimits timeLimits)
        {
            var items = new List<ListBoxItem>();

            int dayHours = timeLimits.GetHoursCount();
            switch (viewType)
            {
                case ListViewType.Day:
                    CreateDayResourceBorders(items, row, dayHours, timeLimits, resource.Id);
                    break;

                case ListViewType.Week:
                    CreateWeekResourceBorders(items, row, dayHours, timeLimits, resource.Id
                        , 7);
                    break;

                case ListViewType.Weekdays:
                    CreateWeekResourceBorders(items, row, dayHours, timeLimits, resource.Id
                        , 5);
                    break;
            }

            return items;
        }

        /// <summary>
        /// Gets the column where booking item starts.
        /// </summary>
        /// <param name="starttime">Start time</param>
        /// <param name="timeLimits">Booking time limits</param>
        /// <param name="columnWidth">Columnwidth</param>
        /// <returns>Column index</returns>
        private int GetWeekStartColumnWithinDay(DateTime starttime, BookingTimeLimits timeLimits, int columnWidth)
        {
            // Rounded up like the duration start; times before the start hour add no offset.
            DateTime start = _bookingHelper.RoundTimes(starttime, true);
            int startsFromColumns = 0;

            if (start.Hour >= timeLimits.StartHour)
            {
                // A minute above zero after rounding means a :30 start, one extra half-hour
                // column.
                startsFromColumns = start.Minute > 0 ? (start.Hour - timeLimits.StartHour)*2*columnWidth + columnWidth : (start.Hour - timeLimits.StartHour)*2*columnWidth;
            }
            return startsFromColumns;
        }

        /// <summary>
        /// Creates day time borders for resource rows
        /// </summary>
        /// <param name="items">Items to be created</param>
        /// <param name="row">Row for items</param>
        /// <param name="dayHours">Selected day hours</param>
        /// <param name="timeLimits">Booking time limits</param>
        /// <param name="resourceId">Parent resource id</param>
        /// <returns>List of day time borders</returns>
        private List<ListBoxItem> CreateDayResourceBorders(List<ListBoxItem> items, int row, int dayHours, BookingTimeLimits timeLimits, int resourceId)
        {
            // number of half hours for whole day
            int numberOfHalfHours = dayHours*2;

            // width of one half hour item
            int halfHourWidth = GetColumnLength(dayHours);

            // times for each half hour as odd half hours e.g. start hour is 8 -> times half hours are 8,9,10,11,12,13,14,15 etc...
            int halfHourStamp = timeLimits.StartHour*2;
            // Half-hour cells carry the time and resource tags; the hour cells below are not
            // hit-test visible and only draw borders.
            for (int i = 0; i < numberOfHalfHours; i++)
            {
                int column = i * halfHourWidth + 1;
                ListBoxItem newItem = _bookingHelper.CreateDayItem("", row, column, 1, halfHourWidth, null, Brushes.LightGray, 1);
                newItem.Tag = string.Format("time:{0} res:{1}", halfHourStamp, resourceId);
                items.Add(newItem);
                halfHourStamp++;
            }

            // full width of hour item
            int hourWidth = halfHourWidth * 2;
            for (int i = 0; i < dayHours; i++)
            {
                int column = i * hourWidth + 1;
                ListBoxItem newItem = _bookingHelper.CreateDayItem("", row, column, 1, hourWidth, null, Brushes.DarkGray, 0);
                newItem.BorderThickness = new Thickness(1, 0, 1, 0);
                newItem.IsHitTestVisible = false;
                newItem.Height = 24;
                items.Add(newItem);
            }
            return items;
        }

        /// <summary>
        /// Creates weeks resource view time borders for resource rows
        /// </summary>
        /// <param name="items">Items that are created</param>
        /// <param name="row">Row for created item</param>
        /// <param name="dayHours">Selected day hours</param>
        /// <param name="timeLimits">Booking time limits</param>
        /// <param name="resourceId">Parent resource id</param>
        /// <param name="days">weeks days (as in all 7 or only weekdays (5) )</param>
        /// <returns>List of resource items</returns>
        private List<ListBoxItem> CreateWeekResourceBorders(List<ListBoxItem> items, int row, int dayHours,
            BookingTimeLimits timeLimits, int resourceId, int days)
        {
            // Doubled so one cell covers a full hour; each week day has one bordered cell per
            // hour, not per half hour.
            int columnWidth = GetColumnLength(dayHours, days)* 2;

            // full width for hour item
            int fullHourWidth = columnWidth * dayHours;
            for (int i = 0; i < days; i++)
            {
                // Maps grid position to the Sunday-based index used elsewhere: position 6 (the
                // seventh day) becomes 0, the rest become 1-6.
                int day = i + 1 == 7 ? 0 : (i+1);
                // half hour borders
                for (int j = 0; j < dayHours; j++)
                {
                    var column = (i*dayHours + j) * columnWidth + 1;
                    int hours = timeLimits.StartHour + j;
                    ListBoxItem newItem = _bookingHelper.CreateDayItem("", row, column, 1, columnWidth, null, Brushes.LightGray, 1);
                    // The time tag is hours*2, the even half-hour stamp of that hour, so week
                    // cells line up with the day view's half-hour numbering.
                    newItem.Tag = string.Format("time:{0} day:{1} res:{2}", hours*2, day, resourceId); // half hour format
                    items.Add(newItem);
                }

                // full hour border
                int fullColumn = i * fullHourWidth + 1;
                ListBoxItem fullHour = _bookingHelper.CreateDayItem("", row, fullColumn, 1, fullHourWidth, null,
                    Brushes.DarkGray, 0);
                fullHour.BorderThickness = new Thickness(1, 0, 1, 0);
                fullHour.IsHitTestVisible = false;
                fullHour.Height = 24;
                items.Add(fullHour);
            }
            return items;
        }

        /// <summary>
        /// Get how many half hours exist at start from hour when on single day view
        /// </summary>
        /// <param name="timeLimits">Booking time limits</param>
        /// <param name="starttime">Start time</param>
        /// <param name="endtime">End time</param>
        /// <param name="selectedDate">Selected date</param>
        /// <returns>Half hours positioned after start hour</returns>
        private int GetSingleDayStartingHalfHours(BookingTimeLimits timeLimits, DateTime starttime,
            DateTime endtime, DateTime selectedDate)
        {
            DateTime start = _bookingHelper.RoundTimes(starttime, true);
            DateTime end = _bookingHelper.RoundTimes(endtime, false);

            int value = 0;
            // Only a booking that starts on the shown day is offset; one carried over from an
            // earlier day starts at column 0.
            if (DateTime.Compare(start.Date, selectedDate.Date) == 0 && start.Hour >= timeLimits.StartHour)
            {
                // Example: start hour 8, start 10:30 gives (10-8)*2+1 = 5 half hours.
                value = start.Minute > 0 ? (start.Hour - timeLimits.StartHour)*2 + 1 : (start.Hour - timeLimits.StartHour)*2;
            }

            return value;
        }

        /// <summary>
        /// Creates a new booking item for resource view
        /// </summary>
        /// <param name="selectedDay">Selected day</param>
        /// <param name="resource">Resource</param>
        /// <param name="row">Row</param>
        /// <param name="timeLimits">Booking time limits object</param>
        /// <param name="isHistoryItem">Creates history item</param>
        /// <returns>Created booking item</returns>
        public ListBoxItem CreateBooking(DateTime? selectedDay, ResourceTime resource, int row,  BookingTimeLimits timeLimits, bool isHistoryItem)
        {
            int dayHours = timeLimits.GetHoursCount();
            int columnWidth = GetColumnLength(dayHours);
            // selectedDay must have a value; passing it to the duration also limits multi-day
            // bookings to that day.
            int column = GetSingleDayStartingHalfHours(timeLimits, resource.StartTime, resource.EndTime, selectedDay.Value) * columnWidth + 1;
            int columnEnd = GetResourceBookingDuration(resource.StartTime, resource.EndTime, timeLimits, selectedDay) * columnWidth;

            TextBlock text = new TextBlock
            {
                Text = _bookingHelper.GetResourceViewBookingText(resource),
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            int zIndex = 1;
            Brush borderBrush = Brushes.LightGray;
            if (!String.IsNullOrEmpty(resource.BookingDescription))
            {
                zIndex = 2;
                borderBrush = Brushes.DarkOrange;
            }
            Brush background;
            Brush foreground;

            bool isTextSet;

            // history item, draw toniced color
            if (isHistoryItem)
            {
                foreground = Brushes.Gray;
                var converter = new BrushConverter();
                borderBrush = (Brush)converter.ConvertFromString("#FFCECECE");

                background = _bookingHelper.GetGradientHistoryReserveBackground();

                isTextSet = true; 
            }
            else
            {
                // create future, explicitly unavailable (visually)
                var converter = new BrushConverter();

                foreground = Brushes.Gray;
                borderBrush = (Brush)converter.ConvertFromString("#FFCECECE");

                // create gradient background
                background = _bookingHelper.GetGradientReserveBackground();
                
                isTextSet = true;
                    
            }




            ListBoxItem newItem = _bookingHelper.CreateDayItem("", row, column, 1, columnEnd, background, borderBrush,
                zIndex, HorizontalAlignment.Left, VerticalAlignment.Top, foreground, isTextSet);
            newItem.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
            // Z order follows the start column, so later bookings draw over earlier overlapping
            // ones.
            newItem.SetValue(Panel.ZIndexProperty, column);
            newItem.IsEnabled = false;

            newItem.ToolTip = _bookingHelper.GetBookingText(resource);

            return newItem;
        }

        /// <summary>
        /// Gets the column width.
        /// </summary>
        /// <param name="dayHours">Selected day hours</param>
        /// <param name="days">Number of days</param>
        /// <returns>Column width</returns>
        public int GetColumnLength(int dayHours, int days = 1)
        {
            int canvasLength = 336;
            int totalHorizontalHalfHours = dayHours*days;
            // Integer division: with a 336-unit canvas and 12 day hours, 336/12/2 = 14 per half
            // hour; the remainder is dropped, so the grid can fall short of 336.
            return (int) (canvasLength/(float) totalHorizontalHalfHours/2f);
        }

        /// <summary>
        /// Builds days and hours
        /// </summary>
        /// <param name="timeLimits">Booking time limits object</param>
        /// <param name="selectedDate">Selected date</param>
        /// <param name="numOfDays">Number of days</param>
        /// <returns>List of items</returns>
        private List<ListBoxItem> CreateDaysAndHours(BookingTimeLimits timeLimits, DateTime? selectedDate, int numOfDays)
        {
            List<ListBoxItem> items = new List<ListBoxItem>();

            int end = timeLimits.EndHourIsFull ? timeLimits.EndHour : timeLimits.EndHour + 1;
            int dayHours = timeLimits.GetHoursCount();
            // Day count goes into the hour argument, so 12 hours over 7 days gives 336/84/2 = 2,
            // doubled to 4 per hour header cell.
            int columnWidth = GetColumnLength(dayHours*numOfDays)*2;
            int dayWidth = dayHours * columnWidth;
            DateTime? day = null;
            int weekdayStart = 0;

            // used for days that will be added as 'Day name + actual date'
            string dateFormat = Utils.GetDayMonthShortPattern();

            // generate 'Day name' + :actual date: e.g. 'Ma 18.10'
            if (selectedDate != null)
            {
                weekdayStart = _bookingHelper.GetDayOfWeek(selectedDate.Value);
                // Sunday is moved to 7 so that selectedDate - weekdayStart + i gives Monday for
                // i=1 and Sunday for i=7.
                weekdayStart = weekdayStart == 0 ? 7 : weekdayStart;
            }

            for (int i = 1; i <= numOfDays; i++)
            {
                if (selectedDate != null)
                {
                    // count actual date for the day e.g. 11.10
                    day = selectedDate.Value.AddDays(-weekdayStart + i);
                }

                int column = dayWidth * (i - 1) + 1;
                // Grid position 7 (Sunday) gets index 0 to match the day names and tags.
                int dayIndex = i == 7 ? 0 : i; // week starts from sunday (index 0)

                string dayName = _bookingHelper.GetDayNameByIndex(dayIndex);

                if (day != null)
                {
                    dayName = dayName + string.Format(" {0}", day.Value.Date.ToString(dateFormat));
                }

                ListBoxItem newItem = _bookingHelper.CreateDayItem(dayName, 0, column, 1, dayWidth, null,
                    Brushes.DarkGray, 1, HorizontalAlignment.Center);
                // The "day"+index tag is how UpdateDayNames finds these headers again.
                newItem.Tag = "day" + dayIndex;
                newItem.Height = 24;
                items.Add(newItem);

                int curHour = timeLimits.StartHour;
                int offset = 0;
                while (curHour < end)
                {
                    int newColumn = column + offset * columnWidth;
                    ListBoxItem newHour = _bookingHelper.CreateDayItem(curHour.ToString("00"), 1, newColumn, 1, columnWidth, null, Brushes.DarkGray, 1);
                    newHour.Height = 24;
                    items.Add(newHour);
                    curHour++;
                    offset++;
                }
            }

            return items;
        }

        /// <summary>
        /// Update age and day naming
        /// </summary>
        /// <param name="items">Items to be updated</param>
        /// <param name="selectedDate">selected date</param>
        /// <param name="numOfDays">Number of days</param>
        public void UpdateDayNames(List<ListBoxItem> items, DateTime? selectedDate, int numOfDays)
        {
            // count index of selected day
            int weekdayStart = 0;
            string dateFormat = Utils.GetDayMonthShortPattern();
            if (selectedDate != null)
            {
                weekdayStart = _bookingHelper.GetDayOfWeek(selectedDate.Value);
                weekdayStart = weekdayStart == 0 ? 7 : weekdayStart;
            }

            for (int i = 1; i <= numOfDays; i++)
            {
                string dayIndex = i == 7 ? "0" : i.ToString(); // week starts from sunday (index 0)
                var dayItem = items.FirstOrDefault(x => x.Tag != null && x.Tag.Equals("day" + dayIndex));
                if (dayItem != null)
                {
                    // day dependent on selected day
                    var day = selectedDate.Value.AddDays(-weekdayStart + i);
                    // Keeps only the text before the first space, the day name, and replaces the
                    // date after it.
                    string curName = dayItem.Content.ToString().Split(' ')[0];
                    dayItem.Content = curName + " " + day.Date.ToString(dateFormat);
                }
            }
        }
    }
}
