/*
 * Drives a WPF booking calendar. It keeps the selectable resources in a grouped collection view
 * and fetches their booked times for the weeks around the displayed month through App.API. It then
 * turns those times into ListBoxItem cells for day, weekday or week grids, in either a plain
 * layout or a per-resource row layout. Two DynamicFormViewModel time fields, StartDate and
 * EndDate, hold the booking being created. Changes to them, to the selected day, to BookingRange
 * or to the checked resources re-run validation against the fetched times and redraw a
 * "new_reserve" preview. Fetched results arrive in UpdateFetchedResourceTimes, which calls
 * UpdateCalendars to rebuild the grid, black-out dates and month background on the UI dispatcher;
 * VerifyBooking starts such a fetch on a worker thread and waits up to five seconds for that path
 * to signal it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.UI.Classes;
using ZENTATRO.HitCall.UI.Views;
using System.Windows.Controls.Primitives;
using ZENTATRO.HitCall.UI.Classes.BookingHelpers;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// ViewModel for viewing bookings and existing reserves.
    /// </summary>
    public class AllBookingsViewModel : ViewModelBase
    {
        #region variables

        /// <summary>
        /// Calendar's display mode.
        /// </summary>
        private CalendarMode _displayMode;

        /// <summary>
        /// Raw flag set by the mediator status callback; the CanCreateBooking getter also requires
        /// at least one resource in the view, so with an empty resource list a booking cannot be
        /// created whatever the status.
        /// </summary>
        private bool _canCreateBooking;

        /// <summary>
        /// Collection view over a copy of the available resources, grouped by GroupName; each
        /// Resource's IsChecked flag is the selection that fetching, validation, shading and
        /// preview read.
        /// </summary>
        private ListCollectionView _bookingResources;
        private ListViewType _listView;
        private BookingCalendarType _calendarType;
        public event VerifyEndedEventHandler VerifyEnded;
        private bool _showCalendarScrollbar;
        /// <summary>
        /// Bookings drawn in the separate full-day strip rather than in the time grid; it may also
        /// hold one item of type New for the booking being created.
        /// </summary>
        private List<FullDayReserve> _fullReservedDates;
        private string _selectedDateTitle;
        private Brush _bookingCalenderBackground;
        /// <summary>
        /// Items of the time grid: a copy of the cached base grid plus one item per existing
        /// booking, and optionally a "highlight" item and a "new_reserve" preview item that are
        /// found and replaced by their tags.
        /// </summary>
        private List<ListBoxItem> _reservedDates;
        /// <summary>
        /// Row headers of the resource layout, built by BuildResourceReserveList.
        /// </summary>
        private List<ListBoxItem> _reservedResources;
        private ObservableCollection<DynamicFormViewModel> _dateTimes;
        private DynamicFormViewModel _startDate;
        private DynamicFormViewModel _endDate;
        private DateTime _displayDate;
        private DateTime? _selectedDay;
        private DateTime? _selectedBookingDate;
        /// <summary>
        /// Days touched by any fetched booking except HistoryBookingId; SetCalenderBackground
        /// colours these days in Month mode.
        /// </summary>
        private List<DateTime> _blackOutDates;
        private bool _showAllResources = true;
        private bool _showReservedResources;
        /// <summary>
        /// Checked resource ids as last recorded by AddNewSelectedResource, so the next comparison
        /// can tell which resource was added or removed.
        /// </summary>
        private List<int> _checkedResourceIds;

        /// <summary>
        /// The six base grids below are built lazily by the structure helpers and cached; the week
        /// variants capture SelectedDay at their first build.
        /// </summary>
        private List<ListBoxItem> _baseWeekdayList;
        private List<ListBoxItem> _baseWeekList;
        private List<ListBoxItem> _baseDayList;
        private List<ListBoxItem> _baseWeekdayListResource;
        private List<ListBoxItem> _baseWeekListResource;
        private List<ListBoxItem> _baseDayListResource;
        private RelayCommand _resourceView;
        private RelayCommand _normalView;
        private RelayCommand _dayView;
        private RelayCommand _weekdayView;
        private RelayCommand _weekView;
        private RelayCommand _nextDay;
        private RelayCommand _previousDay;
        /// <summary>
        /// Bookings fetched for the current window, one entry per booking and resource;
        /// UpdateFetchedResourceTimes refills this same list instance. It stays null until one of
        /// the fetch entry points creates it, and while null a month change in DisplayDate does not
        /// refetch.
        /// </summary>
        private List<ResourceTime> _resourceTimes;
        /// <summary>
        /// Dates chosen in the view's calendar; more than one entry means a multi-day selection
        /// (HasBookingRange), which changes how form dates, navigation and preview behave.
        /// </summary>
        private DateTime[] _bookingRange;
        private List<int> _newReserveHours;
        /// <summary>
        /// When false, ShowNewReserve draws no preview, and TimeSelected and FullSingleDaySelected
        /// ignore clicks.
        /// </summary>
        private bool _isBookingStatusChosen;
        private List<int> _selectedResourceIds;
        /// <summary>
        /// Signalled by UpdateCalendars while verifyActive is set; VerifyBooking resets it and then
        /// waits on it.
        /// </summary>
        private ManualResetEvent verifyEvent = new ManualResetEvent(false);
        private IDialogService _service;
        private CalendarBackground _background;
        /// <summary>
        /// Off-screen Calendar passed to CalendarBackground; its SelectedDate is kept in step with
        /// the booking date.
        /// </summary>
        private System.Windows.Controls.Calendar _tmpCalendar;
        /// <summary>
        /// Length in minutes given to a single-slot click; ParseTimesForNewReserve turns it into a
        /// count of half-hour slots.
        /// </summary>
        private int _defaultBookingLength;
        /// <summary>
        /// While true, the matching field handler returns at once; callers set it around multi-part
        /// writes so a half-written start or end is not validated or previewed.
        /// </summary>
        public bool IgnoreEndPropertyChanged;
        public bool IgnoreStartPropertChanged;
        private BookingHelper _bookingHelper;
        private BookingStructure _structureHelper;
        private BookingTimeLimits _timeHelper;
        private ResourceStructure _resourceHelper;
        private bool _hasExternalService;
        /// <summary>
        /// Maps a resource id to its grid row in the resource layout and is rebuilt with each list;
        /// the resource helper uses it to place the new reserve preview.
        /// </summary>
        private Dictionary<int, int> ResourceRows;
        /// <summary>
        /// Set only on VerifyBooking's worker thread for the duration of a verification, which
        /// makes UpdateCalendars validate at once and signal verifyEvent.
        /// </summary>
        private bool verifyActive = false;
        /// <summary>
        /// Mirrors the last value passed to SetEnableReserveSelection.
        /// </summary>
        private bool _isReserveListEnabled;

        #endregion

        #region properties

        public CalendarMode DisplayMode
        {
            get
            {
                return _displayMode;
            }
            set
            {
                if (_displayMode == value)
                {
                    return;
                }
                _displayMode = value;
                // Only Month mode colours days by booking status, so entering it refetches times;
                // the fetch callback redraws the background once results arrive. The immediate
                // SetCalenderBackground clears the colours in other modes.
                if (DisplayMode.Equals(CalendarMode.Month) && BookingResources != null && BookingResources.Count > 0)
                {
                    UpdateTimesAndBlackOuts();
                }
                SetCalenderBackground();
                OnPropertyChanged("DisplayMode");
            }
        }

        public bool CanCreateBooking
        {
            // BookingResources must already be set, which is why the constructor builds it before
            // assigning CanCreateBooking.
            get { return _canCreateBooking && !BookingResources.IsEmpty; }
            set
            {
                if (_canCreateBooking == value)
                {
                    return;
                }
                _canCreateBooking = value;
                OnPropertyChanged("CanCreateBooking");
                // Makes WPF re-query CanExecute of commands after the change.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public ListCollectionView BookingResources
        {
            get { return _bookingResources; }
            set
            {
                if (_bookingResources == value)
                {
                    return;
                }
                _bookingResources = value;
                OnPropertyChanged("BookingResources");
            }
        }

        public ListViewType ListView
        {
            get { return _listView; }
            set
            {
                if (_listView == value)
                {
                    return;
                }
                _listView = value;

                // Persisting inside the setter means the stored view type follows every change,
                // including those made by commands.
                SaveListView();

                OnPropertyChanged("ListView");
            }
        }

        public BookingCalendarType CalendarType
        {
            get { return _calendarType; }
            set
            {
                if (_calendarType == value)
                {
                    return;
                }

                _calendarType = value;
                SaveCalendarType();
                // The resource layout builds a row for every resource, so it needs times for all
                // of them; forcing ShowAllResources to true refetches them.
                if (_calendarType == BookingCalendarType.Resource && !ShowAllResources)
                {
                    ShowAllResources = true;
                }
                OnPropertyChanged("CalendarType");
            }
        }

        public bool ShowCalendarScrollbar
        {
            get { return _showCalendarScrollbar; }
            set
            {
                if (_showCalendarScrollbar == value)
                {
                    return;
                }
                _showCalendarScrollbar = value;
                OnPropertyChanged("ShowCalendarScrollbar");
            }
        }

        public List<FullDayReserve> FullReservedDates
        {
            get { return _fullReservedDates; }
            set
            {
                // There is no equality check here: assigning the same list instance still raises
                // PropertyChanged, which ShowNewReserve and ResetNewReserve rely on after first
                // setting the property to null.
                _fullReservedDates = value;
                OnPropertyChanged("FullReservedDates");
            }
        }

        public string SelectedDateTitle
        {
            get { return _selectedDateTitle; }
            set
            {
                _selectedDateTitle = value;
                OnPropertyChanged("SelectedDateTitle");
            }
        }

        public Brush BookingCalenderBackground
        {
            get { return _bookingCalenderBackground; }
            set
            {
                if (_bookingCalenderBackground == value)
                {
                    return;
                }
                _bookingCalenderBackground = value;
                OnPropertyChanged("BookingCalenderBackground");
            }
        }

        public List<ListBoxItem> ReservedDates
        {
            get { return _reservedDates; }
            set
            {
                _reservedDates = value;
                OnPropertyChanged("ReservedDates");
            }
        }

        public List<ListBoxItem> ReservedResources
        {
            get { return _reservedResources; }
            set
            {
                _reservedResources = value;
                OnPropertyChanged("ReservedResources");
            }
        }

        public ObservableCollection<DynamicFormViewModel> DateTimes
        {
            get { return _dateTimes; }
            set
            {
                _dateTimes = value;
                OnPropertyChanged("DateTimes");
            }
        }

        public DynamicFormViewModel StartDate
        {
            get { return _startDate; }
            set
            {
                // Once a start field exists, a replacement whose Value is empty is ignored; the
                // first assignment is accepted as it is.
                if (_startDate == value || (_startDate != null && string.IsNullOrEmpty(value.Value)))
                {
                    return;
                }

                _startDate = value;

                OnPropertyChanged("StartDate");
            }
        }

        public DynamicFormViewModel EndDate
        {
            get { return _endDate; }
            set
            {
                if (_endDate == value)
                {
                    return;
                }
                _endDate = value;
                OnPropertyChanged("EndDate");
            }
        }

        public DateTime DisplayDate
        {
            get { return _displayDate; }
            set
            {
                // A MinValue assignment is ignored and raises no notification.
                if (value.Equals(DateTime.MinValue))
                {
                    return;
                }
                int currentMonth = _displayDate.Month;
                _displayDate = value;
                // A fetch covers the whole displayed month plus its edge weeks, so only a month
                // change needs a refetch, and none happens while ResourceTimes is null. The field
                // starts at DateTime.MinValue (month 1), so the constructor's first date counts as
                // a month change in any other month but is skipped for that reason.
                if (!currentMonth.Equals(value.Month))
                {
                    if (ResourceTimes != null)
                    {
                        if (_tmpCalendar != null)
                        {
                            // The hidden calendar used for the background follows the new date.
                            _tmpCalendar.SelectedDate = value;
                        }
                        UpdateTimesAndBlackOuts();
                    }
                }
                OnPropertyChanged("DisplayDate");
            }
        }

        public DateTime? SelectedDay
        {
            get { return _selectedDay; }
            set
            {
                // An assignment made when there was no previous value only moves DisplayDate and
                // the column titles. Title, grid and preview are rebuilt only when a previous day
                // existed, so the constructor's first assignment does not draw.
                bool hadValue = _selectedDay.HasValue;
                if (_selectedDay.Equals(value))
                {
                    return;
                }
                _selectedDay = value;
                if (_selectedDay.HasValue)
                {
                    // Setting DisplayDate may start a refetch when the month changes.
                    DisplayDate = SelectedDay.Value;
                }

                if (hadValue)
                {
                    SetSelectedDayTitle();
                    UpdateReserveTimes();
                    ShowNewReserve();
                }
                UpdateTitleDays();
            }
        }

        /// <summary>
        /// Day view has no per-day column headers, so only the multi-day views update them; the
        /// resource layout passes its column count, 7 for Week and 5 for Weekdays.
        /// </summary>
        private void UpdateTitleDays()
        {
            if (ListView != ListViewType.Day)
            {
                if (CalendarType == BookingCalendarType.Normal)
                {
                    _structureHelper.UpdateWeekDates(ReservedDates, SelectedDay);
                }
                else
                {
                    int columns = ListView == ListViewType.Week ? 7 : 5;
                    _resourceHelper.UpdateDayNames(ReservedDates, SelectedDay, columns);
                }
            }
        }

        /// <summary>
        /// Does what the SelectedDay setter does, except UpdateReserveTimes. MoveSelected uses it
        /// when a week step crosses into another month; DisplayDate's setter then starts a refetch
        /// whose callback rebuilds the grid anyway.
        /// </summary>
        private void SetSelectedDayWithoutBookingUpdate(DateTime date)
        {
            if (_selectedDay.Equals(date))
            {
                return;
            }
            _selectedDay = date;
            if (_selectedDay.HasValue)
            {
                DisplayDate = SelectedDay.Value;
            }

            SetSelectedDayTitle();
            ShowNewReserve();
            UpdateTitleDays();
        }

        public DateTime? SelectedBookingDate
        {
            get { return _selectedBookingDate; }
            set
            {
                // Reassigning the same date does not refresh the form dates. It only syncs
                // SelectedDay and enables the grid items for a single day, or disables them while
                // a multi-day range is active.
                if (_selectedBookingDate == value)
                {
                    SelectedDay = value;

                    // Disables overlapping clicks.
                    if (ReservedDates != null)
                    {
                        bool enable = !HasBookingRange();
                        foreach (ListBoxItem item in ReservedDates)
                        {
                            item.IsEnabled = enable;
                        }
                    }
                }
                else
                {
                    // SelectedDay must change before SetSelectedDates, so the preview drawn there
                    // uses the new day.
                    _selectedBookingDate = value;
                    SelectedDay = value;
                    SetSelectedDayTitle();
                    SetSelectedDates();
                    if (_tmpCalendar != null)
                    {
                        // Keeps the hidden calendar in step; it is still null during the
                        // constructor's first assignment.
                        _tmpCalendar.SelectedDate = value;
                    }
                    OnPropertyChanged("SelectedBookingDate");
                }
            }
        }

        public List<DateTime> BlackOutDates
        {
            get { return _blackOutDates; }
            set
            {
                _blackOutDates = value;
                OnPropertyChanged("BlackOutDates");
            }
        }

        public bool ShowAllResources
        {
            get { return _showAllResources; }
            set
            {
                // There is no equality check: every assignment starts a fetch, of all resources
                // when true or of the checked ones when false.
                _showAllResources = value;
                if (_showAllResources)
                {
                    GetAllResourceTimes();
                }
                else
                {
                    GetSelectedResourceTimes();
                }
                OnPropertyChanged("ShowAllResources");
            }
        }

        public bool ShowReservedResources
        {
            get { return _showReservedResources; }
            set
            {
                if (_showReservedResources == value)
                {
                    return;
                }
                _showReservedResources = value;
                OnPropertyChanged("ShowReservedResources");
            }
        }


        public List<int> CheckedResourceIds
        {
            get { return _checkedResourceIds; }
            set
            {
                // A null value becomes an empty list, so later counts and lookups do not need null
                // checks.
                if (value == null)
                {
                    _checkedResourceIds = new List<int>();
                }
                else
                {
                    _checkedResourceIds = value;
                }
            }
        }

        // Base calendars.
        public List<ListBoxItem> BaseWeekdayList
        {
            get
            {
                // Built on first read and reused afterwards; the week variants use the SelectedDay
                // of that moment.
                if (_baseWeekdayList == null)
                {
                    _baseWeekdayList = _structureHelper.BuildWeekdays(_timeHelper, SelectedDay);
                }

                return _baseWeekdayList;
            }
            private set { _baseWeekdayList = value; }
        }

        public List<ListBoxItem> BaseWeekList
        {
            get
            {
                if (_baseWeekList == null)
                {
                    _baseWeekList = _structureHelper.BuildWeek(_timeHelper, SelectedDay);
                }

                return _baseWeekList;
            }
            private set { _baseWeekList = value; }
        }
        public List<ListBoxItem> BaseDayList
        {
            get
            {
                if (_baseDayList == null)
                {
                    _baseDayList = _structureHelper.BuildDay(_timeHelper);
                }

                return _baseDayList;
            }
            private set { _baseDayList = value; }
        }

        public List<ListBoxItem> BaseWeekdayListResource
        {
            get
            {
                if (_baseWeekdayListResource == null)
                {
                    _baseWeekdayListResource = _resourceHelper.BuildWeekdays(_timeHelper, SelectedDay);
                }

                return _baseWeekdayListResource;
            }

            private set { _baseWeekdayListResource = value; }
        }

        public List<ListBoxItem> BaseWeekListResource
        {
            get
            {
                if (_baseWeekListResource == null)
                {
                    _baseWeekListResource = _resourceHelper.BuildWeek(_timeHelper, SelectedDay);
                }

                return _baseWeekListResource;
            }

            private set { _baseWeekListResource = value; }
        }

        public List<ListBoxItem> BaseDayListResource
        {
            get
            {
                if (_baseDayListResource == null)
                {
                    _baseDayListResource = _resourceHelper.BuildDay(_timeHelper);
                }

                return _baseDayListResource;
            }

            private set { _baseDayListResource = value; }
        }

        /* Commands */

        public ICommand ResourceView
        {
            get
            {
                if (_resourceView == null)
                {
                    // Switching layout goes through the CalendarType setter, which persists the
                    // choice and forces ShowAllResources. SetListView then rebuilds with the
                    // current view type, and the scrollbar and resource headers are shown. Running
                    // the command again in the same layout does nothing.
                    _resourceView = new RelayCommand(param =>
                    {
                        if (CalendarType != BookingCalendarType.Resource)
                        {
                            CalendarType = BookingCalendarType.Resource;
                            SetListView(ListView);
                            ShowCalendarScrollbar = true;
                            ShowReservedResources = true;
                        }
                    });
                }
                return _resourceView;
            }
        }

        public ICommand NormalView
        {
            get
            {
                if (_normalView == null)
                {
                    // Reverse of ResourceView, except that ShowAllResources keeps its value.
                    _normalView = new RelayCommand(param =>
                    {
                        if (CalendarType != BookingCalendarType.Normal)
                        {
                            CalendarType = BookingCalendarType.Normal;
                            SetListView(ListView);
                            ShowCalendarScrollbar = false;
                            ShowReservedResources = false;
                        }
                    });
                }
                return _normalView;
            }
        }

        public ICommand DayView
        {
            get
            {
                if (_dayView == null)
                {
                    // The three view commands share SetListView, which persists the choice and
                    // rebuilds the title, grid, preview and highlight.
                    _dayView = new RelayCommand(param => SetListView(ListViewType.Day));
                }
                return _dayView;
            }
        }

        public ICommand WeekdayView
        {
            get
            {
                if (_weekdayView == null)
                {
                    _weekdayView = new RelayCommand(param =>
                    {
                        SetListView(ListViewType.Weekdays);
                    });
                }
                return _weekdayView;
            }
        }

        public ICommand WeekView
        {
            get
            {
                if (_weekView == null)
                {
                    _weekView = new RelayCommand(param => SetListView(ListViewType.Week));
                }
                return _weekView;
            }
        }

        public ICommand NextDay
        {
            get
            {
                if (_nextDay == null)
                {
                    // Steps one day in Day view and seven days in the multi-day views;
                    // MoveSelected decides how the booking date or range follows.
                    _nextDay = new RelayCommand(param => SetNextDay());
                }
                return _nextDay;
            }
        }

        public ICommand PreviousDay
        {
            get
            {
                if (_previousDay == null)
                {
                    _previousDay = new RelayCommand(param => SetPreviousDay());
                }
                return _previousDay;
            }
        }

        /// <summary>
        /// This setter raises no change notification; the grid is rebuilt through UpdateCalendars
        /// instead.
        /// </summary>
        public List<ResourceTime> ResourceTimes
        {
            get { return _resourceTimes; }
            set
            {
                if (_resourceTimes == value)
                {
                    return;
                }
                _resourceTimes = value;
            }
        }

        public DateTime[] BookingRange
        {
            get { return _bookingRange; }
            // Routes through SetBookingRange with the preview redrawn.
            set { SetBookingRange(value); }
        }

        /// <summary>
        /// Passing showNew as false lets a caller that writes the field times afterwards skip
        /// drawing a preview with stale times, as SetWeekViewSelectedDatesForReserve does.
        /// </summary>
        public void SetBookingRange(DateTime[] value, bool showNew = true)
        {

            DateTime[] prevValue = _bookingRange;
            _bookingRange = value;

            // A switch between a single day and a range is detected by comparing the old and new
            // lengths; the first assignment, with no previous range, skips this.
            if (_bookingRange != null && prevValue != null)
            {
                int previousRangeCount = prevValue.Count();
                UpdateSelectedDate(previousRangeCount, _bookingRange);
            }

            // Runs even when value is null; the form dates then fall back to SelectedBookingDate.
            SetSelectedDates(showNew);
        }

        public List<int> NewReserveHours
        {
            get { return _newReserveHours; }
            set
            {
                if (_newReserveHours == value)
                {
                    return;
                }
                _newReserveHours = value;
            }
        }

        public bool IsBookingStatusChosen
        {
            get
            {
                return _isBookingStatusChosen;
            }
            set
            {
                _isBookingStatusChosen = value;
                // Clearing the status removes the preview; the reset is queued on the UI
                // dispatcher, so it runs after the current call has finished.
                if (!value)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                        ResetNewReserve();
                    }));
                }
            }
        }

        /// <summary>
        /// Result of CheckDateIsValid; VerifyBooking reads it, and the preview uses it for its
        /// colour.
        /// </summary>
        public bool IsDatesValid { get; set; }

        /// <summary>
        /// Id of the booking being edited. ReservedDateIsValid and UpdateBlackOutDates skip its own
        /// times, and the grid draws it in history colours.
        /// </summary>
        public int HistoryBookingId { get; set; }

        #endregion

        #region public methods

        /// <summary>
        /// min and max are opening and closing times in minutes from midnight, so the defaults 480
        /// and 960 mean 08:00 to 16:00. A null availableResources is treated as empty.
        /// </summary>
        public AllBookingsViewModel(IDialogService service, Resource[] availableResources, int min = 480, int max = 960,
                int defaultBookingLength = 60, bool hasExternalService = false)
        {
            if (availableResources == null)
            {
                availableResources = new Resource[0];
            }

            // The field handlers are attached later, in InitializeTimeFormFields; these flags keep
            // them inert until setup ends.
            IgnoreEndPropertyChanged = IgnoreStartPropertChanged = true;
            _bookingHelper = new BookingHelper(service);
            _structureHelper = new BookingStructure(service);
            _resourceHelper = new ResourceStructure(service);
            ResourceRows = new Dictionary<int, int>();

            _service = service;
            _hasExternalService = hasExternalService;
            
            // Must run before anything that reads BookingResources, such as the CanCreateBooking
            // getter and the DisplayMode setter.
            CreateResourceSource(availableResources);

            // Minutes are split into an hour and a half-hour flag. min 510 gives StartHour 8 with
            // StartHourIsFull false (08:30), and max 990 gives EndHour 16 with EndHourIsFull false
            // (16:30). Any other minute value keeps only the whole hour.
            _timeHelper = new BookingTimeLimits
            {
                StartHour = min / 60,
                EndHour = max / 60,
                StartHourIsFull = min % 60 == 0,
                EndHourIsFull = max % 60 == 0
            };

            _isReserveListEnabled = true;

            CheckedResourceIds = new List<int>();
            _defaultBookingLength = defaultBookingLength;
            _selectedResourceIds = new List<int>();

            // StartDate and _tmpCalendar are still null here, so this only sets the day, the
            // display date and the title; InitializeTimeFormFields fills the form dates.
            SelectedBookingDate = DateTime.Today;

            _tmpCalendar = new System.Windows.Controls.Calendar();
            _background = new CalendarBackground(_tmpCalendar);

            BlackOutDates = new List<DateTime>();

            NewReserveHours = new List<int>();

            // The UpdateReserveTimes call inside runs before the stored list view and calendar
            // type are read. Its first grid is therefore built with Day and Normal and with no
            // fetched times.
            InitViewSettings();
            InitializeTimeFormFields();
            InitializeTimeSource(_timeHelper.StartHour, _timeHelper.EndHour);
            // From here on, changes to the field values are validated and previewed.
            IgnoreEndPropertyChanged = IgnoreStartPropertChanged = false;

            CanCreateBooking = false;
            // Status changes published through the mediator decide whether a booking can be
            // created.
            Mediator.Register("Lopputulos vaihdettu.", new Action<Status>(currentStatus =>
            {
                CanCreateBooking = Status.IsBooking(currentStatus);
            }));
        }
        /// <summary>
        /// Initializes view settings.
        /// </summary>
        private void InitViewSettings()
        {
            UpdateReserveTimes();
            InitListView();
            InitCalendarType();
        }

        private void InitListView()
        {
            // Unparseable or undefined stored values fall back to Day; the backing field is
            // written directly, so nothing is saved back while loading.
            int result = 0;
            int.TryParse(App.Settings.Get("booking_view_type"), out result);
            _listView = Enum.IsDefined(typeof(ListViewType), result) ? (ListViewType)result : ListViewType.Day;

            OnPropertyChanged("ListView");
        }

        private void InitCalendarType()
        {
            int result = 0;
            int.TryParse(App.Settings.Get("booking_calendar_type"), out result);
            // The calendar type uses the same fallback, to Normal; any non-Normal type shows the
            // scrollbar and the resource headers.
            _calendarType = Enum.IsDefined(typeof(BookingCalendarType), result) ? (BookingCalendarType)result : BookingCalendarType.Normal;
            OnPropertyChanged("CalendarType");
            bool typeResource = CalendarType != BookingCalendarType.Normal;
            ShowCalendarScrollbar = typeResource;
            ShowReservedResources = typeResource;
        }

        /// <summary>
        /// Initializes date time form fields.
        /// </summary>
        private void InitializeTimeFormFields()
        {
            #region starting time form

            // Both fields are required time fields on the booking target, and both start on the
            // selected booking date.
            var startField = new Field
            {
                Type = FieldType.Time,
                Target = TargetType.Booking,
                DateValue = SelectedBookingDate.HasValue ? SelectedBookingDate.Value : DateTime.MinValue,
                Name = "start_time",
                DisplayName = _service.Lang("lng_starttime", null),
                IsRequired = RequiredType.Required
            };

            StartDate = new DynamicFormViewModel(startField, _service);
            StartDate.PropertyChanged += StartDate_PropertyChanged;

            #endregion

            #region ending time form

            var endField = new Field
            {
                Type = FieldType.Time,
                Target = TargetType.Booking,
                DateValue = SelectedBookingDate.HasValue ? SelectedBookingDate.Value : DateTime.MinValue,
                Name = "end_time",
                DisplayName = _service.Lang("lng_endtime", null),
                IsRequired = RequiredType.Required
            };

            EndDate = new DynamicFormViewModel(endField, _service);
            EndDate.PropertyChanged += EndDate_PropertyChanged;
            #endregion

            DateTimes = new ObservableCollection<DynamicFormViewModel>();
            DateTimes.Add(StartDate);
            DateTimes.Add(EndDate);

            // Both fields are reset to today at 00:00, overriding the dates given in the Field
            // objects.
            StartDate.DateValue = EndDate.DateValue = DateTime.Today;

            StartDate.DateTimeMinuteValue = 
                StartDate.DateTimeHourValue =
                EndDate.DateTimeHourValue =
                EndDate.DateTimeMinuteValue = "00";
        }
        /// <summary>
        /// Initializes the time source of form fields.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        private void InitializeTimeSource(int start, int end)
        {
            // The hour choices are built from the start and end hours, and the same source
            // instances are shared by both fields.
            var hourSource = _bookingHelper.GetHourTimeSource(start, end);

            StartDate.TimeSource = hourSource;
            EndDate.TimeSource = hourSource;

            var minuteSource = _bookingHelper.GetMinuteTimeSource();

            StartDate.TimeMinuteSource = minuteSource;
            EndDate.TimeMinuteSource = minuteSource;
        }
        /// <summary>
        /// Initalizes available hours.
        /// </summary>
        /// <param name="hours"></param>
        /// <returns></returns>
        private List<int> InitializeAvailableHours(List<int> hours, int min, int max)
        {
            // Appends min up to max - 1 to the passed list and returns it; for 8 and 16 that is 8
            // through 15.
            for (int i = min; i < max; i++)
            {
                hours.Add(i);
            }
            return hours;
        }

        private void SaveCalendarType()
        {
            SaveSetting("booking_calendar_type", ((int)CalendarType).ToString("D"));
        }

        private void SaveListView()
        {
            SaveSetting("booking_view_type", ((int)ListView).ToString("D"));
        }

        private void SaveSetting(string key, string settingValue)
        {
            // The settings are cloned, changed and reassigned rather than changed in place, and
            // then stored with AddToCache.
            Settings settings = App.Settings.Clone();
            settings.Set(key, settingValue);
            App.Settings = settings;
            App.Settings.AddToCache(App.Database, App.API.Key);
        }

        /// <summary>
        /// Sets calendar dates.
        /// </summary>
        /// <param name="dates"></param>
        public void SetBookingDates(DateTime[] dates)
        {
            // dates must hold at least one entry, and the first is used as the day to show. The
            // date backing fields are written directly to avoid the setters' refetch, title and
            // form cascades; the BookingRange assignment then fills the form dates once.
            StartDate.PropertyChanged -= StartDate_PropertyChanged;
            EndDate.PropertyChanged -= EndDate_PropertyChanged;
            _displayDate = dates[0];
            _selectedBookingDate = dates[0];
            _selectedDay = dates[0];

            BookingRange = dates;

            // Tells the view which span to show as selected, from the first entry to the last.
            UpdateCalendarViewDateRange(dates[0], dates[dates.Length - 1]);
            EndDate.PropertyChanged += EndDate_PropertyChanged;
            StartDate.PropertyChanged += StartDate_PropertyChanged;
            SetSelectedDayTitle();
        }

        private void SetListView(ListViewType type)
        {
            // Persisted first, so every step after it reads the new view type.
            ListView = type;
            SetSelectedDayTitle();
            // Rebuilds the grid from the base grid of the new view, then redraws the preview and
            // the highlight on top of it.
            UpdateReserveTimes();
            ShowNewReserve();
            HighlightSelectedDay();
        }

        public bool BookingHasResources
        {
            get
            {
                // True when any resource is checked.
                return BookingResources.OfType<Resource>().FirstOrDefault(x => x.IsChecked) != null;
            }
        }

        public List<ListBoxItem> BaseList
        {
            get
            {
                var baseList = new List<ListBoxItem>();
                // Picks the cached base grid for the view and layout; an undefined view gives an
                // empty list.
                switch (ListView)
                {
                    case ListViewType.Day:
                        baseList = CalendarType == BookingCalendarType.Normal ? BaseDayList : BaseDayListResource;
                        break;
                    case ListViewType.Weekdays:
                        baseList = CalendarType == BookingCalendarType.Normal ? BaseWeekdayList : BaseWeekdayListResource;
                        break;
                    case ListViewType.Week:
                        baseList = CalendarType == BookingCalendarType.Normal ? BaseWeekList : BaseWeekListResource;
                        break;
                }
                return baseList;
            }
        }
        
        /// <summary>
        /// Moves current calendar range either forward or backwards by given amount of days.
        /// </summary>
        /// <param name="days">How many days calendar dates should be moved: positive value forward, negative backwards.</param>
        public void UpdateCurrentCalendarRange(int days = 0)
        {
            // BookingRange must hold at least one date. The loop finds the earliest and latest
            // dates and, when days is not zero, also shifts every date. For example, a
            // Monday-to-Wednesday range with days 7 becomes the next Monday to Wednesday, and the
            // view is told that span.
            var startDate = BookingRange[0].Date;
            var endDate = BookingRange[0].Date;

            List<DateTime> updatedRange = new List<DateTime>();

            foreach (DateTime date in BookingRange)
            {
                if (days != 0)
                {
                    updatedRange.Add(date.AddDays(days));
                }
                if (date < startDate)
                {
                    startDate = date;
                }
                else if (date > endDate)
                {
                    endDate = date;
                }
            }
            if (days != 0)
            {
                startDate = startDate.AddDays(days);
                endDate = endDate.AddDays(days);
                // The shifted range is written to the backing field, so the form dates and the
                // preview are not refreshed here.
                _bookingRange = updatedRange.ToArray();
            }
            UpdateCalendarViewDateRange(startDate, endDate);
        }

        public void UpdateCalendarViewDateRange(DateTime start, DateTime end)
        {
            // Does nothing when no AllBookingsView instance is returned.
            AllBookingsView bookingsView = AllBookingsView.GetDataInstance();
            if (bookingsView != null)
            {
                bookingsView.SetSelectedDates(start, end);
            }
        }

        private void UpdateSelectedDate(int oldRangeCount, DateTime[] newRange)
        {
            // When the range shrinks to one date, the grid is rebuilt explicitly if SelectedDay
            // already equals that date, because the SelectedDay setter returns early on an equal
            // value. The booking date then follows.
            if (oldRangeCount > 1 && newRange.Count() == 1)
            {
                if (SelectedDay.Equals(newRange[0]))
                {
                    UpdateReserveTimes();
                }
                SelectedBookingDate = newRange[0];
            }
            else if (oldRangeCount == 1 && newRange.Count() > 1)
            {
                // When a single date grows to a range, the grid gets the same explicit rebuild if
                // the first date is already selected.
                if (SelectedDay.Equals(newRange[0]))
                {
                    UpdateReserveTimes();
                }
            }
        }

        private void SetNextDay()
        {
            // Day view steps one day; the other views step a week.
            int offset = ListView == ListViewType.Day ? 1 : 7;
            MoveSelected(offset);
        }

        private void SetPreviousDay()
        {
            int offset = ListView == ListViewType.Day ? -1 : -7;
            MoveSelected(offset);
        }

        private void MoveSelected(int days)
        {
            // Nothing moves until a booking date exists.
            if (SelectedBookingDate.HasValue)
            {
                if (!SelectedDay.HasValue)
                {
                    SelectedDay = SelectedBookingDate.Value;
                }

                if (ListView == ListViewType.Day)
                {
                    SelectedDay = SelectedDay.Value.AddDays(days);
                }
                else
                {
                    DateTime date = SelectedDay.Value.AddDays(days);
                    // A week step into another month uses the path that skips the grid rebuild,
                    // because DisplayDate's setter then refetches and UpdateCalendars rebuilds the
                    // grid when the times arrive.
                    if (DisplayDate.Month != date.Month)
                    {
                        SetSelectedDayWithoutBookingUpdate(date);
                    }
                    else
                    {
                        SelectedDay = date;
                    }
                }

                // A single day moves the booking date with it; a multi-day range is shifted by the
                // same number of days, and the view is told the new span.
                if (!HasBookingRange())
                {
                    SelectedBookingDate = SelectedDay;
                }
                else
                {
                    UpdateCurrentCalendarRange(days);
                }
            }
        }

        private void SetSelectedDates(bool showNew = true)
        {
            // The fields are null until InitializeTimeFormFields runs, which is the case for the
            // constructor's first date assignment.
            if (StartDate == null || EndDate == null)
            {
                return;
            }

            // The handlers are detached so that the several writes below do not each trigger
            // validation and preview; they are attached again at the end.
            EndDate.PropertyChanged -= EndDate_PropertyChanged;
            StartDate.PropertyChanged -= StartDate_PropertyChanged;

            // With a multi-day range, the start and end dates become the earliest and latest range
            // dates.
            if (HasBookingRange())
            {
                var startDate = BookingRange[0].Date;
                var endDate = BookingRange[0].Date;
                foreach (DateTime date in BookingRange)
                {
                    if (date < startDate)
                    {
                        startDate = date;
                    }
                    else if (date > endDate)
                    {
                        endDate = date;
                    }
                }
                DateTime oldStart = StartDate.DateValue;
                DateTime oldEnd = EndDate.DateValue;
                // Times are rewritten only when a range date changes, so times the user chose for
                // the same range survive.
                if (!oldStart.Equals(startDate) || !oldEnd.Equals(endDate))
                {
                    // The normal layout covers whole days: the start is set to the opening hour
                    // and the end to the closing hour. When EndHour is 24, the end becomes 00:00
                    // on the day after the last range date.
                    if (CalendarType == BookingCalendarType.Normal)
                    {
                        StartDate.DateValue = startDate;
                        StartDate.DateTimeHourValue = _timeHelper.GetStartHourString();

                        EndDate.DateValue = endDate;
                        int endHour = _timeHelper.EndHour;
                        if (!_timeHelper.EndHourIsFull)
                        {
                            endHour++;
                            EndDate.DateTimeMinuteValue = "30";
                        }
                        if (_timeHelper.EndHour == 24)
                        {
                            EndDate.DateTimeHourValue = "00";
                            endDate = endDate.AddDays(1);
                            EndDate.DateValue = endDate;
                        }
                        else
                        {
                            EndDate.DateTimeHourValue = endHour < 10 ? "0" + endHour : endHour.ToString();
                        }
                    }
                    else
                    {
                        // The resource layout changes only the dates and keeps the chosen times.
                        StartDate.DateValue = startDate;
                        EndDate.DateValue = endDate;
                    }
                }
            }
            else if (SelectedBookingDate.HasValue)
            {
                // A previous full-day pick ending at 00:00 the next day is kept as a full day on
                // the new date.
                var oldEnd = EndDate.GetDateTimeValue();
                var oldStart = StartDate.GetDateTimeValue();
                if (oldEnd.Day - oldStart.Day == 1 && oldEnd.Hour == 0 && oldEnd.Minute == 0)
                {
                    StartDate.DateValue = SelectedBookingDate.Value.Date;
                    EndDate.DateValue = SelectedBookingDate.Value.Date.AddDays(1);
                }
                else
                {
                    StartDate.DateValue = SelectedBookingDate.Value.Date;
                    EndDate.DateValue = SelectedBookingDate.Value.Date;
                }
            }
            else
            {
                // With no range and no booking date, both form dates are cleared.
                StartDate.DateValue = EndDate.DateValue = DateTime.MinValue;
            }

            // Start and end are clamped into the opening hours, then IsDatesValid is recomputed
            // before the optional preview.
            CheckStartDate();
            CheckEndDate();
            CheckDateIsValid();
            if (showNew)
            {
                ShowNewReserve();
            }

            EndDate.PropertyChanged += EndDate_PropertyChanged;
            StartDate.PropertyChanged += StartDate_PropertyChanged;
        }

        public void SetCalenderBackground()
        {
            // Outside Month mode the background is cleared; in Month mode each black-out day gets
            // the status computed by IsDateFull, which reads ResourceTimes.
            _background.ClearDates();
            if (DisplayMode.Equals(CalendarMode.Month))
            {
                foreach (DateTime date in BlackOutDates)
                {
                    DayStatus status = IsDateFull(date);
                    _background.AddDate(date, status);
                }
            }
            BookingCalenderBackground = _background.GetBackground();
        }

        private DayStatus IsDateFull(DateTime date)
        {
            // Grouping by BookingId treats a booking on several resources as one; the first entry
            // with times gives the booking's span.
            var resourceTimeGroups = ResourceTimes
                .GroupBy(x => x.BookingId);

            List<int> hourList = new List<int>();
            // Opening hours are whole hours from StartHour up to, but not including, the grid's end
            // hour. With min 480 and max 960 that is 8..15, eight hours; a half-hour closing at
            // 16:30 adds hour 16.
            InitializeAvailableHours(hourList, _timeHelper.StartHour, _timeHelper.GetEndHour());
            // Kept so that an untouched day can be told from a partly booked one at the end.
            int firstHourCount = hourList.Count;
            bool hasSpecial = DayHasSpecialReserves(date);
            // The Special statuses are chosen when any booking with a description touches the day.
            DayStatus fullStatus = hasSpecial ? DayStatus.FullSpecial : DayStatus.Full;

            foreach (var time in resourceTimeGroups)
            {
                var reserveDate = time.FirstOrDefault(x => x.StartTime != null && x.EndTime != null);
                if (reserveDate != null)
                {
                    try
                    {
                        DateTime resStart = reserveDate.StartTime;
                        DateTime resEnd = reserveDate.EndTime;

                        // A booking that starts before this date and ends after it covers the day
                        // wholly.
                        if (resStart.Date < date.Date && resEnd.Date > date.Date)
                        {
                            return fullStatus;
                        }
                        List<int> removableHours = new List<int>();
                        if (resStart.Date <= date.Date && resEnd.Date >= date.Date)
                        {
                            // Removes the hours a booking occupies on this date: up to its end
                            // when it started earlier, from its start onward when it continues,
                            // otherwise from start to end. An end with minutes counts its own
                            // hour, so 10:00-12:30 on the same day removes 10, 11 and 12, leaving
                            // 8, 9, 13, 14 and 15 for a Partial result.
                            foreach (int hour in hourList)
                            {
                                if (resStart.Date < date.Date)
                                {
                                    if (resEnd.Hour > hour || (resEnd.Hour == hour && resEnd.Minute > 0))
                                    {
                                        removableHours.Add(hour);
                                    }
                                }
                                else if (resEnd.Date > date.Date)
                                {
                                    if (resStart.Hour <= hour)
                                    {
                                        removableHours.Add(hour);
                                    }
                                }
                                else
                                {
                                    if (resStart.Hour <= hour && (resEnd.Hour > hour || (resEnd.Hour == hour && resEnd.Minute > 0)))
                                    {
                                        removableHours.Add(hour);
                                    }
                                }
                            }
                        }

                        // The removal runs in a separate loop because hourList cannot change while
                        // it is being enumerated.
                        foreach (int removableHour in removableHours)
                        {
                            hourList.Remove(removableHour);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Stops as soon as no opening hour is left.
                    if (hourList.Count == 0)
                    {
                        return fullStatus;
                    }
                }
            }
            // No booking removed any hour.
            if (hourList.Count == firstHourCount)
            {
                return hasSpecial ? DayStatus.OutOfRangeSpecial : DayStatus.OutOfRange;
            }
            return hasSpecial ? DayStatus.PartialSpecial : DayStatus.Partial;
        }

        private bool DayHasSpecialReserves(DateTime date)
        {
            // A booking with a non-empty description counts when its start and end dates enclose
            // the date; the result selects the Special variants of DayStatus.
            var specialGroups = ResourceTimes
                .Where(x => !string.IsNullOrEmpty(x.BookingDescription))
                .GroupBy(x => x.BookingId);

            foreach (var time in specialGroups)
            {
                var reserveDate = time.FirstOrDefault(x => x.StartTime != null && x.EndTime != null);
                if (reserveDate != null)
                {
                    try
                    {
                        DateTime resStart = reserveDate.StartTime;
                        DateTime resEnd = reserveDate.EndTime;
                        if (resStart.Date <= date.Date && resEnd.Date >= date.Date &&
                            !string.IsNullOrEmpty(reserveDate.BookingDescription))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return false;
        }

        private List<ListBoxItem> RemoveOldReserve(List<ListBoxItem> items)
        {
            // Removes the preview items, which are identified by the string tag "new_reserve".
            items.RemoveAll(x => x.Tag != null && x.Tag is string && x.Tag.ToString().Equals("new_reserve"));

            return items;
        } 

        private List<FullDayReserve> RemoveOldFullDayReserve(List<FullDayReserve> fullItems)
        {
            // Only the first New item is removed; ShowNewReserve adds at most one.
            FullDayReserve fullReserveItem = fullItems.FirstOrDefault(x => x.Type == ReserveType.New);
            if (fullReserveItem != null)
            {
                fullItems.Remove(fullReserveItem);
            }
            return fullItems;
        }
        /// <summary>
        /// Sets new reserve back to starting state.
        /// </summary>
        private void ResetNewReserve()
        {
            // Queued by the IsBookingStatusChosen setter; when no lists have been built there is
            // nothing to reset.
            if (ReservedDates == null || FullReservedDates == null)
            {
                return;
            }

            // The end collapses onto the start, leaving a zero-length selection.
            EndDate.DateTimeHourValue = StartDate.DateTimeHourValue;
            EndDate.DateTimeMinuteValue = StartDate.DateTimeMinuteValue;
            EndDate.DateValue = StartDate.DateValue;

            // The lists are detached by setting them to null and assigned again after editing, so
            // bindings receive a change even though the same instances return.
            List<ListBoxItem> list = ReservedDates;
            ReservedDates = null;
            var fullItems = FullReservedDates;
            FullReservedDates = null;

            list = RemoveOldReserve(list);
            fullItems = RemoveOldFullDayReserve(fullItems);
            
            ReservedDates = list;
            FullReservedDates = fullItems;
        }

        /// <summary>
        /// Set by TimeSelected while it writes several field values, so that ShowNewReserve skips
        /// the intermediate states.
        /// </summary>
        public bool OngoingBookingParse { get; set; }

        private void ShowNewReserve()
        {
            // The setters that TimeSelected triggers therefore cannot draw an intermediate
            // preview; it draws once at the end.
            if (OngoingBookingParse)
            {
                return;
            }

            if (!IsBookingStatusChosen)
            {
                return;
            }

            // Without a built grid there is nowhere to draw.
            if (ReservedDates == null || ReservedDates.Count() <= 0)
            {
                return;
            }
                
            // Uses the same null-and-reassign pattern as ResetNewReserve; the old preview is
            // removed first, so at most one remains.
            List<ListBoxItem> items = ReservedDates;
            ReservedDates = null;
                
            var fullItems = FullReservedDates;
            FullReservedDates = null;

            items = RemoveOldReserve(items);
            fullItems = RemoveOldFullDayReserve(fullItems);

            if (SelectedDay.HasValue)
            {
                // Captured before drawing; it decides the preview colour.
                var isValid = IsDatesValid;
                try
                {
                    DateTime start = StartDate.GetDateTimeValue();
                    DateTime end = EndDate.GetDateTimeValue();
                    // The selected day runs from its midnight to the next one, which is the
                    // overlap window used in Day view.
                    DateTime selectedEnd = SelectedDay.Value.AddDays(1);
                    if (CalendarType == BookingCalendarType.Normal)
                    {
                        // In the normal layout, a same-day booking, or one ending at 00:00 the day
                        // after its start, goes into the grid; longer bookings go to the full-day
                        // strip with the checked resources' names. Day view draws it only when it
                        // overlaps the selected day.
                        if (start.Day == end.Day || ((end.Day - start.Day) == 1 && end.Hour == 0 && end.Minute == 0))
                        {
                            if (ListView == ListViewType.Day)
                            {
                                if (_bookingHelper.IsOverlappingStrict(start, end, SelectedDay.Value, selectedEnd))
                                {
                                    AddNewDayReserve(items, start, end, isValid);
                                }
                            }
                            else
                            {
                                AddNewWeekReserve(items, start, end, isValid);
                            }
                        }
                        else
                        {
                            List<Resource> resources = GetSelectedResources();
                            AddNewFullReserve(fullItems, start, end, string.Join(", ", resources));
                        }
                        
                    }
                    else
                    {
                        // In the resource layout, the resource helper places the preview using the
                        // checked resources and the rows recorded in ResourceRows.
                        List<Resource> resources = GetSelectedResources();
                        if (ListView == ListViewType.Day)
                        {
                            if (_bookingHelper.IsOverlappingStrict(start, end, SelectedDay.Value, selectedEnd))
                            {
                                _resourceHelper.CreateNewReserveDay(items, start, end, SelectedDay.Value, resources, _timeHelper, ResourceRows, isValid);
                            }
                        }
                        else
                        {
                            _resourceHelper.CreateNewReserveWeek(items, start, end, SelectedDay, resources, _timeHelper, ResourceRows, ListView, isValid);
                        }
                    }
                }
                catch 
                {
                }
            }

            // Also reached when reading the field values failed; the lists then return without a
            // preview.
            ReservedDates = items;
            FullReservedDates = fullItems;
        }

        private void AddNewFullReserve(List<FullDayReserve> fullItems, DateTime start, DateTime end, string resourceNames)
        {
            FullDayReserve newReserve = new FullDayReserve();
            newReserve.Time = _bookingHelper.GetBookingTimeText(start, end, false);
            newReserve.ToolTip = _bookingHelper.CreateFullReserveToolTip(newReserve, resourceNames);
            // Marked New so that RemoveOldFullDayReserve finds it next time.
            newReserve.Type = ReserveType.New;
            fullItems.Add(newReserve);
        }

        private void AddNewWeekReserve(List<ListBoxItem> items, DateTime start, DateTime end, bool isValid)
        {
            List<Resource> resources = GetSelectedResources();
            
            string timeText = _bookingHelper.GetBookingTimeText(start, end, false);
            string nameText = _bookingHelper.GetResourceToolTip(string.Join(", ", resources), false);
            string itemContent = timeText + nameText;

            TextBlock itemBlock = new TextBlock();
            itemBlock.Text = itemContent;
            itemBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            // Rows count half hours: row 1 plus 2 per hour, plus 1 from minute 30, so 09:30 lands
            // in row 20.
            int row = GetBookingStartingRow(start, true);
            int duration = _bookingHelper.GetBookingHalfHourDuration(SelectedDay, start, end, row);

            int cols = ListView == ListViewType.Week ? 7 : 5;
            // The grid's columns are split evenly among the 7 or 5 days, with truncation.
            int cellSpan = (int)((double)BookingConstants.RESERVE_LIST_COLUMNS / cols);

            int dayOfWeek = _bookingHelper.GetDayOfWeek(start);
            // A GetDayOfWeek result of 0 goes to the last block, 6; every other value moves down
            // by one, so day 1 takes block 0.
            dayOfWeek = dayOfWeek == 0 ? 6 : dayOfWeek - 1;

            // Columns start at 1, and each day's block begins at its index times the day width.
            int column = 1 + (dayOfWeek * cellSpan);

            Brush background = BookingConstants.GetNewReserveColor(isValid);
            ListBoxItem itemGrid = _bookingHelper.CreateDayItem(itemBlock, row, column, duration, cellSpan, background, Brushes.LightGray, 1,
                                                        HorizontalAlignment.Left, VerticalAlignment.Top);

            _bookingHelper.SetNewReserveProperties(itemGrid, isValid, timeText, resources);

            items.Add(itemGrid);
        }

        private void AddNewDayReserve(List<ListBoxItem> items, DateTime start, DateTime end, bool isValid)
        {
            List<Resource> resources = GetSelectedResources();

            string timeText = _bookingHelper.GetBookingTimeText(start, end, false);
            string nameText = _bookingHelper.GetResourceToolTip(string.Join(", ", resources), false);
            string itemContent = timeText + nameText;

            TextBlock itemBlock = new TextBlock();
            itemBlock.Text = itemContent;
            itemBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            int row = GetBookingStartingRow(start);
            int duration = _bookingHelper.GetBookingHalfHourDuration(SelectedDay, start, end, row);

            Brush background = BookingConstants.GetNewReserveColor(isValid);
            // The Day view preview spans the full width, from column 1 with a span of 336.
            ListBoxItem itemGrid = _bookingHelper.CreateDayItem(itemBlock, row, 1, duration, 336, background, Brushes.LightGray, 1,
                                                    HorizontalAlignment.Left, VerticalAlignment.Top);

            _bookingHelper.SetNewReserveProperties(itemGrid, isValid, timeText, resources);

            items.Add(itemGrid);
        }

        private bool ReservedDateIsValid(DateTime newStart, DateTime newEnd)
        {
            DateTime start = DateTime.MinValue, end = DateTime.MinValue;
            foreach (ResourceTime time in ResourceTimes)
            {
                // The edited booking cannot conflict with itself.
                if (time.BookingId == HistoryBookingId)
                {
                    continue;
                }
                // When all resources are fetched, only bookings of checked resources can conflict;
                // otherwise only checked resources were fetched in the first place.
                if (ShowAllResources && !resourceIsSelected(time.ResourceId))
                {
                    continue;
                }
                start = time.StartTime;
                end = time.EndTime;
                // The overlap test is half-open, so touching ends do not conflict. An existing
                // 10:00-11:00 and a new 11:00-12:00 give 10 < 12 but not 11 < 11, so the new one
                // is valid.
                if (start < newEnd &&
                    newStart < end)
                {
                    return false;
                }
            }

            return true;
        }

        private bool resourceIsSelected(int resourceId)
        {
            var resource = GetSelectedResources().FirstOrDefault(x => x.Id == resourceId);
            return resource != null;
        }

        private void UpdateBlackOutDates()
        {
            if (ResourceTimes != null && BlackOutDates != null)
            {
                // Rebuilt from scratch on each call, after which the background is redrawn from
                // it.
                BlackOutDates.Clear();
                var resourceTimeGroups = ResourceTimes
                    .GroupBy(x => x.BookingId);

                if (resourceTimeGroups != null)
                {
                    foreach (var time in resourceTimeGroups)
                    {
                        ResourceTime reserveDate = time.FirstOrDefault(x => x.StartTime != null && x.EndTime != null);
                        if (reserveDate != null)
                        {
                            DateTime? resStart = reserveDate.StartTime;
                            DateTime? resEnd = reserveDate.EndTime;
                            if (resStart.HasValue && !resStart.Equals(DateTime.MinValue) &&
                                resEnd.HasValue && !resEnd.Equals(DateTime.MinValue))
                            {
                                // An end at exactly midnight does not occupy that day, so a
                                // booking from Monday 08:00 to Wednesday 00:00 blacks out Monday
                                // and Tuesday.
                                if (resEnd.Value.Hour == 0 && resEnd.Value.Minute == 0)
                                {
                                    resEnd = resEnd.Value.Date.AddDays(-1);
                                }
                                for (DateTime i = resStart.Value.Date; i <= resEnd.Value.Date; i = i.AddDays(1))
                                {
                                    if (!BlackOutDates.Contains(i) && reserveDate.BookingId != HistoryBookingId)
                                    {
                                        BlackOutDates.Add(i);
                                    }
                                }
                            }
                        }
                    }
                }

                SetCalenderBackground();
            }
        }

        private bool HasBookingRange()
        {
            // A single date does not count as a range.
            return (BookingRange != null && BookingRange.Count() > 1);
        }

        public void SetSelectedResources(List<Resource> source)
        {
            foreach (var resource in source)
            {
                // Only checks the matching resources and does not uncheck others; unknown ids are
                // skipped. The times are then refetched.
                var res = BookingResources.OfType<Resource>().FirstOrDefault(x => x.Id == resource.Id);
                if (res != null)
                {
                    res.IsChecked = true;
                }
            }
            UpdateTimesAndBlackOuts();
        }

        private void CreateResourceSource(Resource[] source)
        {
            // The default view wraps a new List, so later changes to the passed array are not
            // seen.
            _bookingResources = (ListCollectionView)CollectionViewSource.GetDefaultView(source.ToList<Resource>());
            _bookingResources.GroupDescriptions.Add(new PropertyGroupDescription("GroupName"));

            // A single available resource is checked automatically.
            if (_bookingResources.Count == 1)
            {
                BookingResources.OfType<Resource>().First().IsChecked = true;
            }
        }

        private void GetResourceTimes(bool fetchAll = false)
        {
            // Created on first use so the callback and the clear below have a list to work on.
            if (ResourceTimes == null)
            {
                ResourceTimes = new List<ResourceTime>();
            }
            var range = GetCalendarCurrentRange();
            if (range.HasValue)
            {
                // Get times for loaded dates.
                var start = range.Value.Key;
                var end = range.Value.Value;

                // With fetchAll, as ShowAllResources requests, every resource is asked for;
                // otherwise only the checked ones.
                var resourceIds = fetchAll ? BookingResources.OfType<Resource>().Select(x => x.Id).ToList() :
                    BookingResources.OfType<Resource>().Where(x => x.IsChecked).Select(x => x.Id).ToList();
                // With no resources, the times are cleared and the calendars redrawn directly
                // without calling the API, which also signals a pending verification through
                // UpdateCalendars.
                if (resourceIds.Count() == 0)
                {
                    ResourceTimes.Clear();
                    UpdateCalendars();
                    return;
                }

                List<int> chosenIds = new List<int>();

                foreach (int chosenId in resourceIds)
                {
                    chosenIds.Add(chosenId);
                }
                // The result comes back through UpdateFetchedResourceTimes. Without a calendar
                // range nothing is fetched and no callback follows.
                App.API.GetResourceTimes(chosenIds, start, end, UpdateFetchedResourceTimes, _hasExternalService);
            }
        }

        private void UpdateFetchedResourceTimes(List<ResourceTime> times)
        {
            // A null result keeps the previous times and skips the redraw, so a pending
            // VerifyBooking then times out.
            if (times != null)
            {
                ResourceTimes.Clear();
                foreach (var time in times)
                {
                    ResourceTimes.Add(time);
                }
                UpdateCalendars();
            }
        }

        protected override void OnDispose()
        {
            CleanUp();
        }

        public override void CleanUp()
        {
            // Marks the view model as no longer alive; OnDispose delegates here.
            IsAlive = false;
        }

        public List<Resource> GetSelectedResources()
        {
            return BookingResources.OfType<Resource>().Where(x => x.IsChecked).ToList();
        }

        public void SetStartValue(DateTime date)
        {
            // The handler is detached so that the three writes are not validated one by one; a
            // MinValue date leaves the field unchanged. Parts are zero-padded, so 9:05 becomes
            // "09" and "05".
            StartDate.PropertyChanged -= StartDate_PropertyChanged;
            if (!date.Equals(DateTime.MinValue))
            {
                try
                {
                    StartDate.DateValue = date;
                    string startHour = date.Hour >= 10 ? date.Hour.ToString() : "0" + date.Hour;
                    StartDate.DateTimeHourValue = startHour;
                    string minuteText = date.Minute >= 10 ? date.Minute.ToString() : "0" + date.Minute;
                    StartDate.DateTimeMinuteValue = minuteText;
                }
                catch (Exception)
                {
                    
                }
            }
            StartDate.PropertyChanged += StartDate_PropertyChanged;
        }

        public void SetEndValue(DateTime date)
        {
            // Works like SetStartValue, for the end field.
            EndDate.PropertyChanged -= EndDate_PropertyChanged;
            if (!date.Equals(DateTime.MinValue))
            {
                try
                {
                    EndDate.DateValue = date;
                    string endHour = date.Hour >= 10 ? date.Hour.ToString() : "0" + date.Hour;
                    EndDate.DateTimeHourValue = endHour;
                    string minuteText = date.Minute >= 10 ? date.Minute.ToString() : "0" + date.Minute;
                    EndDate.DateTimeMinuteValue = minuteText;
                }
                catch (Exception)
                {
                    
                }
            }
            EndDate.PropertyChanged += EndDate_PropertyChanged;
        }

        private void CheckDateIsValid()
        {
            try
            {
                DateTime start = StartDate.GetDateTimeValue();
                DateTime end = EndDate.GetDateTimeValue();
                // A zero-length selection is invalid.
                if (!start.Equals(end))
                {
                    bool isValid = ReservedDateIsValid(start, end);
                    // The hours are compared as parsed from the fields; minutes at the edges are
                    // handled by CheckStartDate and CheckEndDate. With StartHour 8, a start at
                    // 07:30 fails isAfterStart. An end at 00:00 parses to hour 0 and passes
                    // isBeforeEnd.
                    int startHour = int.Parse(StartDate.DateTimeHourValue);
                    int endHour = int.Parse(EndDate.DateTimeHourValue);
                    bool isAfterStart = startHour >= _timeHelper.StartHour;
                    bool isBeforeEnd = endHour <= _timeHelper.EndHour;
                    IsDatesValid = isValid && isAfterStart && isBeforeEnd && start < end;
                }
                else
                {
                    IsDatesValid = false;
                }
            }
            catch
            {
                // Unparseable or unset field values make the selection invalid.
                IsDatesValid = false;
            }
            // Makes WPF re-query command CanExecute after the validity change.
            CommandManager.InvalidateRequerySuggested();
        }

        public void VerifyBooking()
        {
            // The refetch runs on a new thread while this thread blocks for up to 5000 ms on
            // verifyEvent, which UpdateCalendars sets after running CheckDateIsValid.
            Thread verifyThread = new Thread(() => 
            {
                verifyActive = true;
                UpdateTimesAndBlackOuts();
            });
            // verifyEvent is a ManualResetEvent, so it is reset before each verification starts.
            verifyEvent.Reset();
            verifyThread.Start();
            bool state = verifyEvent.WaitOne(5000);
            verifyActive = false;
            // The result is Timeout when the event was not set in time; otherwise it follows
            // IsDatesValid.
            VerifyResults result = VerifyResults.Timeout;
            if (state)
            {
                result = IsDatesValid ? VerifyResults.Success : VerifyResults.Error;
            }
            OnVerifyEnded(result);
        }

        protected virtual void OnVerifyEnded(VerifyResults e)
        {
            // The delegate is copied into a local first, so a handler removed between the check
            // and the call cannot leave a null delegate.
            VerifyEndedEventHandler handler = VerifyEnded;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void UpdateCalendars()
        {
            // During verification the validity is computed right away on the calling thread,
            // before the UI update, so the waiting thread can read IsDatesValid.
            if (verifyActive)
            {
                CheckDateIsValid();
                verifyEvent.Set();
            }

            // Rebuilding the grid, the black-outs and the preview creates or changes WPF objects,
            // so this work is queued on the UI dispatcher; the method is reached from the fetch
            // callback and from VerifyBooking's worker thread.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                UpdateReserveTimes();
                UpdateBlackOutDates();
                CheckDateIsValid();
                ShowNewReserve();
            }));
        }

        void StartDate_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IgnoreStartPropertChanged)
            {
                return;
            }

            // Order matters: first keep the end date from falling before the start, then clamp the
            // start minute, then validate and preview.
            CheckEndAndStartDateDifferenceIsValid();
            CheckStartDate();
            // Validation needs a booking date and loaded times.
            if (SelectedBookingDate.HasValue && ResourceTimes != null)
            {
                StartDate.PropertyChanged -= StartDate_PropertyChanged;
                CheckDateIsValid();
                // Only hour or minute changes redraw the preview.
                if (e.PropertyName.Equals("DateTimeHourValue") || e.PropertyName.Equals("DateTimeMinuteValue"))
                {
                    ShowNewReserve();
                }
                StartDate.PropertyChanged += StartDate_PropertyChanged;
            }
        }

        void EndDate_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IgnoreEndPropertyChanged)
            {
                return;
            }

            // The handler is detached for the whole method so its own writes do not re-enter it,
            // and attached again at the end.
            EndDate.PropertyChanged -= EndDate_PropertyChanged;

            CheckEndDate();
            CheckEndAndStartDateDifferenceIsValid();
            if (SelectedBookingDate.HasValue && ResourceTimes != null)
            {

                CheckDateIsValid();
                if (e.PropertyName.Equals("DateTimeHourValue") || e.PropertyName.Equals("DateTimeMinuteValue"))
                {
                    DateTime value = EndDate.GetDateTimeValue();
                    // An end that lies on a day outside BookingRange with an hour other than "00"
                    // is a leftover next-day end from a midnight choice, so it moves back one day.
                    // Example: with a single-day range and the end at 00:00 on the next day,
                    // picking hour 17 makes the end 17:00 on the range day.
                    if (BookingRange != null && !BookingRange.Contains(value.Date) && !EndDate.DateTimeHourValue.Equals("00"))
                    {
                        // The handler is attached only around this write, so the date change runs
                        // once through this handler's checks and validation before it is detached
                        // again.
                        EndDate.PropertyChanged += EndDate_PropertyChanged;
                        EndDate.DateValue = EndDate.DateValue.AddDays(-1);
                        EndDate.PropertyChanged -= EndDate_PropertyChanged;
                    }
                    ShowNewReserve();
                }
            }

            EndDate.PropertyChanged += EndDate_PropertyChanged;
        }

        private List<int> GetNewSelectedResources()
        {
            List<Resource> selected = BookingResources.OfType<Resource>().Where(x => x.IsChecked).ToList();
            List<int> added = null;

            // More checked resources than recorded means one was added; otherwise one was removed
            // or nothing changed.
            if (selected.Count() > CheckedResourceIds.Count())
            {
                added = AddNewSelectedResource(selected);
            }
            else
            {
                RemoveUnselectedResource(selected);
            }


            return added;
        }

        private void RemoveUnselectedResource(List<Resource> chosen)
        {
            int removedId = 0;
            // Only the first recorded id that is no longer checked is handled per call, and its
            // fetched times are dropped; when none is found, Remove is called with 0.
            foreach (var id in CheckedResourceIds)
            {
                if (chosen.FirstOrDefault(x => x.Id == id) == null)
                {
                    removedId = id;
                    ResourceTimes.RemoveAll(x => x.ResourceId == removedId);
                    break;
                }
            }

            CheckedResourceIds.Remove(removedId);
        }

        private List<int> AddNewSelectedResource(List<Resource> chosen)
        {
            List<int> added = new List<int>();
            List<int> selected = new List<int>();
            // The recorded ids are rebuilt from the checked resources with positive ids; ids
            // missing from the previous record are returned as added, or null when there are none.
            foreach (var res in chosen)
            {
                if (res.Id > 0)
                {
                    if (CheckedResourceIds.FirstOrDefault(x => x == res.Id) == 0)
                    {
                        added.Add(res.Id);
                    }
                    selected.Add(res.Id);
                }
            }
            CheckedResourceIds = selected;

            if (added.Count() > 0)
            {
                return added;
            }
            return null;
        }

        private KeyValuePair<string, string>? GetCalendarCurrentRange()
        {
            KeyValuePair<string, string>? result = null;

            DateTime? useDay = null;

            // Uses the displayed month, or the booking date's month when no display date is set,
            // and returns nothing when neither exists.
            if (!DisplayDate.Equals(DateTime.MinValue))
            {
                useDay = DisplayDate;
            }
            else if (SelectedBookingDate.HasValue)
            {
                useDay = SelectedBookingDate.Value;
            }

            if (useDay.HasValue)
            {
                DateTime first = new DateTime(useDay.Value.Year, useDay.Value.Month, 1);
                // Starts at the week start returned by GetFirstDayOfWeek when that is earlier than
                // the first of the month.
                DateTime firstDisplayed = _bookingHelper.GetFirstDayOfWeek(first, true);

                DateTime lastDay = first.AddMonths(1).AddDays(-1);
                string startDate = DateTime.Compare(first, firstDisplayed) > 0 ? 
                    firstDisplayed.ToString("yyyy-MM-dd") : first.ToString("yyyy-MM-dd");
                // The end adds 8 - DayOfWeek to the month's last day: a last day on a Wednesday
                // (3) adds 5 and ends on the following Monday, while a Sunday (0) adds 8. Both
                // ends are "yyyy-MM-dd" strings.
                result = new KeyValuePair<string, string>(startDate,
                    lastDay.AddDays(8 - (int)lastDay.DayOfWeek).ToString("yyyy-MM-dd"));
            }
            return result;
        }

        /// <summary>
        /// Used on booking edit mode, when resource is selected/unselected.
        /// </summary>
        public void ResourceChecked()
        {
            if (ResourceTimes == null)
            {
                ResourceTimes = new List<ResourceTime>();
            }
            
            // Starts a fetch, then validates and previews with the times held now; the fetched
            // times are applied later by UpdateCalendars.
            if (ShowAllResources)
            {
                GetAllResourceTimes();
            }
            else
            {
                GetSelectedResourceTimes();
            }
            CheckDateIsValid();
            if (IsBookingStatusChosen)
            {
                ShowNewReserve();
            }
        }

        public void FullSingleDaySelected(int dayIndex)
        {
            if (ReservedDates == null)
            {
                return;
            }

            if (SelectedDay.HasValue && IsBookingStatusChosen)
            {
                // The field handlers are silenced while start and end are written part by part.
                IgnoreEndPropertyChanged = true;
                IgnoreStartPropertChanged = true;

                // Day numbers run with 0 taken as 7, and the day is found inside SelectedDay's
                // week: a SelectedDay numbered 3 with dayIndex 5 gives the day two days later.
                int currentDayOfWeek = _bookingHelper.GetDayOfWeek(SelectedDay.Value);
                currentDayOfWeek = currentDayOfWeek == 0 ? 7 : currentDayOfWeek;
                dayIndex = dayIndex == 0 ? 7 : dayIndex;

                DateTime start = SelectedDay.Value.AddDays(-currentDayOfWeek + dayIndex);

                StartDate.DateValue = start;
                StartDate.DateTimeHourValue = string.Format("{0:D2}", _timeHelper.StartHour);
                StartDate.DateTimeMinuteValue = _timeHelper.StartHourIsFull ? "00" : "30";

                // The selection covers opening to closing time; a day that closes at 24 ends at
                // 00:00 of the next day.
                if (_timeHelper.EndHour < 24)
                {
                    EndDate.DateValue = start;
                    EndDate.DateTimeHourValue = string.Format("{0:D2}", _timeHelper.EndHour);
                    EndDate.DateTimeMinuteValue = _timeHelper.EndHourIsFull ? "00" : "30";
                }
                else
                {
                    DateTime end = start.AddDays(1);
                    EndDate.DateValue = end;
                    EndDate.DateTimeHourValue = "00";
                    EndDate.DateTimeMinuteValue = "00";
                }

                SelectedDay = start;
                // The range is replaced by this single day directly in the backing field, without
                // going through SetSelectedDates.
                _bookingRange = new DateTime[1];
                BookingRange[0] = start;
                UpdateCalendarViewDateRange(start, start);
                IgnoreEndPropertyChanged = false;
                IgnoreStartPropertChanged = false;

                CheckDateIsValid();
                // The preview is drawn through the dispatcher after this method returns, using the
                // colour CheckDateIsValid has just set.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ShowNewReserve();
                }));
            }

        }

        /// <summary>
        /// min and max are the half-hour slot indexes of the clicked cells, so slot 16 is 08:00.
        /// dayIndexes are the clicked week columns and are empty in Day view. The call is ignored
        /// when there is no grid or no booking status.
        /// </summary>
        public void TimeSelected(int min, int max, List<int> dayIndexes)
        {
            if (ReservedDates == null)
            {
                return;
            }

            if (!IsBookingStatusChosen)
            {
                return;
            }

            IgnoreEndPropertyChanged = true;
            IgnoreStartPropertChanged = true;
            bool showNew = true;
            // While this flag is set, the setters triggered below skip their previews.
            OngoingBookingParse = true;
            if (dayIndexes != null && dayIndexes.Count > 0)
            {
                // Multi-day picks in the normal layout return false, so the full opening hours set
                // there are not overwritten by slot times.
                showNew = SetWeekViewSelectedDatesForReserve(dayIndexes);
            } else if (SelectedDay.HasValue)
            {
                // In Day view, or with no columns, the booking is placed on SelectedDay and the
                // range becomes that single day.
                StartDate.DateValue = EndDate.DateValue = SelectedDay.Value;
                DateTime day = SelectedDay.Value;
                _bookingRange = new DateTime[1];
                BookingRange[0] = day;
                UpdateCalendarViewDateRange(day, day);
                SelectedBookingDate = day;
            }
            if (showNew)
            {
                ParseTimesForNewReserve(min, max);
            }
                
            CheckDateIsValid();
            OngoingBookingParse = false;
            // Field corrections queued by CheckStartDate and CheckEndDate have the same priority
            // and were queued earlier, so they run first, while the Ignore flags are still set.
            // The flags are cleared after the final preview.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ShowNewReserve();
                IgnoreEndPropertyChanged = false;
                IgnoreStartPropertChanged = false;
            }));
        }

        public int ParseTagId(string tag)
        {
            // Tags have the form "prefix:id", and the id is the second part; a missing or
            // unparseable id gives 0.
            string[] cells = tag.Split(':');
            int parseResourceId = 0;
            if (cells.Count() > 1)
            {
                int.TryParse(cells[1], out parseResourceId);
            }
            return parseResourceId;
        }

        public bool CalendarResourceClicked(ListBoxItem resource)
        {
            bool selected = false;
            if (resource.Tag != null)
            {
                int resourceId = ParseTagId(resource.Tag.ToString());
                // Only positive ids are looked up, and an unknown id is logged. Returns the new
                // checked state, or false when nothing was toggled.
                if (resourceId > 0)
                {
                    var select = BookingResources.OfType<Resource>().FirstOrDefault(x => x.Id == resourceId);
                    if (select != null)
                    {
                        select.IsChecked = !select.IsChecked;
                        selected = select.IsChecked;
                        // Refresh rebuilds the collection view so it sees the changed IsChecked.
                        // Validation and preview are queued, and no refetch is made here.
                        BookingResources.Refresh();
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            CheckDateIsValid();
                            if (IsBookingStatusChosen)
                            {
                                ShowNewReserve();
                            }
                        }));
                    }
                    else
                    {
                        Log.Instance.WriteLog(
                            string.Format("Clicked resource not found (resource id: {0})", resourceId));
                    }
                }
            }
            return selected;
        }

        public void ResourcesSelected(List<int> resourceIds)
        {
            foreach (var resource in BookingResources.OfType<Resource>())
            {
                // Sets the checks to exactly the given ids.
                resource.IsChecked = resourceIds.Contains(resource.Id);
            }
            BookingResources.Refresh();
        }

        private bool SetWeekViewSelectedDatesForReserve(List<int> dayIndexes)
        {
            bool showNew = true;
            if (SelectedDay.HasValue)
            {
                // The current day and the column indexes use the same numbering, with 0 taken as
                // 7.
                int currentDayOfWeek = _bookingHelper.GetDayOfWeek(SelectedDay.Value);
                currentDayOfWeek = currentDayOfWeek == 0 ? 7 : currentDayOfWeek;

                // With one column, a multi-day range collapses to that single day, and the
                // selected day moves when either the column or the range changed.
                if (dayIndexes.Count < 2)
                {
                    int dayIndex = dayIndexes[0];
                    dayIndex = dayIndex == 0 ? 7 : dayIndex;

                    DateTime start = SelectedDay.Value;
                    DateTime selectedStart = start.AddDays(-currentDayOfWeek + dayIndex);

                    bool changed = false;
                    if (BookingRange != null && BookingRange.Count() > 1)
                    {
                        _bookingRange = new DateTime[1];
                        BookingRange[0] = selectedStart;
                        UpdateCalendarViewDateRange(selectedStart, selectedStart);
                        changed = true;
                    }
                    if (currentDayOfWeek != dayIndex || changed)
                    {
                        EndDate.DateValue = StartDate.DateValue = start = selectedStart;
                        SelectedDay = start;
                        if (!HasBookingRange())
                        {
                            SelectedBookingDate = SelectedDay;
                        }
                    }
                }
                else
                {
                    // With several columns, every clicked day joins the range while the earliest
                    // and latest are tracked.
                    int dayIndexStart = 0, dayIndexEnd = 0;
                    bool first = true;
                    List<DateTime> newRange = new List<DateTime>();
                    foreach (var dayIndex in dayIndexes)
                    {
                        int index = dayIndex > 0 ? dayIndex : 7;
                        newRange.Add(SelectedDay.Value.AddDays(-currentDayOfWeek + index));
                        if (first)
                        {
                            dayIndexStart = dayIndexEnd = index;
                            first = false;
                        }
                        else
                        {
                            if (index < dayIndexStart)
                            {
                                dayIndexStart = index;
                            }
                            if (index > dayIndexEnd)
                            {
                                dayIndexEnd = index;
                            }
                        }
                    }
                    DateTime start = SelectedDay.Value.AddDays(-currentDayOfWeek + dayIndexStart);
                    // With a closing hour of 24, the end moves to the next day, where the closing
                    // time reads 00:00.
                    int oneDayLowerLimit = _timeHelper.EndHour < 24 ? 0 : 1;
                    DateTime end = SelectedDay.Value.AddDays(-currentDayOfWeek + dayIndexEnd + oneDayLowerLimit);
                    StartDate.DateValue = start;
                    EndDate.DateValue = end;
                    // showNew is false because the times are written after this call.
                    SetBookingRange(newRange.ToArray(), false);
                    // The view shows a span from the start day over as many days as were clicked,
                    // so columns 2, 3 and 4 give day 2 to day 4.
                    UpdateCalendarViewDateRange(start, start.AddDays(newRange.Count - 1));
                    StartDate.DateTimeHourValue = string.Format("{0:D2}", _timeHelper.StartHour);
                    StartDate.DateTimeMinuteValue = _timeHelper.StartHourIsFull ? "00" : "30";
                    EndDate.DateTimeHourValue = string.Format("{0:D2}", _timeHelper.EndHour);
                    EndDate.DateTimeMinuteValue = _timeHelper.EndHourIsFull ? "00" : "30";

                    // Only the resource layout draws a slot-based preview afterwards; the normal
                    // layout keeps these full-day times.
                    showNew = CalendarType == BookingCalendarType.Resource;
                }
            }

            return showNew;
        }

        private void ParseTimesForNewReserve(int min, int max)
        {
            // The clicked last slot becomes an exclusive end, so slots 16 to 19 give max 20, which
            // is 08:00 to 10:00. A min of -1 means no slot and gives 00:00 to 00:00.
            max++;
            if (min == -1)
            {
                min = max = 0;
            }
            

            if (CalendarType == BookingCalendarType.Normal)
            {
                // The normal layout keeps slot selections within one day.
                if (!StartDate.DateValue.Equals(EndDate.DateValue))
                {
                    EndDate.DateValue = StartDate.DateValue;
                }
            }
            
            // A single clicked slot is widened to the default booking length: with 60 minutes,
            // halfCount is 2, so slot 16 becomes 08:00-09:00. The end is then clamped to the
            // closing time, a half-hour one included, unless the day runs to 24.
            if ((max - min) == 1)
            {
                int halfCount = (int)(_defaultBookingLength / 30.0);
                max = min + halfCount;

                if (max > (_timeHelper.EndHour * 2) && _timeHelper.EndHour < 24)
                {
                    max = (_timeHelper.EndHour) * 2;
                    if (!_timeHelper.EndHourIsFull)
                    {
                        max++;
                    }
                }
            }

            // Slots are halved to get hours; an odd remainder becomes ":30" below.
            int startHour = (int)(min / 2.0);
            int endHour = (int)(max / 2.0);
            
            // max 48 is midnight: it becomes 00:00 on the next day when the end minute already
            // reads "00" or the day opens after midnight. Beyond 48 the hour wraps into the next
            // day, so max 50 gives hour "01".
            if (max == 48 && (EndDate.DateTimeMinuteValue.Equals("00") || _timeHelper.StartHour > 0))
            {
                EndDate.DateTimeHourValue = "00";
                EndDate.DateTimeMinuteValue = "00";
                EndDate.DateValue = StartDate.DateValue.AddDays(1).Date;
            } else if (max >= 48)
            {
                int newHour = (int)(max / 2.0) - 24;
                EndDate.DateTimeHourValue = newHour < 10 ? "0" + newHour : newHour.ToString();

                EndDate.DateValue = StartDate.DateValue.AddDays(1).Date;
            }
            else
            {
                EndDate.DateTimeHourValue = endHour < 10 ? "0" + endHour : endHour.ToString();
            }

            StartDate.DateTimeHourValue = startHour < 10 ? "0" + startHour : startHour.ToString();

            // The end minute is set last; an odd max gives ":30", for example max 17 gives 08:30.
            EndDate.DateTimeMinuteValue = max % 2 == 0 ? "00" : "30";
            StartDate.DateTimeMinuteValue = min % 2 == 0 ? "00" : "30";

            // Both ends are clamped into the opening hours.
            CheckStartDate();
            CheckEndDate();
        }

        public void UpdateTimesAndBlackOuts()
        {
            // Entry point for refetching; the black-out dates are rebuilt when the fetched times
            // arrive through UpdateCalendars.
            if (ResourceTimes == null)
            {
                ResourceTimes = new List<ResourceTime>();
            }
            if (ShowAllResources)
            {
                GetAllResourceTimes();
            }
            else
            {
                GetSelectedResourceTimes();
            }
        }

        public int GetCalendarColumns()
        {
            return BookingConstants.RESERVE_LIST_COLUMNS;
        }

        private void HighlightSelectedDay()
        {
            if (SelectedDay.HasValue && ReservedDates != null)
            {
                var items = ReservedDates;
                ReservedDates = null;

                // The previous highlight item is removed before a new one is added.
                var previousHighlight = items.FirstOrDefault(x => x.Tag != null && x.Tag.Equals("highlight"));
                if (previousHighlight != null)
                {
                    items.Remove(previousHighlight);
                }


                if (ListView != ListViewType.Day)
                {
                    // Day view has no highlight, and the Weekdays view highlights only Monday to
                    // Friday.
                    if (ListView == ListViewType.Week || IsWeekDaySelected())
                    {
                        ListBoxItem newHighlight = null;
                        if (CalendarType == BookingCalendarType.Normal)
                        {
                            newHighlight = _bookingHelper.CreateHighlightDay(SelectedDay.Value, ListView);
                        }
                        else
                        {
                            newHighlight = _resourceHelper.CreateResourceHighLightDay(SelectedDay.Value, ListView, _timeHelper);
                        }
                        // Inserted at the front of the list, ahead of the booking items.
                        items.Insert(0, newHighlight);
                    }
                }
                ReservedDates = items;
            }
        }

        private bool IsWeekDaySelected()
        {

            if (SelectedDay.HasValue)
            {
                if (SelectedDay.Value.DayOfWeek != DayOfWeek.Saturday && SelectedDay.Value.DayOfWeek != DayOfWeek.Sunday)
                {
                    return true;
                }
            }
            return false;
        }

        private void GetSelectedResourceTimes()
        {
            GetResourceTimes();
        }

        public void GetAllResourceTimes()
        {
            GetResourceTimes(true);
        }

        private void SetSelectedDayTitle()
        {
            CultureInfo culture = _bookingHelper.GetCurrentCultureInfo();
            
            // Falls back to the booking date; with neither, the title is left as it is.
            DateTime date = DateTime.MinValue;

            if (SelectedDay.HasValue)
            {
                date = SelectedDay.Value;
            }
            else if (SelectedBookingDate.HasValue)
            {
                date = SelectedBookingDate.Value;
            }
            if (!date.Equals(DateTime.MinValue))
            {
                // The day number gives the start of the date's week. A date numbered 3 has its
                // startDay two days back; Weekdays ends on date + 2 and Week on date + 4. The
                // month-change flag lets the title show both months.
                int day = _bookingHelper.GetDayOfWeek(date);
                day = day == 0 ? 7 : day;
                // startDay is Monday of the date's week.
                DateTime startDay = date.AddDays(-day + 1);
                DateTime endDay = DateTime.MinValue;
                switch (ListView)
                {
                    case ListViewType.Day:
                        SelectedDateTitle = date.ToString("dd. MMMM yyyy", culture);
                        break;
                    case ListViewType.Weekdays:
                        endDay = date.AddDays(-day + 5);
                        bool monthChange = startDay.Month != endDay.Month;
                        SelectedDateTitle = _bookingHelper.GetMultipleDateTitle(monthChange, date, startDay, endDay);
                        break;
                    case ListViewType.Week:
                        endDay = date.AddDays(-day + 7);
                        bool monthChangeWeek = startDay.Month != endDay.Month;
                        SelectedDateTitle = _bookingHelper.GetMultipleDateTitle(monthChangeWeek, date, startDay, endDay);
                        break;
                }
            }
        }

        private void UpdateReserveTimes()
        {
            // The resource layout draws from all fetched times; the normal layout picks bookings
            // that touch the selected day, or its week in the multi-day views.
            if (CalendarType == BookingCalendarType.Resource)
            {
                BuildResourceReserveList(ResourceTimes);
            }
            else
            {
                List<ResourceTime> reserves = new List<ResourceTime>();

                DateTime? useDay = SelectedDay.HasValue ? SelectedDay : null;

                Dictionary<int, string> names = new Dictionary<int, string>();

                // Needs a selected day and fetched times; otherwise the grid is rebuilt empty from
                // the base grid.
                if (useDay.HasValue && ResourceTimes != null && ResourceTimes.Count() > 0)
                {
                    var resourcetimeGroups = ResourceTimes
                        .GroupBy(x => x.BookingId);

                    DateTime dayStart = DateTime.MinValue;
                    DateTime dayEnd = DateTime.MinValue;

                    if (ListView == ListViewType.Day)
                    {
                        dayStart = useDay.Value;
                        dayEnd = useDay.Value.AddDays(1);
                    }
                    else
                    {
                        dayStart = _bookingHelper.GetStartingWeekDay(useDay.Value);
                        dayEnd = _bookingHelper.GetEndingWeekDay(useDay.Value, true);
                    }

                    foreach (var time in resourcetimeGroups)
                    {
                        // The names of all resources in one booking are joined by newlines and
                        // kept by booking id, for text, tooltips and shading.
                        string[] resourceNames = time.Select(x => x.Name).ToArray<string>();
                        names.Add(time.Key, string.Join(Environment.NewLine, resourceNames));
                        var reserve = time.FirstOrDefault();
                        // The first entry of each booking is tested against the window.
                        if (reserve != null && _bookingHelper.IsDateInRange(dayStart, dayEnd, reserve.StartTime, reserve.EndTime))
                        {
                            reserves.Add(reserve);
                        }
                    }
                }
                if (reserves != null)
                {
                    SetReserveList(reserves, names);
                }
            }

            HighlightSelectedDay();
        }

        private void BuildResourceReserveList(List<ResourceTime> reserves)
        {
            // The grid starts from a copy of the base grid; this method needs SelectedDay to have
            // a value.
            ReservedDates = new List<ListBoxItem>(BaseList);
            var calendarRows = new List<ListBoxItem>();
               
            var reserveIdGroup = reserves
                .OrderBy(x => x.ResourceId)
                .GroupBy(x => x.ResourceId)
                .ToList();
            int i = 0;
                
            // Rows are numbered from 2, one per resource in view order, and recorded so that
            // bookings and previews can find their rows.
            ResourceRows = new Dictionary<int, int>();
            _resourceHelper.CreateResourceHeader(calendarRows, ListView);
            DateTime firstDay = _bookingHelper.GetFirstDayOfWeek(SelectedDay.Value, false);
            int cols = ListView == ListViewType.Week ? 7 : 5;
            // The week window runs from the first day of the week to cols days later.
            DateTime lastDay = firstDay.AddDays(cols);

            foreach (Resource resource in BookingResources.OfType<Resource>())
            {
                int parsedRow = i + 2;

                ResourceRows.Add(resource.Id, parsedRow);
                    
                calendarRows.Add(_resourceHelper.CreateResource(parsedRow, resource, ListView));

                ReservedDates.AddRange(_resourceHelper.CreateResourceRow(parsedRow, resource, ListView, _timeHelper));
    
                i++;
            }

            foreach (var nameGroup in reserveIdGroup)
            {
                ResourceTime res = nameGroup.FirstOrDefault();
                if (res == null)
                {
                    continue;
                }
                var resourceIdGroup = ResourceRows.FirstOrDefault(x => x.Key == res.ResourceId);
                // The default pair from FirstOrDefault has key 0, so bookings of resources without
                // a row are skipped.
                if (resourceIdGroup.Key <= 0)
                {
                    continue;
                }
                int parsedRowId = resourceIdGroup.Value;

                foreach (ResourceTime reserve in nameGroup)
                {
                    if (SelectedDay.HasValue)
                    {
                        if (ListView == ListViewType.Day)
                        {
                            // In Day view, bookings within the selected day's hours are drawn. In
                            // the multi-day views, bookings are drawn when they overlap the week
                            // window and lie inside the calendar's hours; a null item from the
                            // helper is skipped.
                            if (_bookingHelper.IsInDayRange(SelectedDay.Value, reserve.StartTime, reserve.EndTime, _timeHelper))
                            {
                                ReservedDates.Add(_resourceHelper.CreateBooking(SelectedDay, reserve, parsedRowId, _timeHelper, (reserve.BookingId == HistoryBookingId)));
                            }
                        }
                        else
                        {
                            if (_bookingHelper.IsOverlapping(reserve.StartTime, reserve.EndTime, firstDay, lastDay) && _resourceHelper.IsWithinCalendarRange(reserve, _timeHelper))
                            {
                                var weekItem = _resourceHelper.CreateBookingWeek(firstDay, lastDay, reserve, parsedRowId, _timeHelper, (reserve.BookingId == HistoryBookingId));
                                if (weekItem != null)
                                {
                                    ReservedDates.Add(weekItem);
                                }
                            }
                        }
                    }
                }
            }

            ReservedResources = calendarRows;
        }
        /// <summary>
        /// Sets reserve times.
        /// </summary>
        /// <param name="reserves">Existing reserve times.</param>
        /// <param name="names">Existing reserve times' resource names.</param>
        private void SetReserveList(List<ResourceTime> reserves, Dictionary<int, string> names)
        {
            // Sorted by start, so overlap columns are handed out in time order.
            reserves = reserves.OrderBy(x => x.StartTime).ToList();
            ReservedDates = null;
            var list = new List<ListBoxItem>(BaseList);
            var overlappedReserves = new List<OverlappedReserveItem>();
            FullReservedDates = null;

            var fullItems = new List<FullDayReserve>();
            bool hasReserve = true;

            int startMinutes = _timeHelper.GetStartRangeMinutes();
            int endMinutes = _timeHelper.GetEndRangeMinutes();

            var dayFullReserves = new List<ResourceTime>();
            var weekdayFullTimes = new List<ResourceTime>();

            foreach (ResourceTime reserve in reserves)
            {
                if (ListView == ListViewType.Day)
                {
                    // In Day view, a booking that fills the day's opening range goes to the
                    // full-day strip, and others within the day's range go to the grid.
                    if (SelectedDay.HasValue && reserve.IsFullDayReserve(SelectedDay.Value, startMinutes, endMinutes))
                    {
                        dayFullReserves.Add(reserve);
                        continue;
                    }
                    if (SelectedDay.HasValue && _bookingHelper.IsInDayRange(SelectedDay.Value, reserve.StartTime, reserve.EndTime, _timeHelper))
                    {
                        weekdayFullTimes.Add(reserve);
                    }
                }
                else
                {
                    DateTime resStart = reserve.StartTime.Date;
                    // In the multi-day views, bookings judged full-day by the strict test go to
                    // the strip. Others that fit their own start day go to the grid, with weekend
                    // days dropped in the Weekdays view.
                    if (reserve.IsFullDayReserveStrict(startMinutes, endMinutes))
                    {
                        dayFullReserves.Add(reserve);
                    }
                    else if (_bookingHelper.IsInDayRange(resStart, reserve.StartTime, reserve.EndTime, _timeHelper))
                    {
                        if (ListView == ListViewType.Week || ((resStart.DayOfWeek != DayOfWeek.Saturday && resStart.DayOfWeek != DayOfWeek.Sunday)))
                        {
                            weekdayFullTimes.Add(reserve);
                        }
                    }
                }
            }

            foreach (var reserve in dayFullReserves)
            {
                string resourceNames = names.FirstOrDefault(x => x.Key == reserve.BookingId).Value;
                bool containsSelected = ReserveContainsSelected(resourceNames);
                fullItems.Add(_bookingHelper.GetFullDayItem(reserve, resourceNames, HistoryBookingId, containsSelected));
            }

            // The z-index grows with start order, so in the week grid later bookings lie above
            // earlier ones.
            int zIndex = 1;

            foreach (var reserve in weekdayFullTimes)
            {
                string resourceNames = names.FirstOrDefault(x => x.Key == reserve.BookingId).Value;
                ListBoxItem item = null;
                if (ListView == ListViewType.Day)
                {
                    item = GetDayItem(weekdayFullTimes, overlappedReserves, reserve, resourceNames);
                }
                else
                {
                    item = GetWeekDayItem(weekdayFullTimes, overlappedReserves, reserve, resourceNames, zIndex);
                }
                if (item != null)
                {
                    list.Add(item);
                }
                zIndex++;
            }

            FullReservedDates = fullItems;
            ReservedDates = list;
            // hasReserve is true here, so the time cells are re-enabled after each rebuild.
            SetEnableReserveSelection(hasReserve);
        }

        public bool IsReserveListEnabled
        {
            get { return _isReserveListEnabled; }
            set { SetEnableReserveSelection(value); }
        }

        public void SetEnableReserveSelection(bool enabled)
        {

            _isReserveListEnabled = enabled;

            // Disables overlapping clicks.
            if (ReservedDates != null)
            {
                foreach (ListBoxItem item in ReservedDates)
                {
                    // Only items whose tag text contains "time" change.
                    if (item.Tag != null && item.Tag.ToString().Contains("time"))
                    {
                        item.IsEnabled = enabled;
                    }
                }
            }
        }

        private int GetBookingStartingRow(DateTime date, bool weekdayItem = false)
        {
            // Rows count half hours from 1. When the date's day of month differs from
            // SelectedDay's and weekdayItem is false, the row stays 1; otherwise 13:30 gives 1 +
            // 26 + 1 = 28.
            int startRow = 1;
            if ((SelectedDay.HasValue && SelectedDay.Value.Day == date.Day) || weekdayItem)
            {
                startRow = (date.Hour * 2) + startRow;
                if (date.Minute >= 30)
                {
                    startRow++;
                }
            }

            return startRow;
        }

        private ListBoxItem GetDayItem(List<ResourceTime> reserves, List<OverlappedReserveItem> previousOverlappedReserves,
            ResourceTime reserve, string resourceNames)
        {
            string itemContent = _bookingHelper.GetBookingText(reserve, resourceNames);
            int itemRow = GetBookingStartingRow(reserve.StartTime);
            int duration = _bookingHelper.GetBookingHalfHourDuration(SelectedDay, reserve.StartTime, reserve.EndTime, itemRow);

            // A booking with no visible length is logged and not drawn.
            if (duration < 1)
            {
                Log.Instance.WriteLog(string.Format("Failed to create calendar item: booking id {0}", reserve.BookingId));
                return null;
            }

            // Overlapping bookings share the width. Up to four split it evenly; with more than
            // four, each gets twice an even share, so six overlaps give a third each. The span is
            // kept at least 1.
            int overlapCount = _bookingHelper.GetOverlapCount(reserves, reserve);
            if (overlapCount == 0)
            {
                overlapCount++;
            }
            const int totalCellSpan = BookingConstants.RESERVE_LIST_COLUMNS;
            int cellSpan = totalCellSpan;
            if (overlapCount > 4)
            {
                cellSpan = (int)(totalCellSpan / (overlapCount / 2.0));
            }
            else if (overlapCount > 1)
            {
                cellSpan = totalCellSpan / overlapCount;
            }


            if (cellSpan < 1)
            {
                cellSpan = 1;
            }

            OverlappedReserveItem currentReserve = new OverlappedReserveItem();
            currentReserve.CellSpan = cellSpan;
            currentReserve.Reserve = reserve;
            // The helper works out the column from the earlier overlapping items, with 336 passed
            // as the total span.
            int itemColumn = _bookingHelper.GetStartingColumn(previousOverlappedReserves, currentReserve, overlapCount, 336);

            TextBlock itemBlock = new TextBlock();
            itemBlock.Text = itemContent;
            itemBlock.TextWrapping = TextWrapping.WrapWithOverflow;


            int themeSet = 1;

            Brush foregroundTime = Brushes.LightGray;
            // A booking with a description uses theme set 2 and an orange time line.
            if (!string.IsNullOrEmpty(reserve.BookingDescription))
            {
                themeSet = 2;
                foregroundTime = Brushes.DarkOrange;
            }

            Brush background = Brushes.Salmon;
            Brush foregroundText = Brushes.White;
            bool grey = false;
            // The edited booking uses history colours, and bookings with no checked resource are
            // greyed.
            if (reserve.BookingId == HistoryBookingId)
            {
                foregroundText = Brushes.Gray;
                BrushConverter brushConverter = new BrushConverter();
                foregroundTime = (Brush)brushConverter.ConvertFromString("#FFCECECE");
                background = _bookingHelper.GetGradientHistoryReserveBackground();
                grey = true;
            }
            else if (!ReserveContainsSelected(resourceNames))
            {
                BrushConverter brushConverter = new BrushConverter();
                foregroundText = Brushes.Gray;
                foregroundTime = (Brush)brushConverter.ConvertFromString("#FFCECECE");
                background = _bookingHelper.GetGradientReserveBackground();
                grey = true;
            }
            ListBoxItem itemGrid = _bookingHelper.CreateDayItem(itemBlock, itemRow, itemColumn, duration, cellSpan, background, foregroundTime, themeSet,
                HorizontalAlignment.Left, VerticalAlignment.Top, foregroundText, grey);
            
            // The z-index equals the column, so items further right lie above.
            itemGrid.SetValue(Grid.ZIndexProperty, itemColumn);

            // Existing bookings cannot be clicked; the tooltip shows the time and the resource
            // names.
            itemGrid.IsEnabled = false;
            itemGrid.ToolTip = _bookingHelper.GetBookingText(reserve, null);
            itemGrid.ToolTip += _bookingHelper.GetResourceToolTip(resourceNames, true);

            return itemGrid;
        }

        private ListBoxItem GetWeekDayItem(List<ResourceTime> reserves, List<OverlappedReserveItem> previousOverlappedReserves,
            ResourceTime reserve, string resourceNames, int zIndex)
        {

            string itemContent = _bookingHelper.GetBookingText(reserve, resourceNames);
            int itemRow = GetBookingStartingRow(reserve.StartTime, true);
            // Week rows come from the start time alone.
            int duration = _bookingHelper.GetBookingHalfHourDurationForWeekItem(reserve.StartTime, reserve.EndTime, itemRow);

            if (duration < 1)
            {
                Log.Instance.WriteLog(string.Format("Failed to create calendar item: booking id {0}", reserve.BookingId));
                return null;
            }

            int overlapCount = _bookingHelper.GetOverlapCount(reserves, reserve);
            if (overlapCount == 0)
            {
                overlapCount++;
            }

            double weekLength = ListView == ListViewType.Week ? 7.0 : 5.0;
            // The 336 grid columns are split per day, 48 each for 7 days and 67 for 5. With two
            // overlapping bookings, each gets 24 in a 7-day week.
            int totalCellSpan = (int)(336 / weekLength);

            int cellSpan = totalCellSpan / overlapCount;

            if (cellSpan < 1)
            {
                cellSpan = 1;
            }

            OverlappedReserveItem currentReserve = new OverlappedReserveItem();
            currentReserve.CellSpan = cellSpan;
            currentReserve.Reserve = reserve;
            int dayOfWeek = _bookingHelper.GetDayOfWeek(reserve.StartTime);
            // Uses the same mapping as AddNewWeekReserve: a GetDayOfWeek value of 5 gives block 4,
            // which starts at column 192 in the 7-day week.
            dayOfWeek = dayOfWeek <= 0 ? 6 : dayOfWeek - 1;
            
            int defaultWeekStart = dayOfWeek * totalCellSpan;
            int itemColumn = defaultWeekStart + _bookingHelper.GetStartingColumn(previousOverlappedReserves, currentReserve, overlapCount, totalCellSpan);
            // A column pushed past the day's block is narrowed to a span of 1.
            if ((itemColumn - defaultWeekStart) >= totalCellSpan)
            {
                cellSpan = 1;
            }

            TextBlock itemBlock = new TextBlock();
            itemBlock.Text = itemContent;
            itemBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            

            int themeSet = 1;

            Brush foregroundTime = Brushes.LightGray;
            if (!string.IsNullOrEmpty(reserve.BookingDescription))
            {
                themeSet = 2;
                foregroundTime = Brushes.DarkOrange;
            }

            Brush background = Brushes.Salmon;
            Brush foregroundText = Brushes.White;
            bool grey = false;
            if (reserve.BookingId == HistoryBookingId)
            {
                foregroundText = Brushes.Gray;
                BrushConverter brushConverter = new BrushConverter();
                foregroundTime = (Brush)brushConverter.ConvertFromString("#FFCECECE");
                background = _bookingHelper.GetGradientHistoryReserveBackground();
                grey = true;
            }
            else if (!ReserveContainsSelected(resourceNames))
            {
                BrushConverter brushConverter = new BrushConverter();
                foregroundText = Brushes.Gray;
                foregroundTime = (Brush)brushConverter.ConvertFromString("#FFCECECE");
                background = _bookingHelper.GetGradientReserveBackground();
                grey = true;
            }
            ListBoxItem itemGrid = _bookingHelper.CreateDayItem(itemBlock, itemRow, itemColumn, duration, cellSpan, background, foregroundTime, themeSet,
                HorizontalAlignment.Left, VerticalAlignment.Top, foregroundText, grey);
            
            itemGrid.SetValue(Grid.ZIndexProperty, zIndex);
            
            itemGrid.IsEnabled = false;
            itemGrid.ToolTip = _bookingHelper.GetBookingText(reserve, null);
            itemGrid.ToolTip += _bookingHelper.GetResourceToolTip(resourceNames, true);

            return itemGrid;
        }

        public bool ReserveContainsSelected(string resourceNames)
        {
            bool containsSelected = false;
            // When all resources are fetched, a booking counts if any checked resource's name
            // appears in the joined names; otherwise every fetched booking already concerns the
            // checked resources.
            if (ShowAllResources)
            {
                var resources = GetSelectedResources();
                foreach (Resource resource in resources)
                {
                    if (resourceNames.Contains(resource.Name))
                    {
                        containsSelected = true;
                        break;
                    }
                }
            }
            else
            {
                containsSelected = true;
            }

            return containsSelected;
        }

        public void ResetData()
        {
            // Unchecks all resources, clears the black-outs and returns to today.
            ResetSelectedResources();
            ResetSelectedDates();
        }

        private void ResetSelectedResources()
        {
            if (BookingHasResources)
            {
                foreach (Resource resource in BookingResources.OfType<Resource>())
                {
                    resource.IsChecked = false;
                }
            }

            // Deferred to the UI dispatcher.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                BlackOutDates.Clear();
                SetCalenderBackground();
            }));
        }

        private void ResetSelectedDates()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // DisplayDate is reset later on the dispatcher, while the booking date changes
                // now, and SelectedDay and DisplayDate follow it through the setters.
                DisplayDate = DateTime.Today;
            }));
            SelectedBookingDate = DateTime.Today;
        }

        private void CheckEndDate()
        {
            // "-1" marks an unset hour or minute. Without an end date, a missing part is copied
            // from the start, and the end takes the start's date.
            if (EndDate.DateValue.Equals(DateTime.MinValue))
            {
                if (!EndDate.DateTimeHourValue.Equals("-1") || !EndDate.DateTimeMinuteValue.Equals("-1"))
                {
                    if (!EndDate.DateTimeHourValue.Equals("-1") && EndDate.DateTimeMinuteValue.Equals("-1"))
                    {
                        EndDate.DateTimeMinuteValue = StartDate.DateTimeMinuteValue;
                    }
                    else if (EndDate.DateTimeHourValue.Equals("-1") && !EndDate.DateTimeMinuteValue.Equals("-1"))
                    {
                        EndDate.DateTimeHourValue = StartDate.DateTimeHourValue;
                    }
                    EndDate.DateValue = StartDate.DateValue;
                }
            }
            else
            {
                if (!EndDate.DateValue.Equals(DateTime.MinValue))
                {
                    // With an end date set, each unset part is copied from the start.
                    if (EndDate.DateTimeHourValue.Equals("-1") || EndDate.DateTimeMinuteValue.Equals("-1"))
                    {
                        if (EndDate.DateTimeHourValue.Equals("-1"))
                        {
                            EndDate.DateTimeHourValue = StartDate.DateTimeHourValue;
                        }
                        if (EndDate.DateTimeMinuteValue.Equals("-1"))
                        {
                            EndDate.DateTimeMinuteValue = StartDate.DateTimeMinuteValue;
                        }
                    }
                }
            }

            // Clamps the end to closing time. A whole closing hour forces minute "00" at that
            // hour; a half-hour closing moves anything past EndHour:30 back to it, so 17:00
            // becomes 16:30 for a 16:30 closing. The writes are queued on the dispatcher and take
            // effect after the current change.
            if (_timeHelper.EndHourIsFull)
            {
                string endHourString = _timeHelper.GetEndHourString();
                if (EndDate.DateTimeHourValue.Equals(endHourString) &&
                    !EndDate.DateTimeMinuteValue.Equals("00"))
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        EndDate.DateTimeMinuteValue = "00";
                    }));
                }
            }
            else
            {
                int endHour;
                if (int.TryParse(EndDate.DateTimeHourValue, out endHour))
                {
                    int endMinute = 0;
                    int.TryParse(EndDate.DateTimeMinuteValue, out endMinute);
                    if (endHour > _timeHelper.EndHour || (endHour == _timeHelper.EndHour && endMinute > 30))
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            EndDate.DateTimeHourValue = _timeHelper.GetEndHourString();
                            EndDate.DateTimeMinuteValue = "30";
                        }));
                    }
                }
            }
        }

        private void CheckStartDate()
        {
            string startHourString = _timeHelper.GetStartHourString();
            int startMinuteValue = 0;
            int.TryParse(StartDate.DateTimeMinuteValue, out startMinuteValue);
            // With a half-hour opening, a start at the opening hour with minutes below 30 moves to
            // ":30", so 08:00 becomes 08:30 when the day opens at 08:30. The write is queued like
            // the end clamp.
            if (StartDate.DateTimeHourValue == startHourString && startMinuteValue < 30 && !_timeHelper.StartHourIsFull)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    StartDate.DateTimeMinuteValue = "30";
                }));
            }
        }

        private void CheckEndAndStartDateDifferenceIsValid()
        {
            if (!EndDate.DateValue.Equals(DateTime.MinValue))
            {
                try
                {
                    DateTime endValue = EndDate.DateValue;
                    // An end date before the start date is moved up to the start date; when both
                    // dates are the same, the times are compared.
                    if (StartDate.DateValue > endValue)
                    {
                        EndDate.DateValue = StartDate.DateValue;
                    }
                    if (EndDate.DateValue.Equals(StartDate.DateValue))
                    {
                        CheckEndTimeIsValid();
                    }
                }
                catch
                {
                    
                }
            }
        }

        private void CheckEndTimeIsValid()
        {
            if (EndAndStartTimesIsSet())
            {
                try
                {
                    // The hour and minute strings are joined and parsed as one number, so "09"
                    // with "30" gives 930 and "10" with "00" gives 1000. When the start is later
                    // than the end, the end moves to the start through the dispatcher; parse
                    // errors leave the values unchanged.
                    int endDateValue = int.Parse(EndDate.DateTimeHourValue + EndDate.DateTimeMinuteValue);
                    int startDateValue = int.Parse(StartDate.DateTimeHourValue + StartDate.DateTimeMinuteValue);
                    if (startDateValue > endDateValue)
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            EndDate.DateTimeHourValue = StartDate.DateTimeHourValue;
                            EndDate.DateTimeMinuteValue = StartDate.DateTimeMinuteValue;
                        }));
                    }
                }
                catch
                {
                    
                }
            }
        }

        private bool EndAndStartTimesIsSet()
        {
            // True when the end hour, the end minute and the start hour are not "-1".
            return (!EndDate.DateTimeHourValue.Equals("-1") && !EndDate.DateTimeMinuteValue.Equals("-1") &&
                    !StartDate.DateTimeHourValue.Equals("-1") && !EndDate.DateTimeMinuteValue.Equals("-1"));

        }

        private void CheckDateTimeHourValues()
        {
            // Fills unset values. Dates come first: the start becomes today and the end takes the
            // start's date. Then a missing start hour becomes "00" and missing end parts copy the
            // start.
            CheckDateValues();

            if (StartDate.DateTimeHourValue.Equals("-1"))
            {
                StartDate.DateTimeHourValue = "00";
            }
            if (EndDate.DateTimeHourValue.Equals("-1"))
            {
                EndDate.DateTimeHourValue = StartDate.DateTimeHourValue;
            }
            if (EndDate.DateTimeMinuteValue.Equals("-1"))
            {
                EndDate.DateTimeMinuteValue = StartDate.DateTimeMinuteValue;
            }
        }

        private void CheckDateValues()
        {
            if (StartDate.DateValue.Equals(DateTime.MinValue))
            {
                StartDate.DateValue = DateTime.Today;
            }
            if (!StartDate.DateValue.Equals(DateTime.MinValue))
            {
                if (EndDate.DateValue.Equals(DateTime.MinValue))
                {
                    EndDate.DateValue = StartDate.DateValue;
                }
            }
        }

        #endregion
    }


    /// <summary>
    /// The integer values are saved by SaveListView and read back by InitListView, so renumbering
    /// changes how stored settings load.
    /// </summary>
    public enum ListViewType
    {
        Day = 0,
        Weekdays = 1,
        Week = 2
    }

    /// <summary>
    /// The same holds for the calendar type, through SaveCalendarType and InitCalendarType.
    /// </summary>
    public enum BookingCalendarType : int
    {
        Normal = 0,
        Resource = 1
    }
}
