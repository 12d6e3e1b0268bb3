using System.Collections.Generic;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// The agent's own statistics for one campaign: calls, contacts, sales, offers, bookings,
    /// values and durations, fetched from the server whenever the chosen campaign changes. Each
    /// row is a translated label and its value.
    /// </summary>
    public class UserSummaryWindowViewModel : ViewModelBase
    {
        private IDialogService _service;
        private Campaign _activeCampaign;
        private List<KeyValuePair<string, string>> _details;
        private string _message;

        /// <summary>
        /// The campaigns to choose from; null when the window was opened without a list.
        /// </summary>
        public CampaignList Campaigns { get; private set; }

        public Campaign ActiveCampaign
        {
            get { return _activeCampaign; }
            set
            {
                if (value == null || value == _activeCampaign) return;
                _activeCampaign = value;
                OnPropertyChanged("ActiveCampaign");
                LoadSummary();
            }
        }

        public List<KeyValuePair<string, string>> Details
        {
            get { return _details; }
            private set
            {
                _details = value;
                OnPropertyChanged("Details");
            }
        }

        /// <summary>
        /// Shown instead of the rows while they load or when they could not be fetched.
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

        public UserSummaryWindowViewModel(IDialogService service, CampaignList campaigns)
        {
            _service = service;
            Campaigns = campaigns;
        }

        private void LoadSummary()
        {
            Campaign requested = _activeCampaign;
            Details = null;
            Message = _service.Lang("lng_wait");
            App.API.GetUserSummary(requested.Id, (UserSummary summary) =>
            {
                // An answer for a campaign that is no longer chosen is dropped.
                if (requested != _activeCampaign) return;
                if (summary == null)
                {
                    Message = _service.Lang("lng_loadingerror");
                    return;
                }
                List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
                foreach (KeyValuePair<object, object> row in summary.ListDetails())
                {
                    // Values only given for all campaigns together are null here and left out.
                    if (row.Value == null) continue;
                    rows.Add(new KeyValuePair<string, string>(
                        _service.Lang(row.Key.ToString()),
                        row.Value.ToString().Replace("lng_deleted", _service.Lang("lng_deleted"))));
                }
                Details = rows;
                Message = null;
            });
        }
    }
}
