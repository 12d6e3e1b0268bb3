using System.Windows;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Asks for the SIM card's PIN; message tells how many attempts remain. The PIN is the dialog
    /// result.
    /// </summary>
    public partial class PinWindow : Window
    {
        public PinWindow(string message)
        {
            DataContext = new PinWindowViewModel(App.DialogService) { Message = message };
            InitializeComponent();
        }
    }
}
