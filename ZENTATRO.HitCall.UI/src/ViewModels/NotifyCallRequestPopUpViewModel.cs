using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    using ZENTATRO.HitCall.Mvvm;

    /// <summary>
    /// Corner notice listing the call requests due soon. Each row is a ListTaskViewModel, whose own
    /// commands call the contact or reserve it as the next task. AllTasksViewModel sends the new
    /// list whenever it changes; an empty list closes the notice.
    /// </summary>
    class NotifyCallRequestPopUpViewModel : BasePopUpWindowViewModel
    {
        private List<ListTaskViewModel> _callRequests;
        private string _totalCount;
        private string _activeCampaignName;
        private bool _publicCallRequestsIncluded;

        public List<ListTaskViewModel> CallRequests
        {
            get { return _callRequests; }
            private set
            {
                _callRequests = value;
                OnPropertyChanged("CallRequests");
            }
        }

        public string TotalCount
        {
            get { return _totalCount; }
            set
            {
                _totalCount = value;
                OnPropertyChanged("TotalCount");
            }
        }

        public string ActiveCampaignName
        {
            get { return _activeCampaignName; }
            set
            {
                _activeCampaignName = value;
                OnPropertyChanged("ActiveCampaignName");
            }
        }

        public bool PublicCallRequestsIncluded
        {
            get { return _publicCallRequestsIncluded; }
            set
            {
                _publicCallRequestsIncluded = value;
                OnPropertyChanged("PublicCallRequestsIncluded");
            }
        }

        public NotifyCallRequestPopUpViewModel(IDialogService service, List<ListTaskViewModel> list)
            : base(service)
        {
            _popupType = PopupTypes.CallRequest;
            CallRequests = list;

            Mediator.Register("Soittopyyntölista on tyhjentynyt tai päivitetty, päivitä popupin lista", new Action<List<ListTaskViewModel>>(UpdateCallRequests));
        }

        /// <summary>
        /// The list may come from a timer thread, so the notice is changed on the UI thread.
        /// </summary>
        private void UpdateCallRequests(List<ListTaskViewModel> list)
        {
            if (Application.Current == null) return;

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (list == null || list.Count == 0)
                {
                    DialogClosing(false);
                    return;
                }
                CallRequests = list;
                TotalCount = string.Format(_service.Lang("lng_upcomingcallrequests"), list.Count);
            }));
        }

        public override void DialogClosing(bool isOkPressed)
        {
            CleanUp();
            _service.ClosePopUp(this);
        }
    }
}
