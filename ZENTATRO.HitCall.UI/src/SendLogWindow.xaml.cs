/*
 * Window for sending a log with a problem description. Its view model is created after
 * InitializeComponent, and IsFromStartupPopUp passes straight through to it.
 */
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.UI.ViewModels;
using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Interaction logic for SendLogWindow.xaml
    /// </summary>
    public partial class SendLogWindow : Window
    {
        private readonly SendLogWindowViewModel _viewModel;
        public bool IsFromStartupPopUp
        {
            get { return _viewModel.IsFromStartupPopUp; }
            set { _viewModel.IsFromStartupPopUp = value; }
        }
        public SendLogWindow()
        {
            InitializeComponent();
            _viewModel = new SendLogWindowViewModel(App.DialogService);
            this.DataContext = _viewModel;
            // Focus goes to the description field so the user can type straight away.
            problemDescription.Focus();
        }
    }
}
