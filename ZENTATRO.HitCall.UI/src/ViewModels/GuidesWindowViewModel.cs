/*
 * Loads the guide list once, when the view model is built, and downloads the guide the user picks.
 * The constructor shows a waiting text and hands GuidesReceived to the guides service as the
 * callback for the list. GuidesReceived then replaces that text with the list, or with an error
 * text when the service passes null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.Interfaces;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// Lists the guides the server offers; choosing one downloads it through the guides service,
    /// which opens the PDF.
    /// </summary>
    public class GuidesWindowViewModel : ViewModelBase
    {
        private IGuidesService _guides;
        private IDialogService _service;
        private Log _log;
        private ObservableCollection<GuideInfo> _guideList;
        private string _message;
        private RelayCommand _downloadGuide;

        public ObservableCollection<GuideInfo> Guides
        {
            get { return _guideList; }
            private set
            {
                _guideList = value;
                OnPropertyChanged("Guides");
            }
        }

        /// <summary>
        /// Shown instead of the list while it loads or when it could not be read.
        /// </summary>
        public string Message
        {
            get { return _message; }
            private set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        /// <summary>
        /// The parameter is the GuideInfo to download.
        /// </summary>
        public ICommand DownloadGuide
        {
            get
            {
                // The command is built on first use and then reused. It has no canExecute, so it
                // is always enabled; a parameter that is not a GuideInfo, null included, does
                // nothing.
                return _downloadGuide ?? (_downloadGuide = new RelayCommand(param =>
                {
                    GuideInfo guide = param as GuideInfo;
                    if (guide != null)
                    {
                        _log.WriteLog("Downloading guide " + guide.Id);
                        _guides.DownloadGuide(guide);
                    }
                }));
            }
        }

        public GuidesWindowViewModel(IGuidesService guides, IDialogService service, Log log)
        {
            _guides = guides;
            _service = service;
            _log = log;

            Message = _service.Lang("lng_wait");
            _guides.GetDownloadableGuides(GuidesReceived);
        }

        private void GuidesReceived(List<GuideInfo> guides)
        {
            // A null list means fetching failed: Guides keeps its earlier value, which is null at
            // first.
            if (guides == null)
            {
                _log.WriteLog("Fetching the guide list failed");
                Message = _service.Lang("lng_loadingerror");
                return;
            }
            // The whole list is set at once, so the binding gets one Guides notification; clearing
            // Message then hides the waiting text.
            Guides = new ObservableCollection<GuideInfo>(guides);
            Message = null;
        }
    }
}
