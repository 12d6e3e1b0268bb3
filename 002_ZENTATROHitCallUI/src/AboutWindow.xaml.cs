using System.Windows;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// The program's version and the server it talks to.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(API api)
        {
            InitializeComponent();
            version.Content = App.GetVersion(true);
            server.Content = api.APIServer != null ? api.APIServer.Url : string.Empty;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            App.DialogService.CloseWindow(ZENTATROWindow.AboutWindow);
        }
    }
}
