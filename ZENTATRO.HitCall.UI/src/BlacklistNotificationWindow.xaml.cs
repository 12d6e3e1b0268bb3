using System.Windows;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Tells that a number is on the block list (and why), and asks whether to call it anyway.
    /// </summary>
    public partial class BlacklistNotificationWindow : Window
    {
        public BlacklistNotificationWindow(ZENTATROWindow type)
        {
            // The dialog service fills the view model right after construction.
            DataContext = new BlacklistNotificationWindowViewModel(App.DialogService, type);
            InitializeComponent();
        }
    }
}
