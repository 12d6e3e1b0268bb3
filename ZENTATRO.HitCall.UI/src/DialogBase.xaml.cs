using System.Windows;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// The message dialog the dialog service builds for each of its dialog types: topic, message,
    /// icon, OK and Cancel, and an optional link that opens another window.
    /// </summary>
    public partial class DialogBase : Window
    {
        public DialogBase(ZENTATROWindow type)
        {
            // The dialog service fills the view model right after construction.
            DataContext = new DialogBaseViewModel(App.DialogService, type);
            InitializeComponent();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The only link opens the work-time window, which is built for the signed-in user.
            App.DialogService.OpenAsWindow(((DialogBaseViewModel)DataContext).HyperLinkWindow, ApplicationActivity.Instance.Worker);
        }
    }
}
