/*
 * Builds the main window's view model from the shared dialog service, then loads the XAML, binds
 * it, shows the application version and puts keyboard focus in the email box.
 */
using System.Windows;
using ZENTATRO.HitCall.UI.ViewModels;
using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.UI
{
    public partial class MainWindow : Window
    {
        private MainWindowViewModel _viewModel;


        public MainWindow()
        {
            _viewModel = new MainWindowViewModel(App.DialogService);
            Init();
        }

        public void Init()
        {
            InitializeComponent();
            DataContext = _viewModel;
            labelVersion.Content = App.GetVersion(false);
            textBoxEmail.Focus();
        }
    }
}
