using System.Windows;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// The agent's work-time statuses (breaks and the like) and the earlier days' work time.
    /// </summary>
    public partial class WorktimeWindow : Window
    {
        public WorktimeWindow(User user)
        {
            DataContext = new WorktimeWindowViewModel(user);
            InitializeComponent();
        }
    }
}
