/*
 * Code-behind for a WPF booking calendar that turns mouse selections on the DayTimes list into
 * start and end times, days and resources for the AllBookingsViewModel held in DataContext. It
 * builds a grid items panel in the constructor. It tracks drag selection through the ListBoxItem
 * preview handlers and the shared fields _mouseDown, _current, _last and _selectedTimes. On
 * mouse-up it parses each selected item's Tag and resets that drag state. It also keeps the date
 * calendar and the view model's BookingRange in step in both directions, and it exposes the most
 * recently constructed instance through a static field.
 */
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.UI.Classes.BookingHelpers;
using ZENTATRO.HitCall.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace ZENTATRO.HitCall.UI.Views
{
    /// <summary>
    /// Interaction logic for AllBookingsView.xaml
    /// </summary>
    public partial class AllBookingsView : UserControl
    {
        /// <summary>
        /// Set by every constructor call, so GetDataInstance returns the last view built, or null
        /// if none has been built.
        /// </summary>
        static AllBookingsView _this;
        /// <summary>
        /// Items dragged over in the current drag, in the order they were entered; cleared on
        /// mouse-up over DayTimes.
        /// </summary>
        private List<object> _selectedTimes;
        private bool _mouseDown;
        /// <summary>
        /// Item under the pointer during a drag; null until the first move after a press.
        /// </summary>
        private object _current;
        private object _last;

        public AllBookingsView()
        {
            InitializeComponent();
            _this = this;
            _mouseDown = false;
            _selectedTimes = new List<object>();
            // Runs after InitializeComponent because it assigns to DayTimes, which exists only
            // once the XAML is loaded.
            CreateCalendarTemplate();
        }

        /// <summary>
        /// Builds a Grid panel with RESERVE_LIST_COLUMNS columns and RESERVE_LIST_ROWS rows for
        /// DayTimes to lay out its items in.
        /// </summary>
        private void CreateCalendarTemplate()
        {
            var template = new ItemsPanelTemplate();
            var grid = new FrameworkElementFactory(typeof(Grid));
            bool firstColumn = true;

            for (var i = 0; i < BookingConstants.RESERVE_LIST_COLUMNS; i++)
            {
                var columnDefinition = new FrameworkElementFactory(typeof(ColumnDefinition));
                // Only the first column is sized to its content; the rest keep the default star
                // width and share the remaining space.
                if (firstColumn)
                {
                    columnDefinition.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
                    firstColumn = false;
                }
                grid.AppendChild(columnDefinition);
            }

            for (var i = 0; i < BookingConstants.RESERVE_LIST_ROWS; i++)
            {
                var rowDef = new FrameworkElementFactory(typeof(RowDefinition));
                grid.AppendChild(rowDef);
            }

            template.VisualTree = grid;
            DayTimes.ItemsPanel = template;
        }

        private void SetCurrentThreadCulture()
        {
            try
            {
                // Normalises the stored language setting into a culture name, e.g. "en_GB" becomes
                // "en-GB". Slashes are removed.
                var culture = new CultureInfo(Utils.GetSetting("Language").Replace("/", "").Replace("_", "-"));
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            catch(Exception ex)
            {
                // An unknown culture name or a failed setting lookup is logged, and the thread
                // keeps its current culture.
                Log.Instance.WriteLog("Failed to set AllBookings Culture threads");
                Log.Instance.WriteLog(ex.Message);
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            ((AllBookingsViewModel)DataContext).ResourceChecked();
        }

        private void Resources_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ReservedResourceList.SelectedItem != null)
            {
                ((AllBookingsViewModel)DataContext).CalendarResourceClicked((ListBoxItem)ReservedResourceList.SelectedItem);
            }
            // Clearing the selection after each click means the list holds no lasting highlight,
            // and a later click on the same item selects it again.
            ReservedResourceList.SelectedIndex = -1;
        }

        private void DayTimes_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends any drag even when the button is released outside the item that received the
            // press.
            _mouseDown = false;
            var viewModel = (AllBookingsViewModel)DataContext;
            bool isDayView = viewModel.ListView == ListViewType.Day;
            // Runs before the selection is parsed below.
            viewModel.GetCalendarColumns();

            if (viewModel.IsReserveListEnabled)
            {
                if (viewModel.CalendarType == BookingCalendarType.Normal)
                {
                    CalendarSelections(viewModel, isDayView);
                }
                else
                {
                    CalendarResourceSelections(viewModel, isDayView);
                }
            }

            // Resets the drag state so the next press starts a new selection.
            _selectedTimes.Clear();
            _current = null;
            _last = null;
        }

        private void CalendarResourceSelections(AllBookingsViewModel viewModel, bool isDayView)
        {
            // The `x.Tag != null` test keeps the ToString call away from items without a tag.
            var item = DayTimes.SelectedItems.OfType<ListBoxItem>().ToList().FirstOrDefault(x => x.Tag != null && x.Tag.ToString().Contains("resource"));
            List<int> hours = viewModel.NewReserveHours;

            // Cast to int? makes FirstOrDefault return null when the selected index is not among
            // NewReserveHours, instead of 0, which could be a real hour.
            var result = hours.Cast<int?>().FirstOrDefault(x => x == DayTimes.SelectedIndex);
            // Clicking the single hour that is already reserved, with at most one item selected,
            // clears the selection and reports (-1, -1, no days) to the view model.
            if (result != null && DayTimes.SelectedItems.Count < 2 && hours.Count() < 2)
            {
                DayTimes.SelectedItems.Remove(DayTimes.SelectedItem);
                viewModel.TimeSelected(-1, -1, new List<int>());
                return;
            }

            // Outside day view this passes false, so GetBookingTime adds one to the end time.
            bool isHalfHour = isDayView;
            GetBookingTime(viewModel, isDayView, isHalfHour);
        }

        private void CalendarSelections(AllBookingsViewModel viewModel, bool isDayView)
        {
            List<int> hours = viewModel.NewReserveHours;

            var result = hours.Cast<int?>().FirstOrDefault(x => x == DayTimes.SelectedIndex);
            if (result != null && DayTimes.SelectedItems.Count < 2 && hours.Count() < 2)
            {
                DayTimes.SelectedItems.Remove(DayTimes.SelectedItem);
                viewModel.TimeSelected(-1, -1, new List<int>());
                return;
            }

            if (DayTimes.SelectedItems != null && DayTimes.SelectedItems.Count == 1)
            {
                var item = (ListBoxItem)DayTimes.SelectedItems[0];
                // A tag with "day" but no "time" marks a whole-day header. The character at index
                // 3 is read as the day number, e.g. a tag "day3" gives FullSingleDaySelected(3).
                if (item.Tag != null && item.Tag.ToString().Contains("day") && !item.Tag.ToString().Contains("time"))
                {
                    var day = item.Tag.ToString().Substring(3, 1);
                    int num;
                    if (int.TryParse(day, out num))
                    {
                        viewModel.FullSingleDaySelected(num);
                        return;
                    }
                }
            }

            GetBookingTime(viewModel, isDayView);
        }

        /// <summary>
        /// Tags are space-separated name:value pairs, with the time in the first pair. The start
        /// time is taken from the earliest day and the end time from the latest day.
        /// </summary>
        private void GetBookingTime(AllBookingsViewModel viewModel, bool isDayView, bool isHalfHours = true)
        {
            int startTime = -1;
            int endTime = -1;
            int earliestDay = -1;
            int latestDay = -1;
            List<int> resources = new List<int>();
            List<int> dates = new List<int>();

            foreach (ListBoxItem item in DayTimes.SelectedItems)
            {
                if (item.Tag != null && item.Tag.ToString().Contains("time"))
                {
                    int time;
                    // Example: a tag "time:9 day:1 res:4" gives parts "time:9", "day:1" and
                    // "res:4", and timePair ["time", "9"].
                    var tagParts = item.Tag.ToString().Split(new char[] { ' ' });
                    var timePair = tagParts[0].Split(new char[] { ':' });
                    int dayValue = -1;

                    if (timePair.Count() > 1)
                    {
                        if (tagParts.Count() > 1 && tagParts[1].Contains(":"))
                        {
                            for (int j = 1; j < tagParts.Count(); j++)
                            {
                                var name = tagParts[j].Split(new char[] { ':' })[0];
                                string pairValue = tagParts[j].Split(new char[] { ':' })[1];

                                // In day view the day pairs fall to the else branch, where only
                                // names containing "res" are used, so dayValue stays -1.
                                if (name.Contains("day") && !isDayView)
                                {
                                    int dayNumber;
                                    if (int.TryParse(pairValue, out dayNumber))
                                    {
                                        // Day 0 is stored as 7 for ordering, so it counts as the
                                        // latest day, while dates keeps the raw number.
                                        dayValue = dayNumber == 0 ? 7 : dayNumber;
                                        if (!dates.Contains(dayNumber))
                                        {
                                            dates.Add(dayNumber);
                                            // A new earliest day discards the start time found so
                                            // far, and a new latest day discards the end time, so
                                            // times from other days cannot win. A day already in
                                            // dates skips both updates.
                                            if (dayValue < earliestDay || earliestDay == -1)
                                            {
                                                earliestDay = dayValue;
                                                startTime = -1;
                                            }
                                            if (dayValue > latestDay)
                                            {
                                                latestDay = dayValue;
                                                endTime = -1;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    int resNumber;
                                    if (name.Contains("res"))
                                    {
                                        if (int.TryParse(pairValue, out resNumber))
                                        {
                                            if (!resources.Contains(resNumber))
                                            {
                                                resources.Add(resNumber);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (int.TryParse(timePair[1], out time))
                        {
                            // && binds tighter than ||, so the time is taken if no start is set
                            // yet, or if it is earlier on the earliest day or on an item without a
                            // day. Trace for items "time:9 day:1" then "time:11 day:2": start 9,
                            // end 11, dates [1, 2]. The reverse order gives the same result,
                            // because day 1 resets startTime.
                            if ((dayValue == earliestDay || dayValue == -1) && startTime > time || startTime == -1)
                            {
                                startTime = time;
                            }

                            if (dayValue == latestDay || dayValue == -1)
                            {
                                if (endTime < time)
                                {
                                    endTime = time;
                                }
                            }
                        }
                    }
                }
            }

            if (resources.Count > 0)
            {
                viewModel.ResourcesSelected(resources);
            }

            // Example: end time 11 becomes 12 when isHalfHours is false.
            if (!isHalfHours)
            {
                endTime = endTime + 1;
            }
            viewModel.TimeSelected(startTime, endTime, dates);
        }

        private void StackPanel_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // A calendar item can keep mouse capture after a click, which would swallow the next
            // click elsewhere; releasing it lets that click through.
            if (Mouse.Captured is System.Windows.Controls.Primitives.CalendarItem)
            {
                Mouse.Capture(null);
            }
        }

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel event is marked handled and raised again on the list box's parent, so an
            // enclosing element scrolls instead of the list box.
            if (sender is ListBox && !e.Handled)
            {
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                eventArg.RoutedEvent = UIElement.MouseWheelEvent;
                eventArg.Source = sender;
                var parent = ((Control)sender).Parent as UIElement;
                parent.RaiseEvent(eventArg);
            }
        }

        /// <summary>
        /// Every change to the calendar selection, including those made by SetSelectedDates, is
        /// copied into the view model's BookingRange.
        /// </summary>
        private void bookingFieldDate_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            var calendar = (System.Windows.Controls.Calendar)sender;
            ((AllBookingsViewModel)DataContext).BookingRange = calendar.SelectedDates.ToArray();
        }

        public static AllBookingsView GetDataInstance()
        {
            return _this;
        }

        public void SetSelectedDates(DateTime start, DateTime end)
        {
            // Queued on the application dispatcher, so it can be called from any thread and runs
            // after the current work on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                (Action)(() =>
                {
                    // AddRange adds to any dates already selected rather than replacing them, and
                    // it raises SelectedDatesChanged, which writes BookingRange back.
                    bookingFieldDate.SelectedDates.AddRange(start, end);
                    if (bookingFieldDate.SelectedDate.HasValue)
                    {
                        // Moves the visible month to the first selected date.
                        bookingFieldDate.DisplayDate = bookingFieldDate.SelectedDate.Value;
                    }
                }));
        }

        private void Grid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = (AllBookingsViewModel)e.NewValue;
            // A new view model with a stored range gets it shown on the calendar, from its first
            // element to its last.
            if (vm != null && vm.BookingRange != null && vm.BookingRange.Count() > 0)
            {
                SetSelectedDates(vm.BookingRange[0], vm.BookingRange[vm.BookingRange.Count() - 1]);
            }
        }

        private void ListBoxItem_PreviewMouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            _mouseDown = true;
            // The pressed item becomes _last, so dragging from it has a reference point before the
            // first move.
            _last = sender;
        }

        private void ListBoxItem_PreviewMouseUp(object sender, MouseEventArgs e)
        {
            _mouseDown = false;
        }

        /// <summary>
        /// While the button is down, entering a new item extends the selection. Entering an item
        /// already in the list means the drag went backwards, so the item just left is removed and
        /// deselected. Example: a drag A→B→C gives [A, B, C], and moving back to B gives [A, B]
        /// with C deselected.
        /// </summary>
        private void ListBoxItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_mouseDown)
            {
                if (_current == null)
                {
                    _current = sender;
                    _selectedTimes.Add(sender);
                }

                if (_current != sender)
                {
                    _last = _current;
                    _current = sender;
                    
                    if (_selectedTimes.Contains(sender))
                    {
                        _selectedTimes.Remove(_last);
                        ((ListBoxItem)_last).IsSelected = false;
                    }
                    else
                    {
                        _selectedTimes.Add(sender);
                    }

                    // Every item still in the drag list is selected again, so items the list box
                    // deselected on its own during the drag stay highlighted.
                    foreach (var item in _selectedTimes)
                    {
                        ((ListBoxItem)item).IsSelected = true;
                    }
                }
            }
        }

        private void DayTimes_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the resource list the same height as the time grid whenever the grid resizes.
            ReservedResourceList.Height = DayTimes.ActualHeight;
        }
    }
}
