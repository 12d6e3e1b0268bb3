/*
 * Shows a timed notification about a scheduled redial. The constructor stores the RedialTime and
 * passes the auto-close interval to NotifyWithMessageViewModel, with an empty title and message.
 * InfobarText rebuilds the bound text from that redial on every read. OpenCallRequestPopup
 * broadcasts a mediator message so that a listener can open the call request popup.
 */
using System.Windows.Input;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    using ZENTATRO.HitCall.Data;
    using ZENTATRO.HitCall.Mvvm;

    class NotifySelectedCallRequestViewModel : NotifyWithMessageViewModel
    {
        /// <summary>
        /// Set only by the constructor, and read by InfobarText on every get.
        /// </summary>
        private RedialTime _redialTime;

        private RelayCommand _openCallrequestPopup;
        public ICommand OpenCallRequestPopup
        {
            get
            {
                if (_openCallrequestPopup == null)
                {
                    // Created lazily on first binding; the command parameter is ignored.
                    _openCallrequestPopup = new RelayCommand(param => requestPopUp());
                }
                return _openCallrequestPopup;
            }
        }

        public string InfobarText
        {
            get
            {
                var call_description = string.Empty;
                if (!string.IsNullOrEmpty(_redialTime.Description))
                {
                    // Descriptions longer than 20 characters are cut to 20 plus "...".
                    call_description = _redialTime.Description.Length > 20 ? _redialTime.Description.Substring(0, 20) + "..." : _redialTime.Description;

                }

                // A localized label for whether the redial is personal or public; it becomes the
                // first format argument.
                var person = (_redialTime.IsPersonal) ? _service.Lang("lng_personal") : _service.Lang("lng_public");
                // The localized template gets, in this order, the scope label, the short date, the
                // hours, the minutes and the description. The description stays empty when the
                // redial has none, and a 25-character one shows as its first 20 characters plus
                // "...".
                return string.Format(
                    _service.Lang("lng_redialdatetimesetfor"),
                    person,
                    _redialTime.Date.ToLocalizedShortDateString(),
                    _redialTime.Hours, _redialTime.Mins,
                    call_description);
            }
        }

        public void requestPopUp()
        {
            // The string is the message key, so only colleagues registered under exactly this text
            // react. The payload is null.
            Mediator.NotifyColleagues<string>("Avaa soittopyyntö popup-ikkuna", null);
        }

        public NotifySelectedCallRequestViewModel(ZENTATRO.HitCall.Mvvm.IDialogService service, int interval_in_seconds, RedialTime redial)
            : base(service, interval_in_seconds)
        {
            _redialTime = redial;
        }
    }
}
