/*
 * Passes view events on to the PhoneWindowViewModel as command calls and brings the window forward
 * when the view model raises its event. The constructor binds the view model and hooks that event
 * and Loaded, which tells the view model the window is ready. The selection handlers ignore
 * changes the user did not make or the tab control did not raise.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// Interaction logic for PhoneWindow.xaml
    /// </summary>
    public partial class PhoneWindow : Window
    {
        PhoneWindowViewModel _viewModel;

        public PhoneWindow()
        {
            // InitializeComponent runs before the view model exists, so a handler that fires while
            // the XAML loads sees _viewModel as null, which tabs_SelectionChanged guards against.
            InitializeComponent();
            _viewModel = new PhoneWindowViewModel(App.DialogService);
            DataContext = _viewModel;
            _viewModel.OnBringToFront += _viewModel_OnBringToFront;
            this.Loaded += new RoutedEventHandler(PhoneWindow_Loaded);
        }

        private void PhoneWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel.PhoneWindowLoaded();
        }

        public void _viewModel_OnBringToFront(object sender, EventArgs e)
        {
            // A minimized window is set back to Normal first so it shows again; Activate then
            // brings it to the foreground.
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }

            this.Activate();
        }

        /// <summary>
        /// A campaign the agent picks reaches the view model only after it is told that the change
        /// comes from the selector; changes made by the view model itself pass by.
        /// </summary>
        private void campaigns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An open drop-down or keyboard focus inside the box marks the change as the agent's;
            // the command runs before UpdateSource, so the view model knows this before the new
            // item is written.
            if (campaigns.IsDropDownOpen || campaigns.IsKeyboardFocusWithin)
            {
                _viewModel.SelectedCampaignChangedByUser.Execute(null);
                campaigns.GetBindingExpression(ComboBox.SelectedItemProperty).UpdateSource();
            }
        }

        private void volume_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _viewModel.VolumeMouseEnter.Execute(null);
        }

        private void volume_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            _viewModel.VolumeMouseLeave.Execute(null);
        }

        /// <summary>
        /// Tells the view model when the contact card is shown and when it is left.
        /// </summary>
        private void tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so a selector inside a tab would also land here; only
            // events raised by the tab control itself count.
            if (_viewModel == null || e.Source != tabs)
            {
                return;
            }
            if (e.AddedItems.Contains(contactCardTab))
            {
                _viewModel.ContactCardTabGotFocus.Execute(null);
            }
            else if (e.RemovedItems.Contains(contactCardTab))
            {
                _viewModel.ContactCardTabLostFocus.Execute(false);
            }
        }

        private void blockCallDuration_TargetUpdated(object sender, DataTransferEventArgs e)
        {            
            // An empty duration hides the separator with Hidden, so it keeps its space. It is
            // shown again only when it was Hidden, so a Collapsed state set elsewhere stays.
            if (string.IsNullOrEmpty((sender as System.Windows.Controls.TextBlock).Text))
            {
                blockCallStatusPipe.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (blockCallStatusPipe.Visibility == System.Windows.Visibility.Hidden)
            {
                blockCallStatusPipe.Visibility = System.Windows.Visibility.Visible;
            }
        }
    }
}
