using System.Windows;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Shows who is calling; the agent answers or rejects the call.
    /// </summary>
    public partial class IncomingCallWindow : Window
    {
        public IncomingCallWindow(CallHistoryItem callInfo)
        {
            DataContext = new IncomingCallViewModel(App.DialogService, callInfo);
            InitializeComponent();
        }
    }
}
