using System;
using System.Linq;
using System.Windows;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Picks the time of a call request: date, hour, minute, a description and whether it is the
    /// agent's own. OK makes the RedialTime the dialog result; Cancel leaves null.
    /// </summary>
    public partial class CallRequestPopupWindow : Window
    {
        public CallRequestPopupWindow(bool fetchPublic)
            : this(null, fetchPublic)
        {
        }

        /// <summary>
        /// redial fills the fields when a call request is being changed. Without one the next
        /// full hour is offered, as the agent's own request unless public requests are in use.
        /// </summary>
        public CallRequestPopupWindow(RedialTime redial, bool fetchPublic)
        {
            DataContext = new DialogBaseViewModel(App.DialogService, ZENTATROWindow.CallRequestPopUp);
            InitializeComponent();
            hours.ItemsSource = Enumerable.Range(0, 24).Select(i => i.ToString("00")).ToList();
            mins.ItemsSource = Enumerable.Range(0, 60).Select(i => i.ToString("00")).ToList();
            DateTime next = DateTime.Now.Date.AddHours(DateTime.Now.Hour + 1);
            date.SelectedDate = redial != null ? redial.Date.Date : next.Date;
            hours.SelectedItem = redial != null ? redial.Hours : next.ToString("HH");
            mins.SelectedItem = redial != null ? redial.Mins : next.ToString("mm");
            description.Text = redial != null ? redial.Description : string.Empty;
            personal.IsChecked = redial != null ? redial.IsPersonal : !fetchPublic;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            string h = (hours.SelectedItem as string) ?? "00";
            string m = (mins.SelectedItem as string) ?? "00";
            DateTime time = (date.SelectedDate ?? DateTime.Today).AddHours(int.Parse(h)).AddMinutes(int.Parse(m));
            App.DialogService.DialogResult(new RedialTime(time, h, m, description.Text, personal.IsChecked == true));
            App.DialogService.CloseWindow(ZENTATROWindow.CallRequestPopUp);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            App.DialogService.DialogResult(null);
            App.DialogService.CloseWindow(ZENTATROWindow.CallRequestPopUp);
        }
    }
}
