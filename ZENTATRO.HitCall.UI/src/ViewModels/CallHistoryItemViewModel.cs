/*
 * Wraps one call history item for display and offers a command that makes it the active task.
 */
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using Newtonsoft.Json;
using System.Windows.Input;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    class CallHistoryItemViewModel : ViewModelBase
    {
        public CallHistoryItem Item { get; set; }

        public CallHistoryItemViewModel(CallHistoryItem item)
        {
            Item = item;
        }

        protected RelayCommand _viewAsActiveTask = null;

        public ICommand ViewAsActiveTask
        {
            get { return _viewAsActiveTask ?? (_viewAsActiveTask = new RelayCommand(param => this.SetAsActiveTask())); }
        }

        private void SetAsActiveTask()
        {
            // Stored values are loaded with the app database and API key before the item is
            // broadcast to mediator listeners.
            Item.loadStoredValues(App.Database, App.API.Key);
            Mediator.NotifyColleagues<CallHistoryItem>("Käyttäjä asettanut puheluhistoriasta kesken jääneen taskin aktiiviseksi", Item);
        }
    }
}
