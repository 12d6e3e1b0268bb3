/*
 * Backs a phone window's contact (task) list and call-request (redial) list for the active
 * campaign. Tasks come from the API, with a local cache as fallback. They are held in two
 * observable collections behind filtered, sorted collection views, and the selected item in each
 * list is tracked. The TaskChanging event tells listeners when a task fetch starts and when it
 * ends. Selection is blocked by AllowSelection and AllowRedialSelection while lists are rebuilt.
 * Mediator messages drive campaign switches, reloads and tasks reserved from popups; reserved
 * tasks wait in TaskReserve until RemoveActive finishes the current one.
 */
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.Telephony;
using ZENTATRO.HitCall.UI.Classes;
using ZENTATRO.HitCall.UI.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Reflection;
using System.Collections;
using System.Timers;
using ZENTATRO.HitCall.Database;
using Timer = System.Timers.Timer;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// Works in pairs with the parent PhoneWindowViewModel passed to the constructor, reading and
    /// setting its ActiveCampaign, ActiveTask, call history and permission flags. The dialog
    /// service supplies localized texts, popup checks and message windows.
    /// </summary>
    class AllTasksViewModel : ViewModelBase
    {
        private IDialogService _service;

        /// <summary>
        /// Ids of open-campaign tasks whose fetch came back null while still NotStarted or Waiting.
        /// AllOpenTasksCallBack adds them to the ids it deletes from the cache and the list, then
        /// empties this list. A campaign change also empties it.
        /// </summary>
        private List<int> _notFoundTaskIds = null;
        private PhoneWindowViewModel _parentPhoneWindow = null;
        /// <summary>
        /// Serializes CreateContact. A second caller waits, then finds selectedTask already set and
        /// gets that item back instead of creating a second empty contact.
        /// </summary>
        private object lockNewContactCreation = new object();
        /// <summary>
        /// getAllTasks and GetActiveTasks replace this with the cache thread's result.
        /// FetchOpenTasks instead clears it and loads into it in place, reporting progress.
        /// activeTasksCallback prefers its contents over the server list whenever it is non-empty,
        /// then clears it.
        /// </summary>
        private TaskList _cachedTasks = new TaskList();
        /// <summary>
        /// Created in the constructor with the database and API key. Task add, remove and update go
        /// through it. A campaign is re-stored by Remove followed by Add, which is how column and
        /// sorting choices are kept.
        /// </summary>
        private CacheControl cacheControl;
        /// <summary>
        /// Set only by the campaign-change mediator handler, and may be null there. GetTasks,
        /// SaveSortingColumn, GetSavedSorting and AddCustomAndDefaultListColumnOptions dereference
        /// it without a check, so that message must arrive before they run.
        /// </summary>
        private Campaign _campaign = null;

        /// <summary>
        /// Read by the campaign-change handler when TaskReserve holds a task of the same campaign.
        /// If true, the full list is loaded before the pending task is activated; if false, only
        /// the pending task is activated. HandlePendingTask and the resume-campaign branches reset
        /// it to false before switching campaign.
        /// </summary>
        public bool CampaignSwitchedFromDropdown = false;

        /// <summary>
        /// Filter typing delay time span in milliseconds.
        /// </summary>
        private const double _filterDelay = 500; 

        /// <summary>
        /// A <see cref="Timer"/> used for the filter delay.
        /// </summary>
        private Timer _filterRedialTimer;

        /// <summary>
        /// A <see cref="Timer"/> used for the filter delay.
        /// </summary>
        private Timer _filterTimer;


        /// <summary>
        /// Raised in pairs around a fetch: first with TaskFetched false and no task, then with
        /// TaskFetched true and the fetched task. The second task is null when the fetch failed or
        /// when the selection was cleared.
        /// </summary>
        public event EventHandler<TaskChangingEventArgs> TaskChanging;

        /// <summary>
        /// Every flag change here sits inside the subscriber check. Without subscribers,
        /// AllowSelection, CanNavigateContacts and AllowReload keep their values, and the
        /// SelectedTask setter's lock is not lifted by a finished fetch. The flags are set before
        /// the handlers run, so handlers already see the locked or unlocked state.
        /// </summary>
        protected virtual void OnTaskChanging(TaskChangingEventArgs e)
        {
            if (this.TaskChanging != null)
            {
                if (!e.TaskFetched)
                {
                    AllowSelection = false;
                    CanNavigateContacts = false;
                    this.TaskChanging(this, e);
                }
                else
                {
                    AllowSelection = true;
                    CanNavigateContacts = true;
                    AllowReload = true;
                    this.TaskChanging(this, e);
                }
                
            }
            
        }

        /// <summary>
        /// Picks which localized message replaces an empty list: loading, no items, or a load
        /// error. SetContactListText and SetRedialListText map each value to its own resource keys.
        /// </summary>
        public enum ListTextType
        {
            Loading,
            Empty,
            Error
        }

        private ListCollectionView _taskListColumns;
        /// <summary>
        /// Column chooser entries for the task list. FetchSavedTaskColumns builds this view over
        /// ListColumn items grouped by their Group property, and GetListColumnRealNames,
        /// SetNewIndexes and HandleTaskColumnToggle read it back.
        /// </summary>
        public ListCollectionView TaskListColumns
        {
            get 
            { 
                return _taskListColumns;
            }
            set
            {
                _taskListColumns = value;
                OnPropertyChanged("TaskListColumns");
            }
        }

        private ICollectionView _redialListColumns;
        /// <summary>
        /// The setter calls Refresh on the new value before notifying, so it must not be given
        /// null. FetchSavedRedialColumns assigns a ListCollectionView here and then adds the Group
        /// grouping.
        /// </summary>
        public ICollectionView RedialListColumns
        {
            get 
            { 
                return _redialListColumns;
            }
            set
            {
                _redialListColumns = value;
                _redialListColumns.Refresh();
                OnPropertyChanged("RedialListColumns");
            }
        }

        private ICollectionView _tasksView;
        /// <summary>
        /// Accepts null. RefreshTaskViewSource assigns null first so bindings are notified even
        /// when GetDefaultView then returns the same view instance. A non-null view is refreshed at
        /// once, so its filter and sort apply before listeners hear of it.
        /// </summary>
        public ICollectionView TasksView
        {
            get { return _tasksView; }
            set
            {
                _tasksView = value;
                if (_tasksView != null)
                {
                    _tasksView.Refresh();
                }
                OnPropertyChanged("TasksView");
            }
        }
        
        private ICollectionView _redialTasksView;
        /// <summary>
        /// Same pattern as TasksView. RefreshRedialViewSource nulls it and then sets the default
        /// view of _redialTasks again.
        /// </summary>
        public ICollectionView RedialTasksView
        {
            get { return _redialTasksView; }
            set
            {
                _redialTasksView = value;
                if (_redialTasksView != null)
                {
                    _redialTasksView.Refresh();
                }
                OnPropertyChanged("RedialTasksView");
            }
        }

        /// <summary>
        /// Backing list of the task view. AllOpenTasksCallBack and FetchOpenTasks can replace it
        /// with a new instance, and only RefreshTaskViewSource points TasksView at the replacement,
        /// so any later replacement needs that call as well.
        /// </summary>
        private ObservableCollection<ListTaskViewModel> _tasks;
        /// <summary>
        /// Backing list of the redial view. It can hold redials of several campaigns;
        /// FilterRedialsByCampaignAndType shows only those of the active campaign.
        /// </summary>
        private ObservableCollection<ListTaskViewModel> _redialTasks;
        private bool _showPublicCallRequests;
        /// <summary>
        /// Taken from the show_public_in_campaign_redial_list setting in the constructor. When
        /// false, FilterRedialsByCampaignAndType hides redials with UserId 0, and
        /// FetchSavedRedialColumns leaves redialtype out of the default layout. The setter
        /// refreshes the redial view so the change shows at once.
        /// </summary>
        public bool ShowPublicCallRequests
        {
            get { return _showPublicCallRequests; }
            set 
            { 
                _showPublicCallRequests = value;
                OnPropertyChanged("ShowPublicCallRequests");
                if (RedialTasksView != null)
                {
                    RedialTasksView.Refresh();
                }
            }
        }

        RelayCommand prevContact;
        /// <summary>
        /// Moves to the previous row through GetPrevTask, which moves the view's cursor;
        /// TasksView_CurrentChanged then turns that move into a SelectedTask change.
        /// </summary>
        public ICommand PrevContact
        {
            get
            {
                if (prevContact == null)
                {
                    prevContact = new RelayCommand(param =>
                    {
                        GetPrevTask();
                    });
                }
                return prevContact;
            }
        }

        RelayCommand nextContact;
        /// <summary>
        /// Same as PrevContact, using GetNextTask.
        /// </summary>
        public ICommand NextContact
        {
            get
            {
                if (nextContact == null)
                {
                    nextContact = new RelayCommand(param =>
                    {
                        GetNextTask();
                    });
                }
                return nextContact;
            }
        }

        private string _contactListText;
        /// <summary>
        /// ContactListText, ManualCallLinkText and ContactListEndText together form one sentence
        /// with a manual-call link in the middle. SetContactListText fills all three, and every
        /// path except the Empty one clears the last two.
        /// </summary>
        public string ContactListText
        {
            get
            {
                return _contactListText;
            }
            set
            {
                if (_contactListText == value)
                {
                    return;
                }

                _contactListText = value;
                OnPropertyChanged("ContactListText");
            }
        }

        private string _contactListEndText;
        public string ContactListEndText
        {
            get
            {
                return _contactListEndText;
            }
            set
            {
                if (_contactListEndText == value)
                {
                    return;
                }

                _contactListEndText = value;
                OnPropertyChanged("ContactListEndText");
            }
        }

        private string _manualCallLinkText;
        public string ManualCallLinkText
        {
            get
            {
                return _manualCallLinkText;
            }
            set
            {
                if (_manualCallLinkText == value)
                {
                    return;
                }

                _manualCallLinkText = value;
                OnPropertyChanged("ManualCallLinkText");
            }
        }
 	 
        private string _callRequestListText;
        /// <summary>
        /// Message shown in place of an empty redial list. It is set only through
        /// SetRedialListText, or cleared by the default case of SetContactListText.
        /// </summary>
        public string CallRequestListText
        {
            get
            {
                return _callRequestListText;
            }
            set
            {
                if (_callRequestListText == value)
                {
                    return;
                }

                _callRequestListText = value;
                OnPropertyChanged("CallRequestListText");
            }
        }

        private bool canCreateNewContact;
        public bool CanCreateNewContact
        {
            get
            {
                return canCreateNewContact;
            }
            set
            {
                canCreateNewContact = value;
                OnPropertyChanged("CanCreateNewContact");
            }
        }

        /// <summary>
        /// Set when HandleTaskColumnToggle changes the selectall entry itself. The next selectall
        /// command is then treated as an echo of that change: the flag is cleared and nothing else
        /// happens, so the other columns keep their state.
        /// </summary>
        private bool _checkAllColumnAutoChange = false;

        private RelayCommand _columnChecked;
        /// <summary>
        /// The command parameter is the column's real name, for example "phone" or "selectall". The
        /// three task-list commands here act on TaskListColumns, and the three redial commands
        /// below act on RedialListColumns.
        /// </summary>
        public ICommand ColumnChecked
        {
            get 
            { 
                if (_columnChecked == null)
                {
                    _columnChecked = new RelayCommand(param =>
                    {
                        HandleTaskColumnToggle(ListColumnType.TaskList, param, true);
                    });
                }
                return _columnChecked;
            }
        }

        private RelayCommand _columnUnchecked;
        public ICommand ColumnUnchecked
        {
            get 
            { 
                if (_columnUnchecked == null)
                {
                    _columnUnchecked = new RelayCommand(param =>
                    {
                        HandleTaskColumnToggle(ListColumnType.TaskList, param, false);
                    });
                }
                return _columnUnchecked;
            }
        }

        private RelayCommand _taskColumnsClosed;
        /// <summary>
        /// Runs when the task column chooser closes. It rebuilds the task view and then stores the
        /// ticked columns with their positions on the campaign through SaveCurrentListColumns.
        /// </summary>
        public ICommand TaskColumnsClosed
        {
            get 
            { 
                if (_taskColumnsClosed == null)
                {
                    _taskColumnsClosed = new RelayCommand(param =>
                    {
                        RegenerateTaskListColumns(true);
                    });
                }
                return _taskColumnsClosed;
            }
        }

        private RelayCommand _redialColumnChecked;
        public ICommand RedialColumnChecked
        {
            get 
            { 
                if (_redialColumnChecked == null)
                {
                    _redialColumnChecked = new RelayCommand(param =>
                    {
                        HandleTaskColumnToggle(ListColumnType.RedialList, param, true);
                    });
                }
                return _redialColumnChecked;
            }
        }

        private RelayCommand _redialColumnUnchecked;
        public ICommand RedialColumnUnchecked
        {
            get 
            { 
                if (_redialColumnUnchecked == null)
                {
                    _redialColumnUnchecked = new RelayCommand(param =>
                    {
                        HandleTaskColumnToggle(ListColumnType.RedialList, param, false);
                    });
                }
                return _redialColumnUnchecked;
            }
        }

        private RelayCommand _redialColumnsClosed;
        /// <summary>
        /// Redial counterpart of TaskColumnsClosed: it rebuilds the redial view and saves the
        /// ticked redial columns.
        /// </summary>
        public ICommand RedialColumnsClosed
        {
            get 
            { 
                if (_redialColumnsClosed == null)
                {
                    _redialColumnsClosed = new RelayCommand(param =>
                    {
                        RegenerateRedialListColumns(true);
                    });
                }
                return _redialColumnsClosed;
            }
        }

        RelayCommand createContact;
        /// <summary>
        /// Clears the selection and opens a new empty contact through CreateAndShowContact.
        /// </summary>
        public ICommand CreateNewContact
        {
            get
            {
                if (createContact == null)
                {
                    createContact = new RelayCommand(param =>
                    {
                        CreateAndShowContact();
                    });
                }
                return createContact;
            }
        }
        private bool canNavigateContacts;
        /// <summary>
        /// The getter also requires selectedTask to be non-null, so a true backing flag still reads
        /// false when nothing is selected. The setter notifies only when the backing flag changes,
        /// which is why SelectedRedialTask raises CanNavigateContacts itself after moving the
        /// selection.
        /// </summary>
        public bool CanNavigateContacts
        {
            get
            {
                return (canNavigateContacts && selectedTask != null);
            }
            set
            {
                if (canNavigateContacts == value)
                {
                    return;
                }

                canNavigateContacts = value;
                OnPropertyChanged("CanNavigateContacts");
            }
        }

        /// <summary>
        /// Fires every call_request_interval minutes and checks for redials due soon.
        /// RestartIcomingCallRequestTimer changes its interval, RemoveActive re-enables it, and
        /// CleanUp stops and disposes it.
        /// </summary>
        private Timer _checkIncomingCallRequestsTimer;
        private bool _allowReload;
        /// <summary>
        /// Guards against overlapping loads. GetTasks sets it to false when a load starts.
        /// setSelectedTaskAfterGetTasks and a finished fetch in OnTaskChanging set it back to true.
        /// HandlePendingTask and the call-history restore handler set it false to block loads.
        /// </summary>
        public bool AllowReload
        {
            get
            {
                return _allowReload;
            }
            set
            {
                _allowReload = value;
                OnPropertyChanged("AllowReload");
            }
        }

        private bool _allowSelection;
        /// <summary>
        /// While false, the SelectedTask setter drops changes and TasksView_CurrentChanged ignores
        /// cursor moves. Some code writes _allowSelection directly to open or close the lock for
        /// one assignment without raising PropertyChanged.
        /// </summary>
        public bool AllowSelection
        {
            get
            {
                return _allowSelection;
            }
            set
            {
                if (value == _allowSelection)
                {
                    return;
                }

                _allowSelection = value;
                OnPropertyChanged("AllowSelection");
            }
        }

        private GridLength _callListColumnHeight; 
        /// <summary>
        /// The setter raises no PropertyChanged. SetGridSplitterStartingPosition fills it in the
        /// constructor, and SaveColumnPositions reads it back after a splitter drag.
        /// </summary>
        public GridLength CallListColumnHeight
        {
            get { return _callListColumnHeight; }
            set { _callListColumnHeight = value; }
        }

        private GridLength _callRequestColumnHeight;

        public GridLength CallRequestColumnHeight
        {
            get { return _callRequestColumnHeight; }
            set { _callRequestColumnHeight = value; }
        }       

        /// <summary>
        /// Holds tasks reserved from popups while another task is active, plus the campaign to
        /// return to after a jump to another campaign. The constructor replaces this initial
        /// instance with a fresh one.
        /// </summary>
        public HitCall.UI.Classes.ReservedTasks TaskReserve = new Classes.ReservedTasks();
        /// <summary>
        /// Backing field of SelectedTask. The call-history restore handler and the Id checks in
        /// several methods use it directly, bypassing the setter's lock and fetch.
        /// </summary>
        public ListTaskViewModel selectedTask = null;
        /// <summary>
        /// -1 means no task-list selection, 0 the empty or manual contact, and a positive value the
        /// id of the selected task. List reloads keep the row with this id, and
        /// setSelectedTaskAfterGetTasks selects it again.
        /// </summary>
        private int _selectedTaskId;

        private bool _allowRedialSelection;
        public bool AllowRedialSelection
        {
            get
            {
                return _allowRedialSelection;
            }
            set
            {
                if (_allowRedialSelection == value)
                {
                    return;
                }
                _allowRedialSelection = value;
                OnPropertyChanged("AllowRedialSelection");
            }
        }

        /// <summary>
        /// Backing field of SelectedRedialTask. FetchRedialTask reads it when the fetch callback
        /// runs, not when the fetch started.
        /// </summary>
        public ListTaskViewModel selectedRedialTask = null;

        /// <summary>
        /// Returns original campaign if task was reserved to other campaign/makes a call from other campaign
        /// </summary>
        public Campaign ResumeCampaign
        {
            // TaskReserve keeps the campaign that was active before a jump to a reserved task of
            // another campaign. This looks it up with the current campaign's id and gives null
            // when no jump is recorded or no campaign is active.
            get
            {
                Campaign campaign = null;

                if (_parentPhoneWindow.ActiveCampaign != null)
                {
                    campaign = TaskReserve.TryGetOrigCampaign(_parentPhoneWindow.ActiveCampaign.Id);
                }

                return campaign;
            }
        } 

        /// <summary>
        /// Assigning selects a task-list item. A real task is fetched, an id 0 item is taken as it
        /// is, and null clears the selection. Each path raises TaskChanging.
        /// </summary>
        public ListTaskViewModel SelectedTask
        {
            get
            {
                return selectedTask;
            }

            set
            {

                    // Repeats and changes made while AllowSelection is false are ignored; the
                    // latter are logged with the task id. Any accepted change first sets
                    // AllowSelection false, and it stays false until OnTaskChanging reports a
                    // fetched task.
                    if (selectedTask == value || !_allowSelection)
                    {
                        if (!_allowSelection)
                        {
                            if (value == null)
                            {
                                App.Log.WriteLog("SelectedTask change to null discarded");
                            }
                            else
                            {
                                App.Log.WriteLog("SelectedTask change to " + value.Task.Id.ToString() + " discarded");
                            }
                        }
                        
                        return;
                    }
                    else
                    {
                        AllowSelection = false;
                    }

                    // Clearing records -1 and at once reports a finished fetch with no task.
                    // Through OnTaskChanging this also reopens selection.
                    if (value == null)
                    {
                        selectedTask = value;
                        _selectedTaskId = -1;
                        App.Log.WriteLog("selectedtask set to null");
                        OnPropertyChanged("SelectedTask");
                        OnTaskChanging(new TaskChangingEventArgs()
                        {
                            NewTask = null,
                            TaskFetched = true,
                        });
                    }
                    else
                    {
                        _selectedRedialTaskId = -1;
                        // Id 0 is the empty contact from CreateContact or a manual call. Nothing
                        // is fetched: the item leaves the reservation queue, the redial selection
                        // is cleared, and the fetch is reported finished straight away. A negative
                        // id matches neither branch, so selectedTask keeps its old value while the
                        // change is still announced.
                        if (value.Task.Id == 0)
                        {
                            selectedTask = value;
                            CheckPendingTask();
                            _selectedTaskId = 0;
                            SelectedRedialTask = null;
                            App.Log.WriteLog("selectedtask set to empty contact");
                            OnPropertyChanged("SelectedTask");
                            OnTaskChanging(new TaskChangingEventArgs()
                            {
                                NewTask = value.Task,
                                TaskFetched = true,
                            });
                        }
                        else if (value.Task.Id > 0)
                        {
                            // A real task leaves the reservation queue and becomes the view's
                            // current row, and the redial selection is dropped. TaskChanging with
                            // TaskFetched false then locks selection and navigation until the
                            // GetTask callback reports the result.
                            App.Log.WriteLog("selectedtask set to " + value.Task.Id);
                            selectedTask = value;
                            CheckPendingTask();

                            TasksView.MoveCurrentTo(selectedTask);
                            SelectedRedialTask = null;
                            OnTaskChanging(new TaskChangingEventArgs()
                            {
                                NewTask = null,
                                TaskFetched = false,
                            });
                            _selectedTaskId = value.Task.Id;
                            // The callback reports the result whatever it is. A null result in an
                            // open campaign, for a task still NotStarted or Waiting, records the
                            // id in _notFoundTaskIds so the next open-task load drops it. The id
                            // is taken from the captured value, so it is the requested task even
                            // if the selection has moved since.
                            value.GetTask(true, (Task) =>
                            {
                                OnTaskChanging(new TaskChangingEventArgs()
                                {
                                    NewTask = Task,
                                    TaskFetched = true,
                                });
                                if (Task != null)
                                {
                                    App.Log.WriteLog("GetTask-callback - changed successfully to " + Task.Id.ToString());
                                }
                                else
                                {
                                    App.Log.WriteLog("GetTask-callback - null response");
                                    if (_campaign.IsOpen)
                                    {
                                        if (value.Task.Status == Task.TaskStatus.NotStarted || value.Task.Status == Task.TaskStatus.Waiting)
                                        {
                                            _notFoundTaskIds.Add(value.Task.Id);
                                        }
                                    }
                                }
                            }, true);
                        }
                        OnPropertyChanged("SelectedTask");
                    }  
            }
        }

        /// <summary>
        /// Takes the newly selected task out of the reservation queue and clears its Reserved mark.
        /// selectedTask must already hold the new item.
        /// </summary>
        private void CheckPendingTask()
        {
            if (TaskReserve.HasTasks())
            {
                TaskReserve.Remove(selectedTask);
            }
            selectedTask.Reserved = false;
        }

        /// <summary>
        /// Redial counterpart of CheckPendingTask. selectedRedialTask must already hold the new
        /// item.
        /// </summary>
        private void TryRemoveSelectedRedialFromPending()
        {
            if (TaskReserve.HasTasks())
            {
                TaskReserve.Remove(selectedRedialTask);
            }
            selectedRedialTask.Reserved = false;
        }

        /// <summary>
        /// Assigning selects a redial. The task-list selection is cleared, and the redial is
        /// fetched unless SetTaskReserved already fetched it. Null clears only the redial side.
        /// </summary>
        public ListTaskViewModel SelectedRedialTask
        {
            get
            {
                return selectedRedialTask;
            }
            set
            {
                // Repeats and changes made while AllowRedialSelection is false are ignored,
                // without logging.
                if (selectedRedialTask == value || !AllowRedialSelection)
                {
                    return;
                }

                // Leaving a public redial (UserId 0) that is InProgress and has no queued request
                // calls ReleaseLockedTasks before the new selection is applied.
                if (selectedRedialTask != null)
                {
                    if (!App.API.RequestQueue.ResourceExists(selectedRedialTask.Task.Id) &&
                        selectedRedialTask.Task.Status == Task.TaskStatus.InProgress &&
                        selectedRedialTask.Task.UserId == 0)
                    {
                        App.API.ReleaseLockedTasks(null, null);
                    }
                }

                // To clear the task-list selection, the lock field is opened for just the
                // SelectedTask = null assignment and then closed again. The already-fetched path
                // below reopens it. On the fetch path, OnTaskChanging reopens it when
                // FetchRedialTask reports back.
                if (value != null)
                {
                    _selectedTaskId = -1;
                    selectedRedialTask = value;
                    TryRemoveSelectedRedialFromPending();
                    _allowSelection = true;
                    SelectedTask = null;
                    _allowSelection = false;
                    // TaskAlreadyFetched is set by SetTaskReserved's callback. The item is then
                    // published with the same mediator broadcast that CreateContact and
                    // SetNextPendingTask use, with no second fetch, and the early return skips the
                    // notifications at the end.
                    if (value.TaskAlreadyFetched)
                    {
                        OnPropertyChanged("SelectedRedialTask");
                        OnPropertyChanged("CanNavigateContacts");
                        _selectedRedialTaskId = value.Task.Id;
                        Mediator.NotifyColleagues<ListTaskViewModel>("Tehtävän kaikki tiedot haettu http-pyyntönä.", selectedRedialTask);
                        _allowSelection = true;
                        return;
                    }
                    else
                    {
                        OnTaskChanging(new TaskChangingEventArgs()
                        {
                            NewTask = null,
                            TaskFetched = false,
                        });
                        _selectedRedialTaskId = value.Task.Id;
                        FetchRedialTask();
                    }
                }
                else
                {
                    // Clearing the redial records -1 and leaves the task-list side untouched.
                    _selectedRedialTaskId = -1;
                    selectedRedialTask = value;
                }
                OnPropertyChanged("SelectedRedialTask");
                OnPropertyChanged("CanNavigateContacts");
            }
        }
        
        private int _selectedRedialTaskIdValue = 0;
        /// <summary>
        /// Storing a positive id also records the row index the view currently shows as selected.
        /// GetRedialTasks scrolls back to that index when a reload leaves no redial selected.
        /// Values of 0 or less leave the recorded index as it was.
        /// </summary>
        private int _selectedRedialTaskId
        {
            get
            {
                return _selectedRedialTaskIdValue;
            }
            set
            {
                if (value > 0)
                {
                    var instance = AllTasksView.GetDataInstance();
                    if (instance != null)
                    {
                        _lastSelectedRedialIndex = instance.GetSelectedRedialIndex();
                    }
                }
                _selectedRedialTaskIdValue = value;
            }
        }
        private int _lastSelectedRedialIndex = -1;


        /// <summary>
        /// Shows a raw message, such as server error text, and clears the link and tail parts so no
        /// manual-call link from an earlier Empty text remains.
        /// </summary>
        private void SetContactListText(string text)
        {
            this.ContactListText = text;
            this.ManualCallLinkText = this.ContactListEndText = String.Empty;
        }

        private void SetRedialListText(string text)
        {
            this.CallRequestListText = text;
        }

        /// <summary>
        /// For Empty, the localized text is split around "{0}". For example "No contacts, use {0}
        /// instead" gives "No contacts, use " as ContactListText, the lng_manualcalls text as the
        /// link, and " instead" as the tail. Text without "{0}" replaces only ContactListText, so
        /// the link and tail keep their earlier values. The default case applies only to values
        /// outside the three members and also clears the redial text.
        /// </summary>
        private void SetContactListText(ListTextType textType)
        {
            switch (textType)
            {
                case ListTextType.Empty:
                    string emptyText = _service.Lang("lng_nocontactsbutcallsenabled", null);
                    if (!emptyText.Contains("{0}"))
                    {
                        this.ContactListText = emptyText;
                        return;
                    }
                    string[] tmp = emptyText.Split(new string[] { "{0}" }, StringSplitOptions.None);
                    this.ContactListText = tmp[0];
                    this.ManualCallLinkText = _service.Lang("lng_manualcalls", null);
                    this.ContactListEndText = tmp.Count() > 1 ? tmp[1] : String.Empty;
                    return;
                case ListTextType.Loading:
                    this.ContactListText = _service.Lang("lng_loadingcontacts", null);
                    this.ManualCallLinkText = this.ContactListEndText = String.Empty;
                    return;
                case ListTextType.Error:
                    this.ContactListText = _service.Lang("lng_loadingerror", null);
                    this.ManualCallLinkText = this.ContactListEndText = String.Empty;
                    return;
                default:
                    this.ManualCallLinkText = this.ContactListEndText = String.Empty;
                    this.CallRequestListText = String.Empty;
                    return;
            }
        }

        /// <summary>
        /// Maps each ListTextType to one localized redial message. The default case applies only to
        /// undefined enum values.
        /// </summary>
        private void SetRedialListText(ListTextType textType)
        {
            switch (textType)
            {
                case ListTextType.Empty:
                    this.CallRequestListText = _service.Lang("lng_nocallrequests", null);
                    return;
                case ListTextType.Loading:
                    this.CallRequestListText = _service.Lang("lng_loadingcallrequests", null);
                    return;
                case ListTextType.Error:
                    this.CallRequestListText = _service.Lang("lng_callrequestloadingerror", null);
                    return;
                default:
                    this.CallRequestListText = String.Empty;
                    return;
            }
        }

        private string _filterString;
        private string _filterStringRedial;

        /// <summary>
        /// Each change restarts _filterTimer, so filtering runs once, 500 ms after typing stops,
        /// rather than on every keystroke.
        /// </summary>
        public string FilterString
        {
            get { return _filterString; }
            set { _filterString = value;
            OnPropertyChanged("FilterString");
            RequestListFiltering(_filterTimer);
            }
        }

        /// <summary>
        /// Same debounce for the redial list, using _filterRedialTimer.
        /// </summary>
        public string FilterStringRedial
        {
            get { return _filterStringRedial; }
            set { _filterStringRedial = value;
                OnPropertyChanged("FilterStringRedial");
                RequestListFiltering(_filterRedialTimer);
            }
        }
 

        /// <summary>
        /// Stop followed by Start resets the countdown to the full interval. After CleanUp the
        /// timers are null, so this does nothing.
        /// </summary>
        private void RequestListFiltering(Timer timer)
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Start();
            }
        }
        
        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so FilterTasks marshals the
        /// refresh to the dispatcher. Stopping here makes each Elapsed run only once per burst of
        /// typing.
        /// </summary>
        private void _filterRedialTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _filterRedialTimer.Stop();
            FilterTasks(RedialTasksView);
        }

        private void _filterTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _filterTimer.Stop();
            FilterTasks(TasksView);
        }
        
        /// <summary>
        /// Refreshing can move a view's current item. While AllowSelection is false,
        /// TasksView_CurrentChanged returns early, so a task-list refresh never changes
        /// SelectedTask. A null view is skipped.
        /// </summary>
        private void FilterTasks(ICollectionView view)
        {
            bool prevAllowSelection = AllowSelection;
            AllowSelection = false;

            // The refresh runs on the dispatcher before AllowSelection is restored, so the lock
            // covers it.
            Application.Current.Dispatcher.Invoke(
                DispatcherPriority.Normal, new Action(() =>
                {
                    if (view != null)
                    {
                        view.Refresh();
                    }
                }));

            AllowSelection = prevAllowSelection;
        }

        /// <summary>
        /// Predicate installed on TasksView. It applies the text filter with the task-list columns.
        /// </summary>
        private bool FilterTaskList(object param)
        {
            return Filter(param, false);
        }

        /// <summary>
        /// The redial list can hold redials of other campaigns, so this keeps only those whose
        /// campaign matches the parent's active campaign. That campaign must then be non-null.
        /// Public redials (UserId 0) are hidden when ShowPublicCallRequests is false, and the text
        /// filter is applied last.
        /// </summary>
        private bool FilterRedialsByCampaignAndType(object param)
        {
            ListTaskViewModel tmp = param as ListTaskViewModel;
            if (tmp == null)
            {
                return false;
            }
            else if (tmp.Campaign == null || tmp.Campaign.Id != _parentPhoneWindow.ActiveCampaign.Id)
            {
                return false;
            }
            else if (!ShowPublicCallRequests && tmp.Task.UserId == 0)
            {
                return false;
            }


            return Filter(param, true);
        }

        /// <summary>
        /// Anything that is not a ListTaskViewModel is rejected, and an empty filter passes every
        /// item. Otherwise an item passes when some string property whose lower-cased name equals a
        /// column real name contains the filter text, compared in lower case. For example, "ann"
        /// matches ContactName "Joanna" through the "contactname" column. Every column option
        /// counts, ticked or not.
        /// </summary>
        public bool Filter(object obj, bool redial)
        {
            ListTaskViewModel tmp = obj as ListTaskViewModel;
            var filterString = redial ? _filterStringRedial : _filterString;

            if (tmp != null)
            {
                bool result = true;
                if (!string.IsNullOrEmpty(filterString))
                {
                    string lowercasedFilterString = filterString.ToLower();

                    // Reflection runs once per item on each refresh, and only string properties
                    // are compared.
                    PropertyInfo[] properties = tmp.GetType().GetProperties();

                    HitCall.UI.Classes.ListColumnType listColumnType =
                            redial ? HitCall.UI.Classes.ListColumnType.RedialList : HitCall.UI.Classes.ListColumnType.TaskList;

                    string[] columNames = GetListColumnRealNames(listColumnType);

                    foreach (PropertyInfo pi in properties)
                    {
                        if (pi.PropertyType == typeof(string) && columNames.Contains(pi.Name.ToLower()))
                        {
                            var propValue = pi.GetValue(tmp, null);
                            if (propValue != null && propValue.ToString().ToLower().Contains(lowercasedFilterString))
                            {
                                return true;
                            }
                        }
                    }

                    // Redials also match on DialAfter's ToString text, so date or time fragments
                    // in the current culture's format match too.
                    if (redial)
                    {
                        if (tmp.DialAfter.ToString().ToLower().Contains(lowercasedFilterString))
                        {
                            return true;
                        }
                    }

                    // RedialType is checked last. For redials, a match there passes; otherwise an
                    // item with a non-empty filter and no match is rejected.
                    if (redial && tmp.RedialType.ToLower().Contains(lowercasedFilterString))
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    result = true;
                }
                return result;
            }
            return false;
        }

        /// <summary>
        /// Disposal only runs CleanUp.
        /// </summary>
        protected override void OnDispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Stops and detaches both filter timers and sets them to null, so later typing does
        /// nothing. It also unhooks the view handlers and empties both lists. The call-request
        /// timer is stopped and disposed. Removing with new delegate instances works because
        /// delegates compare by target and method.
        /// </summary>
        public override void CleanUp()
        {
            if (_filterTimer != null)
            {
                _filterTimer.Enabled = false;
                _filterTimer.Elapsed -= new ElapsedEventHandler(_filterTimer_Elapsed);
                _filterTimer = null;
            }

            if (_filterRedialTimer != null)
            {
                _filterRedialTimer.Enabled = false;
                _filterRedialTimer.Elapsed -= new ElapsedEventHandler(_filterRedialTimer_Elapsed);
                _filterRedialTimer = null;
            }

            if (TasksView != null)
            {
                TasksView.CurrentChanged -= new EventHandler(TasksView_CurrentChanged);
            }
            RedialTasksView.CurrentChanged -= new EventHandler(RedialTasksView_CurrentChanged);

            Log.Instance.WriteLog("Clearing taskslists, cleanup");
            if (_tasks != null)
            {
                _tasks.Clear();
            }

            if (_redialTasks != null)
            {
                _redialTasks.Clear();
            }

            if (_checkIncomingCallRequestsTimer != null)
            {
                _checkIncomingCallRequestsTimer.Stop();
                _checkIncomingCallRequestsTimer.Elapsed -= new ElapsedEventHandler(CheckIncomingCallRequestsTimer_Elapsed);
                _checkIncomingCallRequestsTimer.Dispose();
            }

            IsAlive = false;
        }

        /// <summary>
        /// The backing fields are written directly, so the debounce timers do not start; each
        /// non-empty filter is cleared and its view refreshed at once. Selection stays locked
        /// across both refreshes and then gets its earlier value back.
        /// </summary>
        public void ClearSearchFilters()
        {
            bool prevAllowSelection = AllowSelection;
            AllowSelection = false;

            if (!String.IsNullOrEmpty(this.FilterString))
            {
                _filterString = string.Empty;
                OnPropertyChanged("FilterString");
                FilterTasks(this.TasksView);
            }

            if (!String.IsNullOrEmpty(this.FilterStringRedial))
            {
                _filterStringRedial = string.Empty;
                OnPropertyChanged("FilterStringRedial");
                FilterTasks(this.RedialTasksView);
            }

            AllowSelection = prevAllowSelection;
        }

        /// <summary>
        /// Clears the saved sort on the campaign and re-stores the campaign through Remove and Add.
        /// GetSavedSorting will then reload from the database and, if nothing is found there, fall
        /// back to the view's current sort.
        /// </summary>
        public void ClearSortingColumn()
        {
            this.cacheControl.Remove(_campaign);
            _campaign.SortedColumn = null;
            this.cacheControl.Add(_campaign);
        }

        /// <summary>
        /// Stores the sort column on the campaign and re-stores the campaign. GetSavedSorting
        /// returns this on later rebuilds of the task view.
        /// </summary>
        public void SaveSortingColumn(string column, ListSortDirection direction)
        {
            _campaign.SortedColumn = new SortColumn(column, direction);
            string json = JsonConvert.SerializeObject(_campaign);
            this.cacheControl.Remove(_campaign);
            this.cacheControl.Add(_campaign);
        }

        /// <summary>
        /// Keeps the first sort description, rebuilds the redial view over _redialTasks, and
        /// attaches the handler and filter again. It then restores the sort and tells the view
        /// which column is sorted.
        /// </summary>
        private void RefreshRedialViewSource()
        {
            SortDescription currentSorting = GetCurrentSorting(RedialTasksView);
            RedialTasksView = null;

            RedialTasksView = CollectionViewSource.GetDefaultView(_redialTasks);
            RedialTasksView.CurrentChanged += RedialTasksView_CurrentChanged;
            RedialTasksView.Filter = FilterRedialsByCampaignAndType;
            RestoreRedialSorting(currentSorting);
        }

        /// <summary>
        /// Runs synchronously on the dispatcher at Send priority, so it is safe to call from API
        /// callback threads. The sort comes from the campaign's saved value, or from the current
        /// view when none is saved. With nothing selected on either list and no active task,
        /// selection is opened and the first task chosen (null on an empty list). Otherwise the
        /// cursor is moved back to the selected task.
        /// </summary>
        private void RefreshTaskViewSource(bool regenerateColumns = false)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                SortDescription currentSorting = GetSavedSorting();

                if (regenerateColumns)
                {
                    TasksView = null;
                }

                TasksView = CollectionViewSource.GetDefaultView(_tasks);
                TasksView.Filter = FilterTaskList;
                TasksView.CurrentChanged += new EventHandler(TasksView_CurrentChanged);
                RestoreContactSorting(currentSorting);

                if (SelectedTask == null && SelectedRedialTask == null && _selectedRedialTaskId <= 0 && _parentPhoneWindow.ActiveTask == null)
                {
                    AllowSelection = true;
                    SelectedTask = _tasks.FirstOrDefault();
                }
                else if(SelectedTask != null && SelectedRedialTask == null)
                {
                    TasksView.MoveCurrentTo(selectedTask);
                }
                
            }));
        }

        /// <summary>
        /// Only the first sort description is kept. With no sorting, the result is a default
        /// SortDescription whose PropertyName is null, and the restore methods read that as "leave
        /// unsorted".
        /// </summary>
        private SortDescription GetCurrentSorting(ICollectionView view)
        {
            SortDescription currentSorting = new SortDescription();
            if (view.SortDescriptions.Count > 0)
            {
                SortDescriptionCollection sortDescriptions = view.SortDescriptions;
                currentSorting = new SortDescription(sortDescriptions[0].PropertyName, sortDescriptions[0].Direction);
            }
            return currentSorting;
        }

        /// <summary>
        /// Replaces all sort descriptions with one and, when the view instance exists, marks that
        /// column as sorted in its header. An empty property name changes nothing.
        /// </summary>
        private void RestoreRedialSorting(SortDescription sorting)
        {
            if (!String.IsNullOrEmpty(sorting.PropertyName))
            {
                RedialTasksView.SortDescriptions.Clear();
                RedialTasksView.SortDescriptions.Add(new SortDescription(sorting.PropertyName, sorting.Direction));

                var instance = AllTasksView.GetDataInstance();
                if (instance != null)
                {
                    instance.SetRedialSortingColumn(sorting);
                }
            }
        }

        /// <summary>
        /// Task-list counterpart of RestoreRedialSorting.
        /// </summary>
        private void RestoreContactSorting(SortDescription sorting)
        {
            if (!String.IsNullOrEmpty(sorting.PropertyName))
            {
                TasksView.SortDescriptions.Clear();
                TasksView.SortDescriptions.Add(new SortDescription(sorting.PropertyName, sorting.Direction));

                var instance = AllTasksView.GetDataInstance();
                if (instance != null)
                {
                    instance.SetSortingColumn(sorting);
                }
            }
        }
        
        #region "CampaignytBackgroundFilling"

        /// <summary>
        /// Rebuilds the task view, and when saveColumns is set stores the ticked columns on the
        /// campaign.
        /// </summary>
        public void RegenerateTaskListColumns(bool saveColumns = false)
        {
            RefreshTaskViewSource(true);
            if (saveColumns)
            {
                SaveCurrentListColumns(ListColumnType.TaskList);
            }
        }

        /// <summary>
        /// Rebuilds the redial view, and when saveColumns is set stores the ticked redial columns.
        /// </summary>
        public void RegenerateRedialListColumns(bool saveColumns = false)
        {
            RefreshRedialViewSource();
            if (saveColumns)
            {
                SaveCurrentListColumns(ListColumnType.RedialList);
            }
        }

        /// <summary>
        /// Builds both column option lists for the current campaign: the fixed columns, then one
        /// column per contact field. A field's value (SelectedValue for select lists) is split on
        /// ':' and the second part taken, else the whole value, with underscores removed. For
        /// example "contact:first_name" becomes "firstname". Task-target fields add nothing, and
        /// "phone" is skipped because it is already a fixed column. Saved selections are then
        /// applied and both views rebuilt. Nothing happens without a campaign.
        /// </summary>
        public void InitializeListColumOptionsByCampaign()
        {
            if (_campaign != null)
            {
                List<ListColumn> taskColumns = new List<ListColumn>();
                List<ListColumn> redialColumns = new List<ListColumn>();
               
                AddCustomAndDefaultListColumnOptions(ListColumnType.TaskList, taskColumns);
                AddCustomAndDefaultListColumnOptions(ListColumnType.RedialList, redialColumns);
            
                foreach (Field field in _campaign.ContactFields)
                {
                    string columnRealName = string.Empty;

                    if (field.Target == TargetType.Contact || field.Target == TargetType.Task)
                    {
                        string value = string.Empty;
                        if (field.Type == FieldType.SelectList)
                        {
                            value = field.SelectedValue;
                        }
                        else
                        {
                            value = field.Value;
                        }
                        if (field.Target == TargetType.Contact)
                        {
                            string[] s = value.Split(':');
                            columnRealName = s.Count() > 1 ? s[1] : s[0];

                            columnRealName = columnRealName.Replace("_", "");

                            if (!columnRealName.Equals("phone"))
                            {
                                ListColumn taskColumn = new ListColumn(field.Name, columnRealName, "Columns");
                                ListColumn redialColumn = new ListColumn(field.Name, columnRealName, "Columns");
                                // Street address fields are flagged as links in both lists.
                                taskColumn.IsLink = field.Type == FieldType.StreetAddress;
                                redialColumn.IsLink = field.Type == FieldType.StreetAddress;
                                taskColumns.Add(taskColumn);
                                redialColumns.Add(redialColumn);
                            }

                        }
                    }
                }

                FetchSavedTaskColumns(taskColumns);
                FetchSavedRedialColumns(redialColumns);
                
                RegenerateTaskListColumns(false);
                RegenerateRedialListColumns(false);
            }
        }

        /// <summary>
        /// Adds the fixed options in display order, with "selectall" first in an empty group. The
        /// call-list name column appears only when the campaign shows call list names. Real names
        /// are lower case so they match Filter's lower-cased property names.
        /// </summary>
        private void AddCustomAndDefaultListColumnOptions(ListColumnType type, List<ListColumn> columns)
        {
            columns.Add(new ListColumn(_service.Lang("lng_selectall", null), "selectall", ""));
            string valuesGroup = "Columns";
            if (_campaign.ShowCallListNames)
            {
                columns.Add(new ListColumn(_service.Lang("lng_calllist", null), "calllistname", valuesGroup));
            }

            if (type == ListColumnType.TaskList)
            {
                columns.Add(new ListColumn(_service.Lang("lng_contact", null), "contactname", valuesGroup));
                columns.Add(new ListColumn(_service.Lang("lng_phone", null), "phone", valuesGroup));
                columns.Add(new ListColumn(_service.Lang("lng_lastevent", null), "lastevent", valuesGroup));
            }
            else
            {
                columns.Add(new ListColumn(_service.Lang("lng_outcome", null), "outcome", valuesGroup));
                columns.Add(new ListColumn(_service.Lang("lng_calltime", null), "dialafter", valuesGroup));
                columns.Add(new ListColumn(_service.Lang("lng_callrequesttype", null), "redialtype", valuesGroup));
                columns.Add(new ListColumn(_service.Lang("lng_contact", null), "contactname", valuesGroup));
                columns.Add(new ListColumn(_service.Lang("lng_phone", null), "phone", valuesGroup));
                columns.Add(new ListColumn(_service.Lang("lng_lastevent", null), "lasteventforredialview", valuesGroup));
            }
        }

        /// <summary>
        /// Saved redial columns come from the campaign object, or from the database when none are
        /// there. With no saved layout, a default is used, keyed by display position: outcome,
        /// dialafter, then redialtype only when public call requests are shown, then contactname,
        /// phone and lasteventforredialview.
        /// </summary>
        private void FetchSavedRedialColumns(List<ListColumn> redialColumns)
        {
            // Läytetään campaign-classan tallessa olevat  valuet, tai jos niitä ei ole tallessa niin haetaan tietokannasta.
            Dictionary<int, string> redialColumnValues = !Utils.IsEmptyDictionary(_campaign.RedialListColumns) ? _campaign.RedialListColumns : _campaign.LoadListColumns(App.Database, App.API.Key, "RedialListColumns");
            
            if (Utils.IsEmptyDictionary(redialColumnValues))
            {
                redialColumnValues = new Dictionary<int, string>() { { 1, "outcome" } };
                if (ShowPublicCallRequests)
                {
                    redialColumnValues.Add(2, "dialafter");
                    redialColumnValues.Add(3, "redialtype");
                    redialColumnValues.Add(4, "contactname");
                    redialColumnValues.Add(5, "phone");
                    redialColumnValues.Add(6, "lasteventforredialview");
                }
                else
                {
                    redialColumnValues.Add(2, "dialafter");
                    redialColumnValues.Add(3, "contactname");
                    redialColumnValues.Add(4, "phone");
                    redialColumnValues.Add(5, "lasteventforredialview");
                }
            }

            SelectSelectedColumns(redialColumns, redialColumnValues);
 
            RedialListColumns = new  ListCollectionView(redialColumns);
            RedialListColumns.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        }

        /// <summary>
        /// Task-list counterpart of FetchSavedRedialColumns. The default layout is contactname,
        /// phone and lastevent at positions 1 to 3, and the saved sort is applied once the column
        /// view exists.
        /// </summary>
        private void FetchSavedTaskColumns(List<ListColumn> columns)
        {
            if (_campaign != null)
            {
                Dictionary<int, string> taskColumnValues = !Utils.IsEmptyDictionary(_campaign.TaskListColumns) ? _campaign.TaskListColumns : _campaign.LoadListColumns(App.Database, App.API.Key, "TaskListColumns");

                if (Utils.IsEmptyDictionary(taskColumnValues))
                {
                    taskColumnValues = new Dictionary<int, string>() { { 1, "contactname" }, { 2, "phone" }, { 3, "lastevent" } };
                }

                SelectSelectedColumns(columns, taskColumnValues);

                TaskListColumns = new ListCollectionView(columns);
                TaskListColumns.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
                RestoreContactSorting(GetSavedSorting());
            }
        }

        /// <summary>
        /// Loads the sort from the database once and keeps it on the campaign. If none is stored,
        /// it uses the first sort description of the current task view, which must then be
        /// non-null.
        /// </summary>
        private SortDescription GetSavedSorting()
        {
            if (_campaign.SortedColumn == null)
            {
                _campaign.SortedColumn = _campaign.LoadSortColumn(App.Database, App.API.Key);
            }

            if (_campaign.SortedColumn == null)
            {
                // Jos uutta hakua ei löytynyt sqlitestä, niin haetaan viimeisin tallennettu
                return GetCurrentSorting(this.TasksView);
            }
            return new SortDescription(_campaign.SortedColumn.Column, _campaign.SortedColumn.Direction);
        }

        /// <summary>
        /// Gives each named column the position key from newValues. Names with no matching option
        /// are skipped.
        /// </summary>
        private void SetNewIndexes(ListColumnType type, Dictionary<int, string> newValues)
        {
            foreach (KeyValuePair<int, string> column in newValues)
            {
                ListColumn tmp = (type == ListColumnType.TaskList ? TaskListColumns.OfType<ListColumn>() : RedialListColumns.OfType<ListColumn>())
                        .FirstOrDefault(x => x.RealName.Equals(column.Value));

                if (tmp != null)
                {
                    tmp.DisplayIndex = column.Key;
                }

            }
           
        }

        /// <summary>
        /// With newValues given, those positions are stored and copied onto the column options.
        /// Otherwise the ticked columns are collected in the renumbered order from
        /// GetSelectedListColumns, including selectall when it is ticked; if two share a position,
        /// the first one is kept. The result is stored on the campaign under the list's key and the
        /// campaign is re-stored.
        /// </summary>
        public void SaveCurrentListColumns(ListColumnType type, Dictionary<int, string> newValues = null)
        {

            Dictionary<int, string> savingValues = new Dictionary<int, string>();
            if (!Utils.IsEmptyDictionary(newValues))
            {
                savingValues = newValues;
                SetNewIndexes(type, newValues);

            }
            else
            {
                foreach (ListColumn column in GetSelectedListColumns(type))
                {
                    if (column.IsSelected)
                    {
                        if(column.DisplayIndex != null)
                        {
                            if (!savingValues.ContainsKey(column.DisplayIndex.Value))
                            {
                                savingValues.Add(column.DisplayIndex.Value, column.RealName);
                            }
                        }
                    }
                }
            }

            if (type == ListColumnType.TaskList)
            {
                _campaign.TaskListColumns = savingValues;
            }
            else
            {
                _campaign.RedialListColumns = savingValues;
            }


            cacheControl.Remove(_campaign);
            cacheControl.Add(_campaign);  
        }

        /// <summary>
        /// Ticks each option whose real name is in the saved map and gives it the saved position.
        /// For example {1:"contactname", 2:"phone"} ticks those two at positions 1 and 2. Saved
        /// names with no matching option are ignored.
        /// </summary>
        private void SelectSelectedColumns(List<ListColumn> columns, Dictionary<int, string> selected)
        {
            foreach (KeyValuePair<int, string> selectedColumn in selected)
            {
                columns.Where(x => x.RealName.Equals(selectedColumn.Value)).ToList().ForEach(e =>
                {
                    e.IsSelected = true;
                    e.DisplayIndex = selectedColumn.Key;
                });
            }
        }
    
        #endregion

        /// <summary>
        /// The settings hold plain numbers, and "*" is added so the rows are star-sized
        /// proportions. For example "2" and "1" give 2* and 1*, two thirds of the height for the
        /// task list. A missing or invalid value is logged and the heights keep their defaults.
        /// </summary>
        private void SetGridSplitterStartingPosition()
        {           
            try
            {
                string taskListHeight = App.Settings.Get("call_list_height");
                string redialListHeight = App.Settings.Get("call_request_height");
                GridLengthConverter converter = new GridLengthConverter();
                CallListColumnHeight = (GridLength)converter.ConvertFrom(taskListHeight + "*");
                CallRequestColumnHeight = (GridLength)converter.ConvertFrom(redialListHeight + "*");
            }
            catch (Exception ex)
            {
                App.Log.WriteLog("failed to get TaskView GridSplitter position");
                App.Log.logException(ex);
            }
        }

        private RelayCommand gridDragCompleted;
        /// <summary>
        /// Raised when a splitter drag ends; it saves both row heights.
        /// </summary>
        public ICommand GridDragCompleted
        {
            get
            {
                if (gridDragCompleted == null)
                {
                    gridDragCompleted = new RelayCommand(param =>
                    {
                        SaveColumnPositions();
                    });
                }
                return gridDragCompleted;
            }
        }

        /// <summary>
        /// Only the numeric Value is stored, which is the star factor that
        /// SetGridSplitterStartingPosition turns back into "N*". The settings are cloned, changed,
        /// put back on App.Settings and then written to the cache.
        /// </summary>
        private void SaveColumnPositions()
        {
            try
            {
                string taskListHeight = CallListColumnHeight.Value.ToString();
                string redialListHeight = CallRequestColumnHeight.Value.ToString();
                Settings settings = App.Settings.Clone();
                settings.Set("call_list_height", taskListHeight);
                settings.Set("call_request_height", redialListHeight);
                App.Settings = settings;
                App.Settings.AddToCache(App.Database, App.API.Key);
            }
            catch (Exception ex)
            {
                App.Log.WriteLog("Failed to save TaskView GridSplitter position");
                App.Log.logException(ex);
            }

        }

        /// <summary>
        /// Order matters. The lists exist before the views are built, ShowPublicCallRequests is
        /// read before the redial view filter needs it, and the timers and texts are ready before
        /// CreateMediatorListeners lets messages reach the handlers. No campaign is known yet; the
        /// first campaign-change message supplies one.
        /// </summary>
        public AllTasksViewModel(IDialogService service, PhoneWindowViewModel parent) 
        {
            cacheControl = new CacheControl(App.Database, App.API.Key);
            _service = service;
            _parentPhoneWindow = parent;
            _notFoundTaskIds = new List<int>();
            _tasks = new ObservableCollection<ListTaskViewModel>();
            _redialTasks = new ObservableCollection<ListTaskViewModel>();
            SetGridSplitterStartingPosition();
            
            TaskReserve = new Classes.ReservedTasks();

            AllowReload = true;
            AllowSelection = true;
            AllowRedialSelection = true;

            CanCreateNewContact = true;

            TasksView = CollectionViewSource.GetDefaultView(_tasks);
            TasksView.Filter = FilterTaskList;
            TasksView.CurrentChanged += new EventHandler(TasksView_CurrentChanged);

            // At this point RedialTasksView is still null, so the setter's refresh is skipped.
            ShowPublicCallRequests = App.Settings.UsingSetting("show_public_in_campaign_redial_list", "1");

            RedialTasksView = CollectionViewSource.GetDefaultView(_redialTasks);
            RedialTasksView.CurrentChanged += new EventHandler(RedialTasksView_CurrentChanged);
            RedialTasksView.Filter = FilterRedialsByCampaignAndType;

            int callRequestInterval;
            if (!int.TryParse(App.Settings.Get("call_request_interval"), out callRequestInterval))
            {
                callRequestInterval = 5;
            }
            // The setting is read in minutes and converted to milliseconds; 5 gives 5*1000*60 =
            // 300000. If parsing fails, the default of 5 is kept. A Timer with interval 0 throws,
            // so the setting must hold a positive number.
            _checkIncomingCallRequestsTimer = new Timer(callRequestInterval * 1000 * 60);
            _checkIncomingCallRequestsTimer.Elapsed += new ElapsedEventHandler(CheckIncomingCallRequestsTimer_Elapsed);
            _checkIncomingCallRequestsTimer.Start();
            // Set so that the first load to finish opens the call-request popup when redials are
            // due soon.
            ShowCallRequestPopup = true;
            
            this.ContactListText = String.Empty;
            this.CallRequestListText = String.Empty;
            _filterTimer = new Timer(_filterDelay);
            _filterTimer.Elapsed += new ElapsedEventHandler(_filterTimer_Elapsed);
            _filterRedialTimer = new Timer(_filterDelay);
            _filterRedialTimer.Elapsed += new ElapsedEventHandler(_filterRedialTimer_Elapsed);

            CreateMediatorListeners();
        }

        /// <summary>
        /// One-shot flag: set before a load, and cleared by the first load callback that sees it,
        /// which then shows the popup if redials are due.
        /// </summary>
        private bool ShowCallRequestPopup;

        /// <summary>
        /// Ticking or unticking "selectall" applies to every option. Unticking any other column
        /// while selectall is ticked only unticks selectall, with the flag set so the echo does not
        /// untick the rest. When every other option is ticked, selectall is ticked with the flag
        /// set. For example, with selectall plus three columns, ticking the third gives 3 ≥ 4-1, so
        /// selectall is ticked.
        /// </summary>
        private void HandleTaskColumnToggle(ListColumnType type, object columnName, bool isChecked)
        {
            IEnumerable<ListColumn> listColumns = (type == ListColumnType.TaskList ? TaskListColumns.OfType<ListColumn>() : RedialListColumns.OfType<ListColumn>());

            if (columnName != null && columnName.ToString().Equals("selectall"))
            {
                if (!_checkAllColumnAutoChange)
                {
                    foreach (ListColumn item in listColumns)
                    {
                        item.IsSelected = isChecked;
                    }
                }
                else
                {
                    _checkAllColumnAutoChange = false;
                    return;
                }
            }
            else
            {
                ListColumn selectall = listColumns.FirstOrDefault(x => x.RealName.Equals("selectall"));
                if (selectall != null)
                {
                    if (!isChecked && selectall.IsSelected)
                    {
                        _checkAllColumnAutoChange = true;
                        selectall.IsSelected = false;
                        return;
                    }

                    List<ListColumn> list = listColumns.Where(x => !x.RealName.Equals("selectall") && x.IsSelected).ToList();
                    if (list != null && list.Count >= (listColumns.Count() - 1) && !selectall.IsSelected)
                    {
                        _checkAllColumnAutoChange = true;
                        selectall.IsSelected = true;
                    }
                }
            }

        }

        /// <summary>
        /// Gives the real names of all options, ticked or not and including "selectall". The list's
        /// column view must exist.
        /// </summary>
        public string[] GetListColumnRealNames(ListColumnType type)
        {
            return (type == ListColumnType.TaskList ? TaskListColumns.OfType<ListColumn>() : RedialListColumns.OfType<ListColumn>())
                                    .Select(x => x.RealName).ToArray();
        }

        /// <summary>
        /// Returns the ticked options in position order, or null when the list's column view does
        /// not exist. It also renumbers their DisplayIndex to 1..n, so gaps such as 1, 3, 7 become
        /// 1, 2, 3.
        /// </summary>
        public List<ListColumn> GetSelectedListColumns(ListColumnType type)
        {
            List<ListColumn> result = null;
            if ((type == ListColumnType.TaskList && TaskListColumns != null) || (type == ListColumnType.RedialList && RedialListColumns != null))
            {
                result = (type == ListColumnType.TaskList ? TaskListColumns.OfType<ListColumn>() : RedialListColumns.OfType<ListColumn>())
                                        .Where(x => x.IsSelected).OrderBy(y => y.DisplayIndex).ToList();

                int i = 1;

                foreach (ListColumn item in result)
                {
                    item.DisplayIndex = i;
                    i++;
                }
            }

            return result;
        }

        /// <summary>
        /// A task reserved from a popup is activated at once only if there is an active task with
        /// no unsaved changes and the queue is empty. Otherwise it is queued for RemoveActive to
        /// take up. In both cases the task is then fetched.
        /// </summary>
        private void SetTaskReserved(ListTaskViewModel reserved, bool redial, bool unanswered = true)
        {
            if (_parentPhoneWindow.ActiveTask != null && !_parentPhoneWindow.ActiveTask.TaskHasUnsavedChanges && !TaskReserve.HasTasks())
            {
                // Activating a task of another campaign records the current campaign for the later
                // return and switches to the reserved task's campaign.
                if (reserved.Campaign.Id != _parentPhoneWindow.ActiveCampaign.Id)
                {
                    _parentPhoneWindow.CanViewCallLists = false;
                    TaskReserve.TryAddOrigCampaign(_parentPhoneWindow.ActiveCampaign);
                    _parentPhoneWindow.setActiveCampaign(reserved.Campaign, false);
                }

                reserved.Reserved = false;
                if (redial)
                {
                    SelectedRedialTask = reserved;
                }
                else
                {
                    AllowSelection = true;
                    // In a closed campaign the task is selected through SelectedTask, which
                    // fetches it. In an open campaign the selection is cleared and an
                    // ActiveTaskViewModel is built directly from the list item's task.
                    if (reserved.Task.Id > 0)
                    {
                        if (!reserved.Campaign.IsOpen)
                        {
                            SelectedTask = reserved;
                        }
                        else
                        {
                            SelectedTask = null;
                            _parentPhoneWindow.ActiveTask = new ActiveTaskViewModel(_service, reserved.Task, _parentPhoneWindow.ActiveCampaign, false);
                        }
                    }

                    // An id 0 reservation is a contact without a task. The campaign from its call
                    // history is used when available, and the parent's list, status, update and
                    // save controls are locked while it is shown.
                    if (reserved.Task.Id == 0)
                    {
                        SelectedTask = null;
                        _parentPhoneWindow.CanChangeStatus = true;
                        _parentPhoneWindow.CurrentStatus = null;
                        _parentPhoneWindow.hideNotifyMessage();
                        CallHistoryItem historyItem = _parentPhoneWindow.CallHistory.GetHistoryItem(reserved.Task.Contact.Id, string.Empty);
                        if (historyItem != null && historyItem.Campaign != null)
                        {
                            _parentPhoneWindow.ActiveTask = new ActiveTaskViewModel(_service, reserved.Task, historyItem, false);
                        }
                        else
                        {
                            _parentPhoneWindow.ActiveTask = new ActiveTaskViewModel(_service, reserved.Task, _parentPhoneWindow.ActiveCampaign, false);
                        }
                        _parentPhoneWindow.ActiveTask.ViewTask();
                        _parentPhoneWindow.CanChangeCampaign = true;
                        _parentPhoneWindow.CanViewCallLists = false;
                        _parentPhoneWindow.CanUpdateContant = false;
                        _parentPhoneWindow.CanChangeStatus = false;
                        _parentPhoneWindow.CanSave = false;
                    }
                }

                _parentPhoneWindow.ShowContactCardTab = true;
                _parentPhoneWindow.ResetTaskPhoneCall();
            }
            else
            {
                TaskReserve.Add(reserved);
            }

            // A null fetch result shows the reserved-by-other-user window for public redials and
            // the not-found window for personal ones. The task is then dequeued, removed from the
            // redial list only for call requests (unanswered false), and the popup refreshed. A
            // successful fetch marks the queued item with the same contact as already fetched, so
            // SelectedRedialTask will not fetch it again.
            reserved.GetTask(false, (task) =>
            {
                if (task == null)
                {
                    if (reserved.Task.UserId == 0)
                    {
                        Log.Instance.WriteLog("Public redial was reserved by other user. discard fetched task");
                        _service.OpenAsWindow(Mvvm.ZENTATROWindow.TaskIsReservedByOtherUser, reserved.Task.Name);
                    }
                    else
                    {
                        Log.Instance.WriteLog("Personal redial was not found, something went wrong");
                        _service.OpenAsWindow(Mvvm.ZENTATROWindow.RedialNotFound, reserved.Task.Name);
                    }

                    TaskReserve.Remove(reserved);
                    if (!unanswered)
                    {
                        _redialTasks.Remove(reserved);
                    }
                    ShowPopupIfUpcomingRedials(true, false);
                    return;
                }

                if (TaskReserve.HasTasks())
                {
                    ListTaskViewModel pendingTask = TaskReserve.PendingTasks.FirstOrDefault(x => x.Task.Contact.Id == task.Contact.Id);
                    if (pendingTask != null)
                    {
                        pendingTask.TaskAlreadyFetched = true;
                        Log.Instance.WriteLog("Task fetched and reserved successfully.");
                        return;
                    }
                    Log.Instance.WriteLog("Fetched task not found on PendingTasks-list");
                }
            }, false);
        }

        /// <summary>
        /// Takes the first queued task. One with a DialAfter time is selected as a redial. Any
        /// other is selected in the task list, and when its id is 0 or less it is also made active
        /// from its call-history campaign (or the active one) and published.
        /// </summary>
        private void SetNextPendingTask()
        {
            if (TaskReserve.HasTasks())
            {
                ListTaskViewModel pendingTask = TaskReserve.GetFirst();
                if (!pendingTask.DialAfter.Equals(DateTime.MinValue))
                {
                    SelectedRedialTask = pendingTask;
                    return;
                }

                AllowSelection = true;
                SelectedTask = pendingTask;
                if (pendingTask.Task.Id <= 0)
                {
                    CallHistoryItem historyItem = _parentPhoneWindow.CallHistory.GetHistoryItem(pendingTask.Task.Contact.Id, string.Empty);
                    if (historyItem != null && historyItem.Campaign != null)
                    {
                        _parentPhoneWindow.ActiveTask = new ActiveTaskViewModel(_service, pendingTask.Task, historyItem, false);
                    }
                    else
                    {
                        _parentPhoneWindow.ActiveTask = new ActiveTaskViewModel(_service, pendingTask.Task, _parentPhoneWindow.ActiveCampaign, false);
                    }
                    Mediator.NotifyColleagues<ListTaskViewModel>("Tehtävän kaikki tiedot haettu http-pyyntönä.", pendingTask);
                }
            }
        }

        /// <summary>
        /// Registers the handlers that connect this list to the rest of the window. Each one runs
        /// with this instance's state, so registration is the constructor's last step.
        /// </summary>
        private void CreateMediatorListeners()
        {
            // Takes the new campaign, which may be null, and a load flag. Both lists are emptied
            // with selection opened through the field, and the selection stays locked until a load
            // reselects. The column options are rebuilt, and nothing more happens when the flag is
            // false.
            Mediator.Register("Aktiivinen kampanja vaihdettiin.", new Action<List<object>>((parameters) =>
                {
                    _campaign = parameters[0] as Campaign;
                    bool getTasks = Convert.ToBoolean(parameters[1]);
                    Log.Instance.WriteLog("Clearing taskslists, campaign changed");
                    _allowSelection = true;
                    SelectedRedialTask = null;
                    _redialTasks.Clear();
                    SelectedTask = null;
                    _tasks.Clear();
                    _allowSelection = false;

                    InitializeListColumOptionsByCampaign();
                    _lastSelectedRedialIndex = -1;
                    _notFoundTaskIds.Clear();

                    if (!getTasks)
                    {
                        return;
                    }

                    AllowReload = true;

                    // Search filters are cleared only when the parent reports no unfinished tasks.
                    if (!_parentPhoneWindow.HasUnfinishedTasks)
                    {
                        ClearSearchFilters();
                    }

                    // Clearing sort descriptions drops the old campaign's sorting; the next
                    // rebuild restores the new campaign's saved sort through GetSavedSorting.
                    TasksView.SortDescriptions.Clear();
                    TasksView.Refresh();

                    // Without a campaign, locked tasks are released and nothing is loaded.
                    if (_campaign == null)
                    {
                        App.API.ReleaseLockedTasks(null, null);
                        return;
                    }

                    // Four cases follow. With no reservations, everything is loaded and the list
                    // is unlocked. With a reservation from another campaign, locks are released
                    // first. With a same-campaign reservation switched from the dropdown, the list
                    // is loaded and the pending task activated. Otherwise only the pending task is
                    // activated, with list, update and save controls locked.
                    if (!TaskReserve.HasTasks())
                    {
                        ShowCallRequestPopup = true;
                        GetTasks("all");
                        _parentPhoneWindow.AutoGetTask = true;
                        _parentPhoneWindow.CanViewCallLists = true;
                        this.CanNavigateContacts = true;
                        
                    }
                    else if (TaskReserve.HasTasks() && TaskReserve.GetFirst().Campaign.Id != _campaign.Id)
                    {
                        App.API.ReleaseLockedTasks(null, null);
                        ShowCallRequestPopup = true;
                        GetTasks("all");
                        _parentPhoneWindow.CanViewCallLists = true;
                        this.CanNavigateContacts = true;
                        
                    }
                    else if (CampaignSwitchedFromDropdown)
                    {
                        ShowCallRequestPopup = true;
                        GetTasks("all");
                        SetNextPendingTask();
                        _parentPhoneWindow.CanChangeCampaign = true;
                        _parentPhoneWindow.CanViewCallLists = false;
                        _parentPhoneWindow.ShowContactCardTab = true;
                        this.CanNavigateContacts = false;
                        
                    }
                    else
                    {
                        SetNextPendingTask();
                        _parentPhoneWindow.CanChangeCampaign = true;
                        _parentPhoneWindow.CanViewCallLists = false;
                        _parentPhoneWindow.ShowContactCardTab = true;

                        _parentPhoneWindow.CanUpdateContant = false;
                        _parentPhoneWindow.CanSave = false;

                        this.CanNavigateContacts = false;                       

                    }

                }));

            // The parameter selects "active", "redial" or everything; null or empty means
            // everything. While AllowReload is false the request is only logged.
            Mediator.Register("Halutaan päivittää tehtävälista uudelleen.", new Action<string>((tasksToGet) =>
                {
                    if (AllowReload == false)
                    {
                        App.Log.WriteLog("AllowReload is false, getTasks not done..");
                        return;
                    }

                    if (string.IsNullOrEmpty(tasksToGet))
                    {
                        tasksToGet = "all";
                    }

                    GetTasks(tasksToGet);
                    
                }));

            // A note added to a task updates that task's cache row.
            Mediator.Register("Uusi note lisätty asiakkaalle.", new Action<Task>((task) =>
            {
                if (task != null)
                {
                    cacheControl.Update(task, false);
                }
            }));
            // A sent SMS becomes a note on the active task only when the message's contact id
            // equals the active task's contact id. Mismatches and failures are logged.
            Mediator.Register("Sms viesti lähetetty", new Action<SmsMessageContent>((message) =>
            {
                try
                {
                    if (_parentPhoneWindow.ActiveTask != null && _parentPhoneWindow.ActiveTask.Task != null)
                    {
                        if (_parentPhoneWindow.ActiveTask.Task.Contact != null && _parentPhoneWindow.ActiveTask.Task.Contact.Id == message.ContactId)
                        {
                            _parentPhoneWindow.ActiveTask.AddSmsNote(message);
                        }
                        else
                        {
                            int currentContactId = _parentPhoneWindow.ActiveTask.Task.Contact != null ? _parentPhoneWindow.ActiveTask.Task.Contact.Id : -1;
                            App.Log.WriteLog(String.Format("Failed to add sms note, contact not valid (sms contact: {0}, active task contact: {1})",
                                                        message.ContactId, currentContactId));
                        }
                    }
                    else
                    {
                        App.Log.WriteLog("Failed to add sms note, activetask is null");
                    }
                }
                catch (Exception ex)
                {
                    App.Log.WriteLog("Failed to add sms note");
                    App.Log.logException(ex);
                }
            }));

            // A task saved to the server is passed to UpdateTask, which updates the cache and the
            // list item.
            Mediator.Register("Task ja kontaktin tiedot päivitetty palvelimelle.", new Action<Task>((task) =>
                {
                    this.UpdateTask(task);
                }));

            // The list's own instance is preferred, looked up by task id in the redial list first
            // and then in the task list. Failing that, the passed instance is used, and it counts
            // as a redial only when it has a DialAfterTime text whose DialAfter is not
            // DateTime.MinValue. Nothing happens while the parent ignores popup buttons.
            Mediator.Register("Vastaamaton puhelu on asetettu seraavaksi vastaamaton-poopupista", new Action<ListTaskViewModel>((reservedTask) =>
                {
                    if (reservedTask != null)
                    {
                        if (reservedTask.Task != null)
                        {
                            if (!_parentPhoneWindow.IgnorePopUpButtons)
                            {
                                ListTaskViewModel selectedtask = _redialTasks.FirstOrDefault(x => x.Task.Id == reservedTask.Task.Id);
                                if (selectedtask != null)
                                {
                                    selectedtask.Reserved = true;
                                    SetTaskReserved(selectedtask, true);
                                    return;
                                }

                                selectedtask = _tasks.FirstOrDefault(x => x.Task.Id == reservedTask.Task.Id);
                                if (selectedtask != null)
                                {
                                    selectedtask.Reserved = true;
                                    SetTaskReserved(selectedtask, false);
                                    return;
                                }

                                reservedTask.Reserved = true;
                                if (!String.IsNullOrEmpty(reservedTask.Task.DialAfterTime))
                                {
                                    if (!reservedTask.Task.DialAfter.Equals(DateTime.MinValue))
                                    {
                                        SetTaskReserved(reservedTask, true);
                                        return;
                                    }
                                }

                                SetTaskReserved(reservedTask, false);
                            }
                        }                        
                    }
                }));

            // Call requests are reserved with unanswered false, so a failed fetch also removes
            // them from the redial list.
            Mediator.Register("Soittopyyntö on asetettu seuraavaksi soittopyynnöt-popupista", new Action<ListTaskViewModel>((reserved) =>
                {
                    if (!_parentPhoneWindow.IgnorePopUpButtons)
                    {
                        SetTaskReserved(reserved, true, false);
                    }
                }));

            // Clearing both selections through the fields skips the setters' fetch, lock and
            // release logic. AllowReload false makes GetTasks skip until a finished fetch or a
            // completed load sets it back.
            Mediator.Register("Käyttäjä asettanut puheluhistoriasta kesken jääneen taskin aktiiviseksi", new Action<CallHistoryItem>((item) =>
                {
                    App.Log.WriteLog("SelectedTasks set to null - task is restored from call history");
                    
                    AllowReload = false;
                        _selectedTaskId = -1;
                        selectedTask = null;
                        OnPropertyChanged("SelectedTask");

                        _selectedRedialTaskId = -1;
                        selectedRedialTask = null;
                        OnPropertyChanged("SelectedRedialTask");

                }));

            // Applies a changed call-request interval, given in minutes.
            Mediator.Register("Käyttäjä on vaihtanut soittopyyntöjen päivitysvälin", new Action<int>((callRequestInterval) =>
                {
                    RestartIcomingCallRequestTimer(callRequestInterval);
                }));
        }

        /// <summary>
        /// The interval is in minutes, for example 10 gives 600000 ms. Without an interval, the
        /// timer is still stopped and started, which restarts the full countdown.
        /// </summary>
        public void RestartIcomingCallRequestTimer(int? interval = null)
        {
            if (_checkIncomingCallRequestsTimer != null)
            {
                if (_checkIncomingCallRequestsTimer.Enabled)
                {
                    _checkIncomingCallRequestsTimer.Stop();
                }

                if (interval != null)
                {
                    _checkIncomingCallRequestsTimer.Interval = ((int)interval) * 60 * 1000;
                }

                _checkIncomingCallRequestsTimer.Start();
            }
        }
 
        /// <summary>
        /// Caches the task, appends it and selects it; the selection only takes effect while
        /// AllowSelection is true. Exceptions are swallowed, so a failure part-way can leave the
        /// task cached but not listed.
        /// </summary>
        private void InsertTask(Task task)
        {
            if (task == null)
            {
                return;
            }

            try
            {
                cacheControl.Add(task);
                ListTaskViewModel temporaryTask = new ListTaskViewModel(App.DialogService, task, _campaign, false);
                _tasks.Add(temporaryTask);
                SelectedTask = temporaryTask;
                TasksView.Refresh();
            }
            catch (Exception)
            {

            }           
        }

        /// <summary>
        /// Updates the cache first. After a jump to another campaign, the original campaign is
        /// restored and the jump record cleared, and the list items are not updated. Otherwise the
        /// selected redial, or else the selected task, gets the new Task object, provided it is
        /// still in its list, and its view is refreshed.
        /// </summary>
        private void UpdateTask(Task task)
        {
            if (task != null)
            {
                cacheControl.Update(task, false);

                if (ResumeCampaign != null)
                {

                    _parentPhoneWindow.ActiveCampaign = ResumeCampaign;
                    TaskReserve.OrigCampaign =  null;
                    return;
                }

                if (SelectedRedialTask != null && _redialTasks.Contains(SelectedRedialTask))
                {
                    SelectedRedialTask.Task = task;
                    RedialTasksView.Refresh();
                }
                else if (SelectedTask != null && _tasks.Contains(SelectedTask))
                {
                    SelectedTask.Task = task;
                    TasksView.Refresh();
                }
            }
        }
        
        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the check is queued on the dispatcher without
        /// waiting.
        /// </summary>
        private void CheckIncomingCallRequestsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ShowPopupIfUpcomingRedials(true, true);
            }));
        }

        /// <summary>
        /// Does nothing when no redial is due. If the popup is already open, it is updated only
        /// when updateIfOpen is set. Otherwise it opens when checkSetting is false or the
        /// show_call_request_popup setting allows it.
        /// </summary>
        public void ShowPopupIfUpcomingRedials(bool checkSetting = true, bool updateIfOpen = false)
        {
            List<ListTaskViewModel> list = GetUpcomingRedials();
            if (list != null && list.Count > 0)
            {
                bool showPopup = checkSetting ? App.Settings.UsingSetting("show_call_request_popup", "1") : true;

                if (_service.IsPopupOpen(typeof(NotifyCallRequestPopUpViewModel)))
                {
                    if (updateIfOpen)
                    {
                        Mediator.NotifyColleagues<List<ListTaskViewModel>>("Soittopyyntölista on tyhjentynyt tai päivitetty, päivitä popupin lista", list);
                    }
                }
                else if (showPopup)
                {
                    Mediator.NotifyColleagues<List<ListTaskViewModel>>("Käyttäjällä on soittopyyntöjä, joiden soittoaika on lähiaikoina", list);
                }
            }  
        }

        /// <summary>
        /// Selects redials due within 15 minutes, or already overdue, leaving out the currently
        /// selected redial, earliest first. The minutes are truncated to int: 14.9 or 15.98 minutes
        /// ahead count, 16.0 does not. A DialAfter of DateTime.MinValue gives a large negative
        /// value, so such entries count as due. The count is also published to the parent.
        /// </summary>
        private List<ListTaskViewModel> GetUpcomingRedials()
        {
            DateTime today = DateTime.Now;
            int currentTaskId = SelectedRedialTask != null ? SelectedRedialTask.Task.Id : 0;
            var tempCallRequests = _redialTasks.Where(t =>
                (int)t.Task.DialAfter.Subtract(today).TotalMinutes <= 15 &&
                !(t.Task.Id == currentTaskId)).OrderBy(t => t.Task.DialAfter);

            var redialListOrdered = FilterListBySettings(tempCallRequests.ToList());
            _parentPhoneWindow.CallRequestCount = redialListOrdered.Count.ToString();
            return redialListOrdered;
        }

        /// <summary>
        /// Drops public redials (UserId 0) when UsingSetting matches include_public_call_requests
        /// against "0", mirroring the public filter of the redial view.
        /// </summary>
        private List<ListTaskViewModel> FilterListBySettings(List<ListTaskViewModel> tasklist)
        {
            // Jos show_call_request_popup on päällä, mutta include_public_call_requests on pois päältä, niin
            // poistetaan popupista kaikki public redialit samalla logiikalla kuin mitä on RedialTasksView filtterin määrittelyssä.
            if (App.Settings.UsingSetting("include_public_call_requests", "0"))
            {
                tasklist = tasklist.FindAll(t => t.Task.UserId != 0);
            }

            return tasklist;
        }

        /// <summary>
        /// Turns a row change in the view into a SelectedTask change, but only while selection is
        /// allowed. A null current item, such as after MoveCurrentTo(-1), leaves the selection as
        /// it is.
        /// </summary>
        private void TasksView_CurrentChanged(object sender, EventArgs e)
        {
            if (!AllowSelection)
                return;

            ListTaskViewModel tmp = (ListTaskViewModel)(sender as ICollectionView).CurrentItem;

            if (tmp == null)
            {
                return;
            }

            if (tmp != SelectedTask)
            {
                App.Log.WriteLog("currentchanged set selectedtask to " + tmp.Task.Id);
                this.SelectedTask = tmp;
            }

            
        }

        /// <summary>
        /// Redial counterpart of TasksView_CurrentChanged, gated by AllowRedialSelection.
        /// </summary>
        private void RedialTasksView_CurrentChanged(object sender, EventArgs e)
        {
            if(!AllowRedialSelection)
                return;

            ListTaskViewModel tmp = (ListTaskViewModel)(sender as ICollectionView).CurrentItem;

            if (tmp == null)
            {
                return;
            }

            if (tmp != SelectedRedialTask)
            {
                App.Log.WriteLog("currentredialchanged set selectedredialtask to " + tmp.Task.Id);
                SelectedRedialTask = tmp;
            }
        }

        /// <summary>
        /// On success, the fetch is reported finished with the list item's task, taking
        /// selectedRedialTask as it is when the callback runs. On a null result, the
        /// reserved-by-other-user window is shown and the fetch reported finished with no task,
        /// then the redial is unselected and removed. The item is captured first because clearing
        /// the selection sets the field to null.
        /// </summary>
        private void FetchRedialTask()
        {
            if (selectedRedialTask != null)
            {
                selectedRedialTask.Reserved = false;
                selectedRedialTask.GetTask(false, (Task) =>
                {
                    if (Task != null)
                    {
                        if (selectedRedialTask != null)
                        {
                            OnTaskChanging(new TaskChangingEventArgs()
                            {
                                NewTask = selectedRedialTask.Task,
                                TaskFetched = true,
                            });
                        }
                    }
                    else
                    {
                        App.Log.WriteLog("FetchRedialTask-callback got null response. Task reserved by other user or task is removed.");
                        _service.OpenAsWindow(Mvvm.ZENTATROWindow.TaskIsReservedByOtherUser, selectedRedialTask.Task.Name);
                        OnTaskChanging(new TaskChangingEventArgs()
                        {
                            NewTask = null,
                            TaskFetched = true,
                        });
                        ListTaskViewModel task = selectedRedialTask;
                        SelectedRedialTask = null;
                        _redialTasks.Remove(task);
                        SelectedTask = null;
                    }
                }, true);
            }
        }

        /// <summary>
        /// Runs only when AllowReload is true and then sets it false; setSelectedTaskAfterGetTasks
        /// or a finished fetch sets it back. "active" fetches changed open tasks without the cache,
        /// or active tasks for closed campaigns. "redial" reloads redials and reselects. Anything
        /// else reloads everything. A null campaign or campaign id 0 makes the loaders do nothing,
        /// so AllowReload stays false.
        /// </summary>
        private void GetTasks(string tasksToGet)
        {
            if (!AllowReload)
            {
                Log.Instance.WriteLog("AllowReload is false, GetTasks not done");
                return;
            }

            AllowReload = false;

            switch (tasksToGet)
            {
                case "active":
                    if (_campaign.IsOpen)
                    {
                        GetAllChangedOpenTasks(false);
                    }
                    else
                    {
                        GetActiveTasks(false);
                    }
                    break;
                case "redial":
                    GetRedialTasks(true);
                    break;
                default:
                    // Open campaigns load everything when the last update is not from today, and
                    // otherwise load changes since TasksUpdated on top of the cache. Redials are
                    // then loaded without changing the selection. Closed campaigns get tasks and
                    // redials in one request.
                    if (_campaign.IsOpen)
                    {
                        if (requireFullTasksUpdate())
                        {
                            _campaign.TasksUpdated = null;
                            GetAllOpenTasks();
                        }
                        else
                        {
                            GetAllChangedOpenTasks(true);
                        }
                        GetRedialTasks(false);
                    }
                    else
                    {
                        getAllTasks();
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true when no update time is stored, when the stored date is not today, or when
        /// it cannot be parsed. For example, a last update yesterday at 23:50 needs a full load,
        /// and one today at 08:00 does not.
        /// </summary>
        private bool requireFullTasksUpdate()
        {
            bool requireUpdate = true;
            string lastUpdated = _campaign.GetTaskUpdateTime(App.Database, App.API.Key);
            if (!string.IsNullOrEmpty(lastUpdated))
            {
                try
                {
                    requireUpdate = Utils.ConvertDBStringToDateTime(lastUpdated).Date != DateTime.Today;
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("Failed to parse campaign last updated date");
                    Log.Instance.WriteLog(ex.Message);
                }
            }
            return requireUpdate;
        }

        /// <summary>
        /// Loads tasks and redials of a closed campaign. Cached tasks are read on a separate thread
        /// while the lists are cleared on the dispatcher and the request is sent. Only the row of
        /// the selected task is kept, so the open contact stays in the list.
        /// </summary>
        private void getAllTasks()
        {
            if (_campaign != null && _campaign.Id != 0)
            {
                Log.Instance.WriteLog("LOAD ALL TASKS");
                SetContactListText(ListTextType.Loading);
                SetRedialListText(ListTextType.Loading);

                TaskList loadedTasks = null;
                Thread cacheThread = new Thread(() =>
                {
                    loadedTasks = (TaskList)cacheControl.LoadList(new TaskList(), new object[] { _campaign.Id, App.API.Key });
                });
                cacheThread.Start();

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // Clearing the list can change the redial view's current item, and with it the
                    // redial selection state. The id is saved before and put back after, so
                    // setSelectedTaskAfterGetTasks can select the same redial again.
                    int selectedRedialTaskId = _selectedRedialTaskId;
                    _redialTasks.Clear();
                    if (selectedRedialTaskId != _selectedRedialTaskId)
                    {
                        _selectedRedialTaskId = selectedRedialTaskId;
                    }

                    Log.Instance.WriteLog("Clearing task list (keep active task), getAllTasks");
                    for (int i = _tasks.Count - 1; i >= 0; i--)
                    {
                        if (_tasks[i].Task.Id != _selectedTaskId)
                        {
                            _tasks.RemoveAt(i);
                        }
                    }

                    // These three settings are passed to the API request unchanged.
                    bool fromAllCampaigns = App.Settings.UsingSetting("get_call_requests_from_all_campaigns", "1");
                    bool showPublic = App.Settings.UsingSetting("show_public_in_campaign_redial_list", "1");
                    bool includePublic = App.Settings.UsingSetting("include_public_call_requests", "1");

                    App.API.GetTasks(_campaign.Id, "all", fromAllCampaigns, showPublic, includePublic, (activeTasks, redialTasks, error) =>
                    {
                        // Waits at most 2 seconds for the cache load. On timeout the cached list
                        // is left empty, so it is not used as the fallback below.
                        _cachedTasks = cacheThread.Join(2000) ? loadedTasks : new TaskList();
                        SetContactListText(ListTextType.Empty);
                        SetRedialListText(ListTextType.Empty);

                        // On success, the stale cached rows are deleted and _cachedTasks is
                        // emptied before activeTasksCallback runs, which makes it use the server
                        // list. On an Exception, the cached tasks, if any, fill the list and the
                        // error text is shown. Any other error deletes the cache and shows the
                        // server's message, or the generic one when it is empty.
                        if (error == null)
                        {
                            Log.Instance.WriteLog("LOAD ALL TASKS - CALLBACK OK");
                            _cachedTasks.RemoveAllFromCache(App.Database, App.API.Key);
                            _cachedTasks.Clear();
                            activeTasksCallback(activeTasks, false);
                            redialTasksCallback(redialTasks);
                            setSelectedTaskAfterGetTasks();
                        }
                        else if (error is Exception)
                        {
                            Log.Instance.WriteLog("LOAD ALL TASKS - CALLBACK USING CACHED TASKS");
                            activeTasksCallback(_cachedTasks, false);
                            setSelectedTaskAfterGetTasks();
                            SetContactListText(ListTextType.Error);
                            SetRedialListText(ListTextType.Error);
                        }
                        else
                        {
                            _cachedTasks.RemoveAllFromCache(App.Database, App.API.Key);
                            _cachedTasks.Clear();
                            setSelectedTaskAfterGetTasks();
                            string errorText = error != null && !string.IsNullOrEmpty(error.ToString()) ? error.ToString() : _service.Lang("lng_loadingerror", null);
                            SetContactListText(errorText);
                            SetRedialListText(errorText);
                        }

                        // The first load after the flag was set checks for due redials and may
                        // open the popup.
                        if (ShowCallRequestPopup)
                        {
                            ShowCallRequestPopup = false;
                            ShowPopupIfUpcomingRedials(true, false);
                        }
                    });
                }));
            }
        }

        /// <summary>
        /// Deletes the campaign's cached tasks and resets its update time on a background thread
        /// that is not waited for, then fetches every open task without reading the cache.
        /// </summary>
        public void GetAllOpenTasks()
        {
            RemoveOldCampaignTasksInSilently();
            FetchOpenTasks(null, false);
        }

        /// <summary>
        /// Fetches open tasks changed since the campaign's TasksUpdated. loadCache decides whether
        /// cached rows are loaded first as the base list.
        /// </summary>
        public void GetAllChangedOpenTasks(bool loadCache)
        {
            FetchOpenTasks(_campaign.TasksUpdated, loadCache);
        }

        /// <summary>
        /// Deletes the campaign's cached task rows and then clears its tasks_updated time, so the
        /// next open load is a full one.
        /// </summary>
        private void RemoveAndResetCampaignTasks()
        {
            RemoveOldCampaignTasks();
            ResetCampaignTasksUpdated();
        }

        private void RemoveOldCampaignTasks()
        {
            try
            {
                // Parameterized delete of every cached task of the campaign for the current API
                // key. Failures are only logged.
                App.Database.Query("DELETE FROM tasks WHERE campaign_id = ? AND api_key = ? ", new object[] { _campaign.Id, App.API.Key });
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Failed to remove old campaign cached tasks");
                Log.Instance.logException(ex);
            }
        }

        public void ResetCampaignTasksUpdated()
        {
            try
            {
                // Sets tasks_updated to NULL. requireFullTasksUpdate then finds no time and asks
                // for a full load.
                App.Database.Query("UPDATE campaigns SET tasks_updated = ? WHERE id = ? AND api_key = ?", new object[] { null, _campaign.Id, App.API.Key });
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Failed to reset campaign tasks_updated");
                Log.Instance.logException(ex);
            }
        }

        private void RemoveOldCampaignTasksInSilently()
        {
            Thread removeThread = new Thread(() =>
            {
                RemoveAndResetCampaignTasks();
            });
            removeThread.Start();
        }

        /// <summary>
        /// Sets the parent's FetchingOpenTasks flag while loading. When loadFromCache is set,
        /// cached rows are read on a background thread and turned into view models, with progress
        /// reported to the parent's progress bar. The server request runs meanwhile, and its
        /// callback merges changes onto whichever list is in place.
        /// </summary>
        private void FetchOpenTasks(string lastUpdated, bool loadFromCache)
        {
            _parentPhoneWindow.FetchingOpenTasks = true;
            if (_campaign != null && _campaign.Id != 0)
            {
                Log.Instance.WriteLog("LOAD ALL TASKS");
                List<ListTaskViewModel> cacheList = null;
                SetContactListText(ListTextType.Loading);

                Thread cacheThread = new Thread(() =>
                {
                    Log.Instance.WriteLog("LOAD FROM CACHE - open tasks");
                    _cachedTasks.OnProgress += new ProgressEventHandler(_cachedTasks_OnProgress);
                    TaskList cached = (TaskList)cacheControl.LoadList(_cachedTasks, new object[] { _campaign.Id, App.API.Key });
                    cacheList = new List<ListTaskViewModel>(cached.Count);
                    foreach (Task task in cached)
                    {
                        cacheList.Add(new ListTaskViewModel(_service, task, _campaign, false));
                    }
                    _parentPhoneWindow.ResetProgressBar();
                    _parentPhoneWindow.UpdateProgressBar(new ProgressEventArgs() { ProgressText = LoadingBarText.FetchingTasks });
                });
                // A background thread does not keep the process alive if the application exits
                // during a long cache load.
                cacheThread.IsBackground = true;

                if (loadFromCache)
                {
                    _cachedTasks.Clear();
                    cacheThread.Start();
                }
                else
                {
                    _parentPhoneWindow.UpdateProgressBar(new ProgressEventArgs() { ProgressText = LoadingBarText.FetchingTasks });
                }

                App.API.GetChangedOpenTasks(_campaign.Id, lastUpdated, (openTasks, deletedIds, inactiveListIds, waitingListIds, timestamp, error) =>
                {
                    // Waits up to 60 seconds for the cache. When cached rows are ready, the task
                    // list is replaced with them through BeginInvoke. The merge below is queued
                    // next at the same priority, and the dispatcher runs same-priority items in
                    // order, so the merge applies the server's changes on top of the cached list.
                    if (loadFromCache)
                    {
                        if (!cacheThread.Join(60000))
                        {
                            Log.Instance.WriteLog("Timeout while Loading cache tasks");
                        }
                        else if (cacheList != null && cacheList.Count > 0)
                        {
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                _tasks = new ObservableCollection<ListTaskViewModel>(cacheList);
                                int count = _tasks != null ? _tasks.Count : 0;
                                Log.Instance.WriteLog(string.Format("LOCAL CACHE READY - {0} open tasks", count));
                            }));
                        }
                    }

                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        SetContactListText(ListTextType.Empty);
                        // On success, the server timestamp becomes the next incremental starting
                        // point. An Exception still merges the lists the callback received and
                        // shows the error text. Any other error deletes the cache, resets the
                        // update time and empties the list.
                        if (error == null)
                        {
                            _parentPhoneWindow.SetTasksUpdateToCurrentCampaign(timestamp);
                            Log.Instance.WriteLog("LOAD ALL OPEN TASKS - CALLBACK OK");
                            AllOpenTasksCallBack(openTasks, deletedIds, inactiveListIds, waitingListIds, false);
                            setSelectedTaskAfterGetTasks();
                        }
                        else if (error is Exception)
                        {
                            Log.Instance.WriteLog("LOAD ALL OPEN TASKS - CALLBACK USING CACHED TASKS");
                            AllOpenTasksCallBack(openTasks, deletedIds, inactiveListIds, waitingListIds, false);
                            setSelectedTaskAfterGetTasks();
                            SetContactListText(ListTextType.Error);
                        }
                        else
                        {
                            RemoveAndResetCampaignTasks();
                            _tasks.Clear();
                            setSelectedTaskAfterGetTasks();
                            string errorText = error != null && !string.IsNullOrEmpty(error.ToString()) ? error.ToString() : _service.Lang("lng_loadingerror", null);
                            SetContactListText(errorText);
                        }
                        _parentPhoneWindow.FetchingOpenTasks = false;
                    }));
                });
            }
        }

        /// <summary>
        /// Forwards cache load progress to the parent's progress bar.
        /// </summary>
        private void _cachedTasks_OnProgress(object sender, ProgressEventArgs e)
        {
            _parentPhoneWindow.UpdateProgressBar(e);
        }

        /// <summary>
        /// Reloads active tasks without reselecting afterwards. It does not go through GetTasks, so
        /// AllowReload is neither checked nor changed.
        /// </summary>
        public void GetActiveTasksSilent()
        {
            GetActiveTasks(true);
        }

        /// <summary>
        /// Same flow as getAllTasks but only for active tasks; redials are left alone. With
        /// isSilent, the success and Exception paths keep the current selection, while other errors
        /// still run setSelectedTaskAfterGetTasks.
        /// </summary>
        private void GetActiveTasks(bool isSilent = false)
        {
            if (_campaign != null && _campaign.Id != 0)
            {
                Log.Instance.WriteLog("LOAD ACTIVE TASKS");
                SetContactListText(ListTextType.Loading);

                TaskList loadedTasks = null;
                Thread cacheThread = new Thread(() =>
                {
                    loadedTasks = (TaskList)cacheControl.LoadList(new TaskList(), new object[] { _campaign.Id, App.API.Key });
                });
                cacheThread.Start();

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    for (int i = _tasks.Count - 1; i >= 0; i--)
                    {
                        Log.Instance.WriteLog("Clearing task list (keep active task), getActiveTasks");
                        if (_tasks[i].Task.Id != _selectedTaskId)
                        {
                            _tasks.RemoveAt(i);
                        }
                    }

                    bool fromAllCampaigns = App.Settings.UsingSetting("get_call_requests_from_all_campaigns", "1");
                    bool showPublic = App.Settings.UsingSetting("show_public_in_campaign_redial_list", "1");
                    bool includePublic = App.Settings.UsingSetting("include_public_call_requests", "1");

                    App.API.GetTasks(_campaign.Id, "active", fromAllCampaigns, showPublic, includePublic, (activeTasks, redialTasks, error) =>
                    {
                        // As in getAllTasks, a cache load that takes over 2 seconds is left out.
                        _cachedTasks = cacheThread.Join(2000) ? loadedTasks : new TaskList();
                        SetContactListText(ListTextType.Empty);

                        if (error == null)
                        {
                            Log.Instance.WriteLog("LOAD ACTIVE TASKS - CALLBACK OK");
                            _cachedTasks.RemoveAllFromCache(App.Database, App.API.Key);
                            _cachedTasks.Clear();
                            activeTasksCallback(activeTasks, false);
                            if (!isSilent)
                            {
                                setSelectedTaskAfterGetTasks();
                            }
                        }
                        else if (error is Exception)
                        {
                            Log.Instance.WriteLog("LOAD ACTIVE TASKS - CALLBACK USING CACHED TASKS");
                            activeTasksCallback(_cachedTasks, false);
                            SetContactListText(ListTextType.Error);
                            if (!isSilent)
                            {
                                setSelectedTaskAfterGetTasks();
                            }
                        }
                        else
                        {
                            _cachedTasks.RemoveAllFromCache(App.Database, App.API.Key);
                            _cachedTasks.Clear();
                            setSelectedTaskAfterGetTasks();
                            string errorText = error != null && !string.IsNullOrEmpty(error.ToString()) ? error.ToString() : _service.Lang("lng_loadingerror", null);
                            SetContactListText(errorText);
                        }
                    });
                }));
            }
        }

        /// <summary>
        /// Reloads only redials. When the service reports the call-request popup visible, the
        /// one-shot flag is set so this load's callback runs the popup check.
        /// </summary>
        private void GetRedialTasks(bool changeSelected = true)
        {
            if (_campaign != null && _campaign.Id != 0)
            {
                Log.Instance.WriteLog("LOAD REDIAL TASKS");
                SetRedialListText(ListTextType.Loading);

                if (_service.CallRequestPopUpVisible() && !ShowCallRequestPopup)
                {
                    ShowCallRequestPopup = true;
                }

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // The selected redial id is saved and put back for the same reason as in
                    // getAllTasks.
                    int selectedRedialTaskId = _selectedRedialTaskId;
                    _redialTasks.Clear();
                    if (selectedRedialTaskId != _selectedRedialTaskId)
                    {
                        _selectedRedialTaskId = selectedRedialTaskId;
                    }

                    bool fromAllCampaigns = App.Settings.UsingSetting("get_call_requests_from_all_campaigns", "1");
                    bool showPublic = App.Settings.UsingSetting("show_public_in_campaign_redial_list", "1");
                    bool includePublic = App.Settings.UsingSetting("include_public_call_requests", "1");

                    App.API.GetTasks(_campaign.Id, "redial", fromAllCampaigns, showPublic, includePublic, (activeTasks, redialTasks, error) =>
                    {
                        SetRedialListText(ListTextType.Empty);

                        if (error == null)
                        {
                            Log.Instance.WriteLog("LOAD REDIAL TASKS - CALLBACK OK");
                            redialTasksCallback(redialTasks);
                            if (changeSelected)
                            {
                                setSelectedTaskAfterGetTasks();
                            }

                            // After a successful load, the view scrolls to the selected redial.
                            // With none selected, it scrolls to the row index recorded when a
                            // redial was last selected.
                            var instance = AllTasksView.GetDataInstance();
                            if (instance != null)
                            {
                                if (SelectedRedialTask != null)
                                {
                                    instance.ScrollToSelectedRedial();
                                }
                                else
                                {
                                    instance.ScrollToSelectedRedial(_lastSelectedRedialIndex);
                                }
                            }
                        }
                        else
                        {
                            Log.Instance.WriteLog("LOAD REDIAL TASKS - CALLBACK ERROR");
                            if (error is Exception)
                            {
                                SetRedialListText(ListTextType.Error);
                            }
                            else
                            {
                                string errorText = error != null && !string.IsNullOrEmpty(error.ToString()) ? error.ToString() : _service.Lang("lng_loadingerror", null);
                                SetRedialListText(errorText);
                            }
                        }

                        if (ShowCallRequestPopup)
                        {
                            ShowCallRequestPopup = false;
                            ShowPopupIfUpcomingRedials(true, false);
                        }
                    });
                }));
            }
        }

        /// <summary>
        /// Deletes cached rows of the given task ids within one campaign. The ids are joined as
        /// text, for example [5, 9] becomes "5, 9" inside IN (...). Null or empty lists do nothing,
        /// and failures are logged.
        /// </summary>
        private void RemoveOldOpenTasks(List<int> oldIds, int campaignId)
        {
            try
            {
                if (oldIds != null && oldIds.Count > 0)
                {
                    string ids = string.Join<int>(", ", oldIds);
                    App.Database.Query("DELETE FROM tasks WHERE task_id IN (" + ids + ") AND api_key = ? AND campaign_id = ?", new object[] { App.API.Key, campaignId });
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Failed to delete old open tasks");
                Log.Instance.logException(ex);
            }
        }

        /// <summary>
        /// Deletes cached rows whose call list is inactive, for every campaign under the current
        /// API key. Null or empty lists do nothing.
        /// </summary>
        private void RemoveInactiveTasks(List<int> inactiveListIds)
        {
            try
            {
                if (inactiveListIds != null && inactiveListIds.Count > 0)
                {
                    string ids = string.Join<int>(", ", inactiveListIds);
                    App.Database.Query("DELETE FROM tasks WHERE call_list_id IN (" + ids + ") AND api_key = ?", new object[] { App.API.Key });
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Failed to delete inactive tasks");
                Log.Instance.logException(ex);
            }
        }

        /// <summary>
        /// Writes all open tasks in one database transaction, one insert query per task. Failures
        /// are logged and no retry is made.
        /// </summary>
        private void AddNewTasksToCache(TaskList openTasks)
        {
            if (openTasks != null && openTasks.Count > 0)
            {
                try
                {
                    Log.Instance.WriteLog("CACHE INSERT STARTED");
                    List<OpenQueryParam> queries = new List<OpenQueryParam>();
                    foreach (Task task in openTasks)
                    {
                        queries.Add(task.GetInsertSqlQuery(App.API.Key));
                    }
                    App.Database.QueryOpenTransaction(queries);
                    Log.Instance.WriteLog("CACHE INSERT ENDED");
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("Failed to cache new open tasks");
                    Log.Instance.logException(ex);
                }
            }
        }

        /// <summary>
        /// Runs the three cache steps in this order on one background thread that is not waited
        /// for. Removing old ids first also deletes the rows of returned tasks, so the inserts
        /// replace them with fresh copies.
        /// </summary>
        private void HandleOpenTasksCache(TaskList openTasks, List<int> oldIds, List<int> inactiveListIds)
        {
            Thread cacheThread = new Thread(() =>
            {
                RemoveOldOpenTasks(oldIds, _campaign.Id);
                RemoveInactiveTasks(inactiveListIds);
                AddNewTasksToCache(openTasks);
            });
            cacheThread.Start();
        }

        /// <summary>
        /// oldIds combines deleted ids, every returned id and the ids recorded as not found. For
        /// example, with list {1, 2, 3}, task 2 changed and task 3 deleted, oldIds is {3, 2}: 1
        /// stays and a fresh 2 is added. Items on inactive or waiting call lists are dropped as
        /// well. The selected task always stays, and its server copy is skipped so it is not listed
        /// twice.
        /// </summary>
        private void AllOpenTasksCallBack(TaskList openTasks, List<int> deletedIds, List<int> inactiveListIds, List<int> waitingListIds, bool ignoreHideNotes = false)
        {
            App.Log.WriteLog("All open tasks callback");
            List<int> oldIds = new List<int>();
            List<int> openTaskIds = new List<int>();
            openTaskIds.AddRange(openTasks.Select(x => x.Id));
            oldIds.AddRange(deletedIds);
            oldIds.AddRange(openTaskIds);

            if (_notFoundTaskIds != null && _notFoundTaskIds.Count > 0)
            {
                oldIds.AddRange(_notFoundTaskIds);
                _notFoundTaskIds.Clear();
            }

            oldIds = oldIds.Distinct().ToList();

            if (openTasks != null)
            {
                App.Log.WriteLog("Open tasks callback using new tasklist from server");
                HandleOpenTasksCache(openTasks, oldIds, inactiveListIds);

                Console.WriteLine("Creating ViewModels");
                List<ListTaskViewModel> taskList = new List<ListTaskViewModel>(openTasks.Count + _tasks.Count);
                taskList.AddRange(_tasks);
                taskList.RemoveAll(x => x.Task.Id != _selectedTaskId &&
                    (oldIds.Contains(x.Task.Id) || inactiveListIds.Contains(x.Task.Contact.CallListId) || waitingListIds.Contains(x.Task.Contact.CallListId)));

                foreach (Task task in openTasks)
                {
                    try
                    {
                        if (_selectedTaskId != task.Id)
                        {
                            if (task.CampaignId == _campaign.Id)
                            {
                                taskList.Add(new ListTaskViewModel(_service, task, _campaign, ignoreHideNotes));
                            }
                            else
                            {
                                Log.Instance.WriteLog("Active tasks callback, active campaign did not match task campaign. Task discarded.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.logException(ex);
                    }
                }

                // Selection is locked before the list is swapped. RefreshTaskViewSource may open
                // it again to pick the first task when nothing is selected; otherwise
                // setSelectedTaskAfterGetTasks opens it.
                AllowSelection = false;
                _tasks.Clear();
                _tasks = new ObservableCollection<ListTaskViewModel>(taskList);
                RefreshTaskViewSource(false);
                RequestQueue.RecentlyDeletedTaskId = -1;
            }

            App.Log.WriteLog("All open tasks callback end");
        }

        /// <summary>
        /// Appends to _tasks without clearing it, so callers remove old rows beforehand. Cached
        /// tasks win when any are loaded. Otherwise the server tasks are written to the cache on a
        /// low-priority thread and added to the list. Tasks with queued requests, the selected
        /// task, tasks of other campaigns and RequestQueue.RecentlyDeletedTaskId are skipped.
        /// </summary>
        private void activeTasksCallback(TaskList activeTasks, bool ignoreHideNotes = false)
        {
            App.Log.WriteLog("Active tasks callback");
            if (_cachedTasks != null && _cachedTasks.Count > 0)
            {
                App.Log.WriteLog("Active tasks callback using cached tasks");
                foreach (Task task in _cachedTasks)
                {
                    if (task.Id != _selectedTaskId)
                    {
                        _tasks.Add(new ListTaskViewModel(_service, task, _campaign, false));
                    }
                }
                _cachedTasks.Clear();
            }
            else if (activeTasks != null)
            {
                App.Log.WriteLog("Active tasks callback using new tasklist from server");
                Thread cacheThread = new Thread(() =>
                {
                    try
                    {
                        Log.Instance.WriteLog("Add task to sqlite cache");
                        foreach (Task task in activeTasks)
                        {
                            cacheControl.Add(task);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("unique id exception");
                        Log.Instance.WriteLog("unique id exception");
                        Log.Instance.logException(ex);
                    }
                    Log.Instance.WriteLog("Sqlite cache update done");
                });
                cacheThread.Priority = ThreadPriority.BelowNormal;
                cacheThread.Start();

                foreach (Task task in activeTasks)
                {
                    try
                    {
                        if (App.API.RequestQueue.ResourceExists(task.Id))
                        {
                            Console.WriteLine("SKIP TASK WITH ID " + task.Id.ToString() + " " + task.Name);
                            Log.Instance.WriteLog("TASK IS IN THE QUEUE, SKIP ADDING " + task.Id.ToString());
                            continue;
                        }

                        if (_selectedTaskId != task.Id)
                        {
                            if (task.CampaignId == _campaign.Id)
                            {
                                if (task.Id != RequestQueue.RecentlyDeletedTaskId)
                                {
                                    _tasks.Add(new ListTaskViewModel(_service, task, _campaign, ignoreHideNotes));
                                }
                                else
                                {
                                    Console.WriteLine(string.Format("SKIP TASK (last saved task) WITH ID: {0}, NAME: {1}", task.Id, task.Name));
                                    Log.Instance.WriteLog("LAST SAVED TASK, SKIP ADDING " + task.Id.ToString());
                                }
                            }
                            else
                            {
                                Log.Instance.WriteLog("Active tasks callback, active campaign did not match task campaign. Task discarded.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.logException(ex);
                    }
                }

                // The recently deleted id is used for one load only.
                RequestQueue.RecentlyDeletedTaskId = -1;
            }
            App.Log.WriteLog("Active tasks callback end");
        }

        /// <summary>
        /// Appends redials that have no queued request and whose campaign is among the parent's
        /// campaigns. Completed tasks are built with their sale value. Each added redial is passed
        /// to TaskReserve.CheckAndUpdateRedial, and per-item exceptions are swallowed. The popup's
        /// list is then updated, even when nothing came back.
        /// </summary>
        private void redialTasksCallback(TaskList redialTasks)
        {
            App.Log.WriteLog("Redial tasks callback");
            if (redialTasks != null)
            {
                foreach (Task task in redialTasks)
                {
                    try
                    {
                        if (App.API.RequestQueue.ResourceExists(task.Id))
                        {
                            Console.WriteLine("REDIALS SKIP TASK" + task.Name);
                            continue;
                        }

                        Campaign campaign = _parentPhoneWindow.Campaigns.FirstOrDefault(c => c.Id == task.CampaignId);
                        if (campaign != null)
                        {
                            ListTaskViewModel redialTask = task.Status == Task.TaskStatus.Completed
                                ? new ListTaskViewModel(_service, task, campaign, task.sale, true)
                                : new ListTaskViewModel(_service, task, campaign, true);
                            _redialTasks.Add(redialTask);
                            TaskReserve.CheckAndUpdateRedial(redialTask);
                        }
                        else
                        {
                            Log.Instance.WriteLog(string.Format("REDIAL TASK CAMPAIGN NOT FOUND (campaign id {0} - task id {1})", task.CampaignId, task.Id));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            List<ListTaskViewModel> upcomingRedials = GetUpcomingRedials();
            Mediator.NotifyColleagues<List<ListTaskViewModel>>("Soittopyyntölista on tyhjentynyt tai päivitetty, päivitä popupin lista", upcomingRedials);
            App.Log.WriteLog("Redial tasks callback end");
        }

        /// <summary>
        /// Opens selection and reloads, then tries in order: the previous task by id, the previous
        /// redial by id, no change during a call, no change for a manual call, and a new contact
        /// when the selected task is the only row. With other rows, the first one is chosen if
        /// nothing is active. With no rows, a new contact is created unless the active task belongs
        /// to this campaign. Without a campaign, nothing happens.
        /// </summary>
        private void setSelectedTaskAfterGetTasks()
        {
            AllowSelection = true;
            AllowReload = true;

            var instance = AllTasksView.GetDataInstance();
            ListTaskViewModel selectedFoundFromActiveTasks = _tasks.FirstOrDefault(t => t.Task.Id == _selectedTaskId);

            if (instance != null)
            {
                instance.UpdateTaskListLayout();
            }

            // A task found in the task list, or a manual call (id 0), takes precedence over the
            // remembered redial, so the redial id is dropped.
            if (selectedFoundFromActiveTasks != null || _selectedTaskId == 0)
            {
                _selectedRedialTaskId = -1;
            }

            ListTaskViewModel selectedFoundFromRedialTasks = _redialTasks.FirstOrDefault(t => t.Task.Id == _selectedRedialTaskId);

            if (selectedFoundFromActiveTasks != null)
            {
                Log.Instance.WriteLog("SetSelectedTask - READY, SELECTEDTASK " + selectedFoundFromActiveTasks.Task.Id.ToString() + " SET FROM NORMAL TASK LIST");
                Console.WriteLine("callback, selectedtask set to normal task");
                // Dispatcher.Invoke at Send priority runs the assignment synchronously on the UI
                // thread, since this method is also reached from API callback threads.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    SelectedTask = selectedFoundFromActiveTasks;
                }));

                if (instance != null)
                {
                    instance.ScrollToSelectedTask();
                }
                return;
            }

            if (selectedFoundFromRedialTasks != null)
            {
                Log.Instance.WriteLog("SetSelectedTask - READY, SELECTEDTASK " + selectedFoundFromRedialTasks.Task.Id.ToString() + " SET FROM REDIAL TASKS LIST");
                Console.WriteLine("callback, selectedtask set to redial task");
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    SelectedRedialTask = selectedFoundFromRedialTasks;
                }));
                return;
            }

            if (_parentPhoneWindow.CallStarting || App.Phone.Status != Phone.PhoneStatus.Idle)
            {
                Log.Instance.WriteLog("SetSelectedTask - NOT FOUND, CLIENT IS MAKING A CALL. NOT CHANGING ACTIVE TASK. SELECTEDTASKIDS WERE= " + _selectedTaskId.ToString() + " " + _selectedRedialTaskId.ToString());
                Console.WriteLine("callback, selectedtask not found and call is ongoing");
                return;
            }

            if (SelectedTask != null && SelectedTask.Task.Id == 0)
            {
                Log.Instance.WriteLog("SetSelectedTask - READY, MANUAL CALL IS SELECTED");
                Console.WriteLine("callback, manual call");
                return;
            }

            if (_tasks.Count == 1 && _tasks.Contains(SelectedTask))
            {
                Log.Instance.WriteLog("SetSelectedTask - SERVER RETURNED EMPTY TASKLIST, CLEAR CONTACTS AND CREATE NEW");
                Console.WriteLine("callback, empty task list");
                _tasks.Remove(SelectedTask);
                CreateContact();
                return;
            }

            if (_tasks.Count > 0)
            {
                Log.Instance.WriteLog("SetSelectedTask - NOT FOUND, SELECTEDTASKIDS WERE = " + _selectedTaskId.ToString() + " " + _selectedRedialTaskId.ToString());
                if (_parentPhoneWindow.ActiveTask == null)
                {
                    Log.Instance.WriteLog("Picking first contact in the list");
                    TasksView.MoveCurrentToFirst();
                    return;
                }
                Log.Instance.WriteLog("callback, assume task is set from call history, no action");
                return;
            }

            if (_campaign != null)
            {
                if (_parentPhoneWindow.ActiveTask != null && _parentPhoneWindow.ActiveTask.Campaign != null && _campaign.Id == _parentPhoneWindow.ActiveTask.Campaign.Id)
                {
                    Log.Instance.WriteLog("callback, assume task is set from call history, no action");
                    return;
                }
                Log.Instance.WriteLog("SetSelectedTask - NO TASKS RETURNED, NO SELECTEDSTASK EXISTS, CREATE NEW");
                Console.WriteLine("no tasks, no selected task, create new");
                CreateContact();
                return;
            }

            Log.Instance.WriteLog("SetSelectedTask - NO CAMPAIGN");
            Console.WriteLine("no tasks, no selected task, no campaign");
        }

        /// <summary>
        /// Moves the view's cursor, and TasksView_CurrentChanged turns that into a SelectedTask
        /// change. The bound is the unfiltered count of _tasks, not the number of visible rows.
        /// </summary>
        public void GetNextTask()
        {
            if (selectedTask != null && TasksView.CurrentPosition < _tasks.Count - 1)
			{ 
				TasksView.MoveCurrentToNext();
			}		
        }

        /// <summary>
        /// At position -1, the state CreateContact leaves with MoveCurrentTo(-1), the first task of
        /// the underlying list is selected directly.
        /// </summary>
        public void GetPrevTask()
        {
            if (selectedTask != null)
            {
			    if (TasksView.CurrentPosition > 0)
			    {
                    TasksView.MoveCurrentToPrevious();
			    }
                else if(TasksView.CurrentPosition < 0 && _tasks.Count > 0)
                {
                    SelectedTask = _tasks.First();
                }
            }
		}

        /// <summary>
        /// Removes the first task whose contact id matches from both the list and the cache.
        /// </summary>
        private void RemoveActiveIncomingCall(int contactId)
        {
            ListTaskViewModel activeTask = _tasks.FirstOrDefault(x => x.Task.Contact.Id == contactId);
            if (activeTask != null)
            {
                _tasks.Remove(activeTask);
                cacheControl.Remove(activeTask.Task);
            }
        }

        /// <summary>
        /// Assigning null and then the same item runs the setter again, which fetches and announces
        /// it anew. The null step locks selection, and the second step only passes if the
        /// finished-fetch notice from the null branch has reopened it, which needs a TaskChanging
        /// subscriber.
        /// </summary>
        private void ResetSelected(bool redial = false)
        {
            if (redial)
            {
                ListTaskViewModel task = this.SelectedRedialTask;
                this.SelectedRedialTask = null;
                this.SelectedRedialTask = task;
            }
            else
            {
                ListTaskViewModel task = this.SelectedTask;
                this.SelectedTask = null;
                this.SelectedTask = task;
            }
        }

        /// <summary>
        /// With removeTasksOnly, selection is locked first, so the cursor move caused by the
        /// removal does not select a neighbour. SelectedTask keeps pointing at the removed item.
        /// </summary>
        public void RemoveCurrentTask(bool removeTasksOnly = false)
        {
			if (selectedTask != null && _tasks != null && _tasks.Count > 0)
			{
                if (removeTasksOnly)
                {
                    AllowSelection = false;
                }
                
                _tasks.Remove(selectedTask);
			}
        }

        /// <summary>
        /// Called when the active task is finished. Without getNewTask, the selected redial, or
        /// else the selected task, is removed from its list and the cache and nothing new is
        /// chosen. With getNewTask, filters are cleared and the redial or normal branch picks the
        /// next task. If no pending task took over, selective popups close, the call-request timer
        /// is re-enabled and both views are refreshed.
        /// </summary>
        public void RemoveActive(bool getNewTask = true, int contactId = 0, bool incomingRedial = false)
        {
            Log.Instance.WriteLog("RemoveActive called");

            if (!getNewTask)
            {
                Log.Instance.WriteLog("Do not fetch new task");
                if (contactId > 0)
                {
                    RemoveActiveIncomingCall(contactId);
                }

                if (selectedRedialTask != null)
                {
                    ListTaskViewModel tmp = this.SelectedRedialTask;
                    this.SelectedRedialTask = null;
                    
                    _redialTasks.Remove(tmp);
                    cacheControl.Remove(tmp.Task);
                }
                else if (selectedTask != null)
                {
                    ListTaskViewModel tmp = this.SelectedTask;
                    this.SelectedTask = null;
                    cacheControl.Remove(tmp.Task);
                    _tasks.Remove(tmp);
                }
                TasksView.Refresh();
                RedialTasksView.Refresh();
                return;
            }

            ClearSearchFilters();

            Log.Instance.WriteLog("New task will be fetched");

            bool pendingTaskHandled;

            // The redial branch is used when a redial is selected, or when an incoming call with a
            // contact id came from a redial.
            if (selectedRedialTask != null || (contactId > 0 && incomingRedial))
            {
                Log.Instance.WriteLog("Redial branch entered");
                pendingTaskHandled = RemoveActiveRedialBranch(contactId);
            }
            else
            {
                Log.Instance.WriteLog("Normal task branch entered");
                pendingTaskHandled = RemoveActiveNormalBranch(contactId);
            }

            if (!pendingTaskHandled)
            {
                _service.CloseSelectivePopUps();
                _checkIncomingCallRequestsTimer.Enabled = true;
                TasksView.Refresh();
                RedialTasksView.Refresh();
                Log.Instance.WriteLog("RemoveActive end");
            }
        }

        /// <summary>
        /// Returns true when the pending task took over, which tells RemoveActive to skip its
        /// refresh. A task of another campaign records the current campaign, switches to the task's
        /// campaign and blocks reloads. A task of the same campaign is dequeued and then made
        /// active as a normal task, or selected as a redial when it has a DialAfter time.
        /// </summary>
        private bool HandlePendingTask(ListTaskViewModel pendingtask)
        {
            bool result = false;
            if (pendingtask.Campaign.Id != _parentPhoneWindow.ActiveCampaign.Id)
            {
                Log.Instance.WriteLog("Change campaign for reserved task");
                TaskReserve.TryAddOrigCampaign(_parentPhoneWindow.ActiveCampaign);
                CampaignSwitchedFromDropdown = false;
                _parentPhoneWindow.ActiveCampaign = pendingtask.Campaign;
                AllowReload = false;
                result = true;
            }
            else
            {
                TaskReserve.Remove(pendingtask);
                if (pendingtask.DialAfter.Equals(DateTime.MinValue))
                {
                        _parentPhoneWindow.DoGetTasks = false; //task is set active and the list is updated straight after
                        AllowSelection = true;
                        result = SetPendingNormalTaskActive(pendingtask);
                }
                else
                {
                    SelectedTask = null;
                    SelectedRedialTask = pendingtask;
                }
            }

            return result;
        }

        /// <summary>
        /// Redial selection is locked while removing, so the view does not select a neighbouring
        /// redial. With a contact id, the incoming-call task is removed and the current selection
        /// fetched again. Otherwise the selected redial leaves the list and the cache. The next
        /// task then comes from the queue, the original campaign, the first task, or a new contact,
        /// in that order.
        /// </summary>
        private bool RemoveActiveRedialBranch(int contactId)
        {
            bool result = false;
            AllowRedialSelection = false;
            if (contactId > 0)
            {
                RemoveActiveIncomingCall(contactId);
                ResetSelected(selectedRedialTask != null);
            }
            else
            {
                _redialTasks.Remove(selectedRedialTask);
                cacheControl.Remove(selectedRedialTask.Task);
            }
            AllowRedialSelection = true;

            SelectedRedialTask = null;
            ListTaskViewModel pendingtask = TaskReserve.GetFirst();

            if (pendingtask != null)
            {
                result = HandlePendingTask(pendingtask);
            }
            else if(ResumeCampaign != null)
            {
                Log.Instance.WriteLog("SWITCHING TO OLD CAMPAIGN AFTER TASK JUMP");
                CampaignSwitchedFromDropdown = false;
                _parentPhoneWindow.ActiveCampaign = ResumeCampaign;
                TaskReserve.OrigCampaign = null;
            }
            else if (_tasks.Count > 0)
            {
                Log.Instance.WriteLog("SELECT FIRST TASK IN THE LIST!");
                AllowSelection = true;
                TasksView.MoveCurrentToFirst();
            }
            else
            {
                Log.Instance.WriteLog("NO TASKS SHOW EMPTY");
                CreateAndShowContact();
            }


            return result;
        }

        /// <summary>
        /// wasManualCall is true when nothing is selected or the selection's id is 0 or less.
        /// Selection is opened only when nothing is queued, so the cursor move caused by the
        /// removal selects a neighbour only then. When removing leaves the count unchanged, because
        /// the item was not in the list, the cursor goes to the first row.
        /// </summary>
        private bool RemoveActiveNormalBranch(int contactId)
        {
            bool wasManualCall = (!(selectedTask != null && selectedTask.Task.Id > 0));
            bool result = false;
            ListTaskViewModel pendingtask = TaskReserve.GetFirst();
            AllowSelection = (pendingtask == null);

            if(!wasManualCall)
            {
                if (contactId > 0)
                {
                    ResetSelected();
                }
                else
                {
                    int oldCount = _tasks.Count;
                    cacheControl.Remove(selectedTask.Task);
                    _tasks.Remove(selectedTask);

                    if(oldCount == _tasks.Count)
                    {
                        this.TasksView.MoveCurrentToFirst();
                    }
                }
            }

            if (pendingtask != null)
            {
                result = HandlePendingTask(pendingtask);
            }
            else if (ResumeCampaign != null)
            {
                Log.Instance.WriteLog("SWITCHING TO OLD CAMPAIGN AFTER TASK JUMP");
                CampaignSwitchedFromDropdown = false;
                _parentPhoneWindow.ActiveCampaign = ResumeCampaign;
                TaskReserve.OrigCampaign = null;
                
            }
            else if (_tasks.Count == 0 || ((ListCollectionView)TasksView).Count == 0)
            {
                CreateAndShowContact();
            }
            else if(wasManualCall)
            {
                TasksView.MoveCurrentToFirst();
            }
            

            return result;
        }

        /// <summary>
        /// An id 0 task becomes a manual active task from its call-history campaign or the active
        /// campaign, and is published; the result true tells RemoveActive it was handled. A real
        /// task clears the selection and becomes the active task, and false lets RemoveActive still
        /// refresh the views.
        /// </summary>
        private bool SetPendingNormalTaskActive(ListTaskViewModel pendingTask)
        {
            if (pendingTask.Task.Id == 0)
            {
                Log.Instance.WriteLog("Pending task has no task id.. creating manual task");
                CallHistoryItem historyItem = _parentPhoneWindow.CallHistory.GetHistoryItem(pendingTask.Task.Contact.Id, string.Empty);
                if (historyItem != null && historyItem.Campaign != null)
                {
                    _parentPhoneWindow.ActiveTask = new ActiveTaskViewModel(_service, pendingTask.Task, historyItem, false);
                }
                else
                {
                    _parentPhoneWindow.ActiveTask = new ActiveTaskViewModel(_service, pendingTask.Task, _parentPhoneWindow.ActiveCampaign);
                }
                Mediator.NotifyColleagues<ListTaskViewModel>("Tehtävän kaikki tiedot haettu http-pyyntönä.", pendingTask);
                Log.Instance.WriteLog("RemoveActive end");
                return true;
            }
            else
            {
                this.SelectedTask = null;
                _parentPhoneWindow.ActiveTask = new ActiveTaskViewModel(_service, pendingTask.Task, _parentPhoneWindow.ActiveCampaign);
            }

            return false;
        }

        /// <summary>
        /// Returns the current selection unchanged when one exists, so a caller wanting a new
        /// contact must clear it first. The cursor is moved to -1 so no row is highlighted. The new
        /// empty item goes through the setter's id 0 path and is published; if selection is locked,
        /// the setter drops it but the item is still returned.
        /// </summary>
        public ListTaskViewModel CreateContact()
        {
            lock (lockNewContactCreation)
            {
                if (selectedTask != null)
                {
                    return selectedTask;
                }

                TasksView.MoveCurrentTo(-1);
                SelectedRedialTask = null;

                this.CanNavigateContacts = false;

                ListTaskViewModel task = new ListTaskViewModel(_service, _campaign);
                SelectedTask = task;
                Mediator.NotifyColleagues<ListTaskViewModel>("Tehtävän kaikki tiedot haettu http-pyyntönä.", task);
                return task;
            }

        }

        /// <summary>
        /// The selection is cleared first so CreateContact builds a new item. With a contact from a
        /// URL, an id 0 task for the active campaign becomes the active task and can start a call
        /// at once. Otherwise the empty contact is shown.
        /// </summary>
        public void CreateAndShowContact(Contact urlContact = null, bool startCall = false)
        {
            _parentPhoneWindow.hideNotifyMessage();
            SelectedTask = null; //needs to be set null in order for the check in CreateContact to pass.

            ListTaskViewModel newContact = CreateContact();
            _parentPhoneWindow.CanUpdateContant = false;
            if (urlContact != null)
            {
                Task task = new Task();
                task.Id = 0;
                task.CampaignId = _parentPhoneWindow.ActiveCampaign.Id;
                task.Contact = urlContact;
                _parentPhoneWindow.ActiveTask = new ActiveTaskViewModel(_service, task, _parentPhoneWindow.ActiveCampaign);
                _parentPhoneWindow.ActiveTask.ViewTask();
                if (startCall)
                {
                    _parentPhoneWindow.StartCallHandler();
                }
            }
            else
            {
                newContact.ViewTask();
            }
        }

        /// <summary>
        /// Removes the first task of the given contact from the cache and the list, without
        /// touching the selection.
        /// </summary>
        public void DeleteTaskFromList(int contactId)
        {
            ListTaskViewModel tmp = _tasks.FirstOrDefault(x => x.Task.Contact.Id == contactId);
            if (tmp != null)
            {
                cacheControl.Remove(tmp.Task);
                _tasks.Remove(tmp);
            }
        }

    }
}
