using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// Work-time window: the agent starts one of the user's work-time statuses (a break, a
    /// meeting...) and ends it again; each start and end is recorded in ApplicationActivity and
    /// sent to the server. While a status runs the window shows only that status and cannot be
    /// closed (ShowLockedView). The earlier days' work time is listed below.
    /// </summary>
    public class WorktimeWindowViewModel : ViewModelBase
    {
        private User _user;
        private RelayCommand _startStatus;
        private RelayCommand _endStatus;

        public WorktimeStatus[] Statuses
        {
            get { return _user.WorkTimeStatuses; }
        }

        public List<UserWorktimeHistory> WorktimeHistory
        {
            get { return _user.WorktimeHistory; }
        }

        /// <summary>
        /// The status now running, or null.
        /// </summary>
        public WorktimeStatus ActiveStatus
        {
            get { return Statuses == null ? null : Statuses.FirstOrDefault(s => s.IsActive); }
        }

        /// <summary>
        /// When the running status started, e.g. "12:05".
        /// </summary>
        public string ActiveSince
        {
            get
            {
                Activity activity = ApplicationActivity.Instance.GetByState(ActivityStates.Worktime);
                return ActiveStatus != null && activity != null ? activity.StartTime.ToString("HH:mm") : null;
            }
        }

        public bool ShowLockedView
        {
            get { return ActiveStatus != null; }
        }

        /// <summary>
        /// The parameter is the WorktimeStatus to start; a running status ends first.
        /// </summary>
        public ICommand StartStatus
        {
            get
            {
                return _startStatus ?? (_startStatus = new RelayCommand(param =>
                {
                    WorktimeStatus status = param as WorktimeStatus;
                    if (status == null || status.IsActive) return;
                    EndActiveStatus();
                    Activity activity = _user.Worktime(status);
                    ApplicationActivity.Instance.Start(activity);
                    App.API.SendApplicationActivity(activity);
                    StatusChanged();
                }));
            }
        }

        public ICommand EndStatus
        {
            get
            {
                return _endStatus ?? (_endStatus = new RelayCommand(param =>
                {
                    EndActiveStatus();
                    StatusChanged();
                }));
            }
        }

        public WorktimeWindowViewModel(User user)
        {
            _user = user;
        }

        private void EndActiveStatus()
        {
            WorktimeStatus active = ActiveStatus;
            if (active == null) return;
            Activity activity = _user.WorktimeEnd(active);
            ApplicationActivity.Instance.End(activity);
            App.API.SendApplicationActivity(activity);
            ApplicationActivity.Instance.DeleteByState(ActivityStates.Worktime);
        }

        private void StatusChanged()
        {
            OnPropertyChanged("ActiveStatus");
            OnPropertyChanged("ActiveSince");
            OnPropertyChanged("ShowLockedView");
        }
    }
}
