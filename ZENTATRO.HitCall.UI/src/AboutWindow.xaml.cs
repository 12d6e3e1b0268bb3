/*
 * Shows the assembly's full four-part version and the url of the client's current server, and
 * closes itself through the dialog service when OK is clicked.
 */
using System.Windows;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// The program's version and the server it talks to.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(API api)
        {
            DataContext = new DialogBaseViewModel(App.DialogService, ZENTATROWindow.AboutWindow);
            InitializeComponent();
            version.Content = App.GetVersion(true);
            // The label stays empty while the client has no server chosen.
            server.Content = api.APIServer != null ? api.APIServer.Url : string.Empty;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            App.DialogService.CloseWindow(ZENTATROWindow.AboutWindow);
        }
    }
}
