using System.Windows;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// A notification in the corner of the screen, without a frame; the view model's popup type
    /// chooses the part that shows, and its Close command closes it through the dialog service.
    /// </summary>
    public partial class PopUpWindow : Window
    {
        public PopUpWindow(BasePopUpWindowViewModel vm)
        {
            DataContext = vm;
            InitializeComponent();
        }
    }
}
