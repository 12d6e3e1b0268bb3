/*
 * Window bound to a user summary view model. The optional campaign list goes into the view model's
 * constructor, and the active campaign is set on it before it becomes the DataContext.
 */
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ZENTATRO.HitCall.UI
{
    public partial class UserSummaryWindow : Window
    {
        #region VM
        private UserSummaryWindowViewModel _vm = null;
        #endregion
        #region CTor ||

        public UserSummaryWindow(Campaign activeCampaign, CampaignList campaigns = null)
        {
            _vm = new UserSummaryWindowViewModel(App.DialogService, campaigns);
            // The active campaign is assigned as a property after construction, while the
            // campaigns argument defaults to null when omitted.
            _vm.ActiveCampaign = activeCampaign;
            this.DataContext = _vm;
            InitializeComponent();
        }
        #endregion
    }
}
