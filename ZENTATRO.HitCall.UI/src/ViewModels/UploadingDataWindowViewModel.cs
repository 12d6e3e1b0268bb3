using System;
using System.Windows;
using System.Windows.Threading;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// "Uploading, please wait" shown while the application closes with requests still queued:
    /// UploadingDataDialog follows the task queue, UploadingCampaignDataDialog the work-time
    /// queue. It shows how many are left and closes its window when none are.
    /// </summary>
    public class UploadingDataWindowViewModel : ViewModelBase
    {
        private IDialogService _service;
        private ZENTATROWindow _windowType;
        private RequestQueue _queue;
        private int _remainingItems;

        public int RemainingItems
        {
            get { return _remainingItems; }
            private set
            {
                _remainingItems = value;
                OnPropertyChanged("RemainingItems");
            }
        }

        public UploadingDataWindowViewModel(IDialogService service, ZENTATROWindow windowType)
        {
            _service = service;
            _windowType = windowType;

            if (windowType == ZENTATROWindow.UploadingDataDialog)
            {
                _queue = App.API.RequestQueue;
                RemainingItems = _queue.getTasksWaitingForUpload();
            }
            else
            {
                _queue = App.API.TimetrackRequestQueue;
                RemainingItems = _queue.getTimetrackEntriesWaitingForUpload();
            }
            _queue.RequestProcessed += Queue_RequestProcessed;

            // The queue may have emptied before the window opened; the window is closed once it
            // is shown.
            if (RemainingItems <= 0)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => _service.CloseWindow(_windowType)));
            }
        }

        /// <summary>
        /// Raised on the queue's thread; CloseWindow runs on the UI thread itself.
        /// </summary>
        private void Queue_RequestProcessed(object sender, RequestQueueItemProcessedEventArgs e)
        {
            RemainingItems = e.RemainingItems;
            if (e.RemainingItems <= 0)
            {
                _service.CloseWindow(_windowType);
            }
        }

        public override void CleanUp()
        {
            _queue.RequestProcessed -= Queue_RequestProcessed;
            base.CleanUp();
        }
    }
}
