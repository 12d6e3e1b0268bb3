/*
 * Window for sending an SMS. The constructor builds the view model from the phone number, campaign
 * id and contact id, then sets it as the DataContext after InitializeComponent.
 */
using ZENTATRO.HitCall.UI.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ZENTATRO.HitCall.UI
{
    using ZENTATRO.HitCall.Net;

    /// <summary>
    /// Interaction logic for SendSmsWindow.xaml
    /// </summary>
    public partial class SendSmsWindow : Window
    {
        #region VM
        private SendSmsViewModel _vm;
        #endregion

        #region CTOR ||
        public SendSmsWindow(string phone, int campaignId, int contactId)
        {
            InitializeComponent();
            
            // The three arguments only reach the view model; the window keeps no copy of them.
            _vm =  new SendSmsViewModel(App.DialogService, phone, campaignId, contactId);
            DataContext = _vm;
        }
        #endregion
    }
}
