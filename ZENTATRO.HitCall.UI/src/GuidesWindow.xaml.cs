using System.Windows;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Lists the guides the server offers; clicking one downloads and opens it.
    /// </summary>
    public partial class GuidesWindow : Window
    {
        public GuidesWindow(GuidesWindowViewModel vm)
        {
            DataContext = vm;
            InitializeComponent();
        }
    }
}
