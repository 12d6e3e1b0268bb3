/*
 * Window shown while data uploads. The window type passed in goes to the view model, which becomes
 * the DataContext before InitializeComponent so the bindings see it on first load.
 */
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;
using System.Runtime.Remoting.Channels;
using System.Windows;
using System.Windows.Controls;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Interaction logic for UploadingDataWindow.xaml
    /// </summary>
    public partial class UploadingDataWindow : Window
    {
        #region VM
        private UploadingDataWindowViewModel _vm;
        #endregion

        #region CTOR ||
        public UploadingDataWindow(ZENTATROWindow windowType)
        {
            // The ZENTATROWindow value is passed only to the view model; the window itself does
            // not use it.
            _vm = new UploadingDataWindowViewModel(App.DialogService, windowType);
            DataContext = _vm;
            InitializeComponent();
        }
        #endregion
    }
}
