using System.Windows;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Tells how sending the log went; on success OK closes the send-log window too.
    /// </summary>
    internal partial class NotifySendLogResultPopUp : Window
    {
        public NotifySendLogResultPopUp(SendLogWindowViewModel.Result result)
        {
            DataContext = new NotifySendLogResultPopUpViewModel(App.DialogService, result);
            InitializeComponent();
        }
    }
}
