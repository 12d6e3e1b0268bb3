/*
 * Code-behind for a WPF user control; the constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;
namespace ZENTATRO.HitCall.UI.Views
{
    public partial class AllProductsOrderView : UserControl
    {
        public AllProductsOrderView()
        {
            InitializeComponent();
        }

    }
}
