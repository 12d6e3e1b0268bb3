using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI.Classes.BookingHelpers
{
    /// <summary>
    /// Shared helper of the booking calendars: grid items, texts, and the day and week maths.
    /// Day indexes follow DayOfWeek (0 is Sunday); the week grids run Monday to Sunday.
    /// </summary>
    public class BookingHelper
    {
        private IDialogService _service;

        public BookingHelper(IDialogService service)
        {
            _service = service;
        }

        /// <summary>
        /// Creates a grid cell. Alignments place the content inside the cell. With textSet the
        /// foreground is also set on a TextBlock content, so a disabled item keeps that colour.
        /// </summary>
        public ListBoxItem CreateDayItem(object content, int row, int column, int rowSpan, int columnSpan, Brush background = null,
            Brush borderBrush = null, int zIndex = 0, HorizontalAlignment? horizontalAlignment = null,
            VerticalAlignment? verticalAlignment = null, Brush foreground = null, bool textSet = false)
        {
            var item = new ListBoxItem
            {
                Content = content,
                Margin = new Thickness(0),
                Padding = new Thickness(0)
            };

            Grid.SetRow(item, row);
            Grid.SetColumn(item, column);
            Grid.SetRowSpan(item, rowSpan);
            Grid.SetColumnSpan(item, columnSpan);
            Panel.SetZIndex(item, zIndex);
            // Reserve items are disabled so clicks reach the cells beneath; their tooltips still show.
            ToolTipService.SetShowOnDisabled(item, true);

            if (background != null)
            {
                item.Background = background;
            }
            if (borderBrush != null)
            {
                item.BorderBrush = borderBrush;
                item.BorderThickness = new Thickness(1);
            }
            if (horizontalAlignment.HasValue)
            {
                item.HorizontalContentAlignment = horizontalAlignment.Value;
            }
            if (verticalAlignment.HasValue)
            {
                item.VerticalContentAlignment = verticalAlignment.Value;
            }
            if (foreground != null)
            {
                item.Foreground = foreground;
                if (textSet && content is TextBlock)
                {
                    ((TextBlock)content).Foreground = foreground;
                }
            }

            return item;
        }

        /// <summary>
        /// Highlights the selected day's column in the normal week grids (48 or 67 columns a day).
        /// </summary>
        public ListBoxItem CreateHighlightDay(DateTime date, ListViewType viewType)
        {
            int day = GetDayOfWeek(date);
            day = day == 0 ? 6 : day - 1;
            int daySpan = viewType == ListViewType.Week ? 48 : 67;

            var converter = new BrushConverter();
            Brush background = (Brush)converter.ConvertFromString("#FFD0FFFF");

            var item = CreateDayItem("", 0, BookingConstants.RESERVE_FIRST_COLUMN + day * daySpan, 99, daySpan, background);
            item.Tag = "highlight";

            return item;
        }

        public string CreateFullReserveToolTip(FullDayReserve reserve, string resourceNames)
        {
            string text = reserve.TimeAndTitle;
            if (!string.IsNullOrEmpty(reserve.Description))
            {
                text += Environment.NewLine + reserve.Description;
            }

            return text + GetResourceToolTip(resourceNames, true);
        }

        /// <summary>
        /// Entry of the full-day strip. The edited booking is History, one on no selected resource
        /// Unimportant.
        /// </summary>
        public FullDayReserve GetFullDayItem(ResourceTime reserve, string resourceNames, int historyBookingId, bool containsSelected)
        {
            var item = new FullDayReserve
            {
                Time = GetBookingTimeText(reserve.StartTime, reserve.EndTime, false),
                Title = reserve.BookingTitle,
                ContactName = reserve.ContactName,
                Description = reserve.BookingDescription
            };

            if (reserve.BookingId == historyBookingId)
            {
                item.Type = ReserveType.History;
            }
            else if (!containsSelected)
            {
                item.Type = ReserveType.Unimportant;
            }

            item.ToolTip = CreateFullReserveToolTip(item, resourceNames);

            return item;
        }

        /// <summary>
        /// Rows from the starting row to the end rounded up to a half hour. The end is cut at
        /// midnight of the day drawn: the selected day, or the start day if that is later.
        /// </summary>
        public int GetBookingHalfHourDuration(DateTime? selectedDay, DateTime start, DateTime end, int row)
        {
            DateTime day = selectedDay.HasValue && selectedDay.Value.Date > start.Date ? selectedDay.Value.Date : start.Date;
            DateTime roundedEnd = RoundTimes(end, true);

            int endRow = BookingConstants.RESERVE_FIRST_ROW + 48;
            if (roundedEnd.Date <= day)
            {
                endRow = BookingConstants.RESERVE_FIRST_ROW + (int)(roundedEnd - day).TotalMinutes / 30;
            }

            return endRow - row;
        }

        public int GetBookingHalfHourDurationForWeekItem(DateTime start, DateTime end, int row)
        {
            return GetBookingHalfHourDuration(null, start, end, row);
        }

        /// <summary>
        /// Cell text: times, contact, title, description and the resource names, one a line.
        /// </summary>
        public string GetBookingText(ResourceTime reserve, string resourceNames = null)
        {
            var lines = new List<string> { GetBookingTimeText(reserve.StartTime, reserve.EndTime, false) };
            foreach (string text in new[] { reserve.ContactName, reserve.BookingTitle, reserve.BookingDescription, resourceNames })
            {
                if (!string.IsNullOrEmpty(text))
                {
                    lines.Add(text);
                }
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// "09:00 - 10:30", with the day and month before the start when showDate is set. A range
        /// over several days always shows both dates; one ending at midnight counts as one day.
        /// </summary>
        public string GetBookingTimeText(DateTime start, DateTime end, bool showDate = true)
        {
            string pattern = Utils.GetDayMonthShortPattern();
            bool sameDay = start.Date == end.Date || (end == end.Date && end.AddDays(-1) == start.Date);

            if (!sameDay)
            {
                return start.ToString(pattern + " HH:mm") + " - " + end.ToString(pattern + " HH:mm");
            }
            if (showDate)
            {
                return start.ToString(pattern + " HH:mm") + " - " + end.ToString("HH:mm");
            }

            return start.ToString("HH:mm") + " - " + end.ToString("HH:mm");
        }

        /// <summary>
        /// The resource names on a new line, under a "Resources:" title when withTitle is set.
        /// </summary>
        public string GetResourceToolTip(string resourceNames, bool withTitle = true)
        {
            if (string.IsNullOrEmpty(resourceNames))
            {
                return string.Empty;
            }
            if (withTitle)
            {
                return Environment.NewLine + _service.Lang("lng_resources") + ":" + Environment.NewLine + resourceNames;
            }

            return Environment.NewLine + resourceNames;
        }

        /// <summary>
        /// One-line text of a resource row booking, in the form of FullDayReserve.TimeAndTitle.
        /// </summary>
        public string GetResourceViewBookingText(ResourceTime reserve)
        {
            string text = GetBookingTimeText(reserve.StartTime, reserve.EndTime, false);
            if (!string.IsNullOrEmpty(reserve.ContactName))
            {
                text += " " + reserve.ContactName;
            }
            if (!string.IsNullOrEmpty(reserve.BookingTitle))
            {
                text += " - " + reserve.BookingTitle;
            }

            return text;
        }

        /// <summary>
        /// Culture of the Language setting ("/fi_FI/" gives fi-FI), else the current culture.
        /// </summary>
        public CultureInfo GetCurrentCultureInfo()
        {
            try
            {
                return new CultureInfo(Utils.GetSetting("Language").Replace("/", "").Replace("_", "-"));
            }
            catch (Exception)
            {
                return CultureInfo.CurrentCulture;
            }
        }

        /// <summary>
        /// Short day name with a capital first letter, e.g. "Ma" for Monday (1) in Finnish.
        /// </summary>
        public string GetDayNameByIndex(int dayIndex)
        {
            CultureInfo culture = GetCurrentCultureInfo();
            string name = culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)dayIndex);
            if (name.Length == 0)
            {
                return name;
            }

            return culture.TextInfo.ToUpper(name[0]) + name.Substring(1);
        }

        public int GetDayOfWeek(DateTime date)
        {
            return (int)date.DayOfWeek;
        }

        /// <summary>
        /// Start of the date's week: Monday as in the week grids, or with useCulture the first day
        /// of the month calendar, which follows the current culture.
        /// </summary>
        public DateTime GetFirstDayOfWeek(DateTime date, bool useCulture = false)
        {
            DayOfWeek first = useCulture ? CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek : DayOfWeek.Monday;
            int daysFromFirst = (7 + (date.DayOfWeek - first)) % 7;

            return date.Date.AddDays(-daysFromFirst);
        }

        public DateTime GetStartingWeekDay(DateTime date)
        {
            return GetFirstDayOfWeek(date);
        }

        /// <summary>
        /// Midnight after the week's last day: Sunday's end for a full week, else Friday's.
        /// </summary>
        public DateTime GetEndingWeekDay(DateTime date, bool fullWeek)
        {
            return GetStartingWeekDay(date).AddDays(fullWeek ? 7 : 5);
        }

        /// <summary>
        /// "14. - 20. October 2024", or "28. October - 03. November 2024" over a month change.
        /// </summary>
        public string GetMultipleDateTitle(bool monthChange, DateTime date, DateTime startDay, DateTime endDay)
        {
            CultureInfo culture = GetCurrentCultureInfo();
            string start = startDay.ToString(monthChange ? "dd. MMMM" : "dd.", culture);

            return start + " - " + endDay.ToString("dd. MMMM yyyy", culture);
        }

        /// <summary>
        /// How many of the reserves overlap the given one, itself included.
        /// </summary>
        public int GetOverlapCount(List<ResourceTime> reserves, ResourceTime reserve)
        {
            return reserves.Count(x => IsOverlapping(x.StartTime, x.EndTime, reserve.StartTime, reserve.EndTime));
        }

        /// <summary>
        /// First column from 1 where the item meets no earlier item that overlaps it in time; the
        /// item is then added to the earlier ones. Past the span, more than four overlaps start a
        /// second layer from column 1, fewer keep the last column.
        /// </summary>
        public int GetStartingColumn(List<OverlappedReserveItem> previous, OverlappedReserveItem current, int overlapCount, int span)
        {
            int cell = 1;
            bool moved = true;
            while (moved)
            {
                moved = false;
                foreach (OverlappedReserveItem item in previous)
                {
                    if (IsOverlapping(item.Reserve.StartTime, item.Reserve.EndTime, current.Reserve.StartTime, current.Reserve.EndTime)
                        && cell < item.StartingCell + item.CellSpan && item.StartingCell < cell + current.CellSpan)
                    {
                        cell = item.StartingCell + item.CellSpan;
                        moved = true;
                    }
                }
            }

            current.StartingCell = cell;
            previous.Add(current);

            if (cell > span)
            {
                cell = overlapCount > 4 ? 1 + (cell - 1) % span : span;
            }

            return cell;
        }

        /// <summary>
        /// Light stripes for reserves that make the time unavailable.
        /// </summary>
        public Brush GetGradientReserveBackground()
        {
            var brush = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(0, 0),
                EndPoint = new Point(6, 6),
                SpreadMethod = GradientSpreadMethod.Repeat
            };
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xFB, 0xE3, 0xDE), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xFB, 0xE3, 0xDE), 0.5));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xF2, 0xF2, 0xF2), 0.5));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xF2, 0xF2, 0xF2), 1));
            brush.Freeze();

            return brush;
        }

        /// <summary>
        /// Toned gradient for the booking being edited.
        /// </summary>
        public Brush GetGradientHistoryReserveBackground()
        {
            var brush = new LinearGradientBrush(Color.FromRgb(0xFF, 0xF5, 0xF2), Color.FromRgb(0xFC, 0xDB, 0xD2), 90);
            brush.Freeze();

            return brush;
        }

        /// <summary>
        /// Hours from start to end, both included, as "08"; hour 24 is "00".
        /// </summary>
        public List<TimeItem> GetHourTimeSource(int start, int end)
        {
            var items = new List<TimeItem>();
            for (int hour = start; hour <= end; hour++)
            {
                string value = (hour % 24).ToString("00");
                if (!items.Any(x => x.Value == value))
                {
                    items.Add(new TimeItem { Value = value, Name = value });
                }
            }

            return items;
        }

        public List<TimeItem> GetMinuteTimeSource()
        {
            var items = new List<TimeItem>();
            foreach (string value in new[] { "00", "15", "30", "45" })
            {
                items.Add(new TimeItem { Value = value, Name = value });
            }

            return items;
        }

        /// <summary>
        /// True when the booking lies at least partly inside the range.
        /// </summary>
        public bool IsDateInRange(DateTime rangeStart, DateTime rangeEnd, DateTime start, DateTime end)
        {
            return IsOverlapping(start, end, rangeStart, rangeEnd);
        }

        /// <summary>
        /// True when the booking meets the day's opening hours.
        /// </summary>
        public bool IsInDayRange(DateTime day, DateTime start, DateTime end, BookingTimeLimits timeLimits)
        {
            DateTime open = day.Date.AddMinutes(timeLimits.GetStartRangeMinutes());
            DateTime close = day.Date.AddMinutes(timeLimits.GetEndRangeMinutes());

            return IsOverlapping(start, end, open, close);
        }

        /// <summary>
        /// Half-open overlap: ranges that only touch do not overlap.
        /// </summary>
        public bool IsOverlapping(DateTime start, DateTime end, DateTime rangeStart, DateTime rangeEnd)
        {
            return start < rangeEnd && rangeStart < end;
        }

        /// <summary>
        /// True when the first range lies wholly inside the second.
        /// </summary>
        public bool IsOverlappingStrict(DateTime start, DateTime end, DateTime rangeStart, DateTime rangeEnd)
        {
            return rangeStart <= start && end <= rangeEnd;
        }

        /// <summary>
        /// Rounds to a half hour, up to the next one or down to the last.
        /// </summary>
        public DateTime RoundTimes(DateTime time, bool up)
        {
            DateTime rounded = time.Date.AddMinutes(time.Hour * 60 + (time.Minute / 30) * 30);
            if (up && rounded < time)
            {
                rounded = rounded.AddMinutes(30);
            }

            return rounded;
        }

        /// <summary>
        /// Marks the preview of the booking being made: tagged "new_reserve" for removal, half
        /// transparent when invalid, and disabled so a drag over it still reaches the cells.
        /// </summary>
        public void SetNewReserveProperties(ListBoxItem item, bool isValid, string timeText, List<Resource> resources)
        {
            item.Tag = "new_reserve";
            item.Opacity = BookingConstants.GetNewReserveOpacity(isValid);
            item.ToolTip = timeText + GetResourceToolTip(string.Join(", ", resources), true);
            item.IsEnabled = false;
        }
    }
}
