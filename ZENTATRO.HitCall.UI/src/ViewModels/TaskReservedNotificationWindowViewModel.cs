/*
 * Backs a notification window that shows a task name and asks the dialog service to close that
 * window when its OK command runs.
 */
using ZENTATRO.HitCall.Mvvm;
using System.Windows.Input;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    internal class TaskReservedNotificationWindowViewModel : ViewModelBase
    {
        private IDialogService _service;
        private RelayCommand _closeWithOk;

        public ICommand CloseWithOk
        {
            get 
            {
                // Built on first read and cached, so later reads return the same command; the
                // command parameter is ignored.
                return _closeWithOk ?? (_closeWithOk = new RelayCommand(param =>
                {
                    OkClose();
                }));
            }
        }

        private string _taskName;
        public string TaskName
        {
            get => _taskName;
            set
            {
                _taskName = value;
                // Notification is raised on every set, even when the value is unchanged.
                OnPropertyChanged(nameof(TaskName));
            }
        }

        public void OkClose()
        {
            _service.CloseWindow(ZENTATROWindow.TaskReservedNotification);
        }

        public TaskReservedNotificationWindowViewModel(IDialogService service, string taskName)
        {
            _service = service;
            TaskName = taskName;
        }
    }
}
