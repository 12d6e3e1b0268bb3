/*
 * Builds its view model from the given Settings and binds it before the XAML loads, then shows the
 * version. Its hyperlink opens the application data folder.
 */
using System.Windows;
using ZENTATRO.HitCall.UI.ViewModels;
using ZENTATRO.HitCall.Data;
using System.Diagnostics;
using ZENTATRO.HitCall.Database;
using System.Windows.Navigation;

namespace ZENTATRO.HitCall.UI
{
    public partial class SettingsWindow : Window
    {
        SettingsViewModel _vm;

        public SettingsWindow(Settings settings)
        {
            _vm = new SettingsViewModel(App.DialogService, settings);
            DataContext = _vm;

            InitializeComponent();
            version.Content = App.GetVersion(false);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link's own Uri is ignored and the data folder path is started instead; Handled
            // stops further navigation.
            Process.Start(new ProcessStartInfo(FolderManager.Instance.ApplicationDataFolder));
            e.Handled = true;
        }
    }
}
