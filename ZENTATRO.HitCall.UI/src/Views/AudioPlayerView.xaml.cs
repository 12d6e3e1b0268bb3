/*
 * Code-behind for an audio player control that creates its own view model with the app's dialog
 * service and binds it as DataContext. Pressing the playback slider pauses playback, and each
 * slider value change seeks to the new position.
 */
using ZENTATRO.HitCall.UI.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZENTATRO.HitCall.UI.Views
{
    /// <summary>
    /// Interaction logic for AudioPlayerView.xaml
    /// </summary>
    public partial class AudioPlayerView : UserControl
    {
        AudioPlayerViewModel vm;
        public AudioPlayerView()
        {
            InitializeComponent();
            vm = new AudioPlayerViewModel(App.DialogService);
            this.DataContext = vm;


        }

        private void sliderPlayback_MouseDown(object sender, MouseButtonEventArgs e)
        {
            vm.PauseMediaPlayer();
        }

        private void sliderPlayback_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Convert.ToInt64 rounds the double to the nearest integer and sends ties to the even
            // one, so 12.5 seeks to 12 and 13.5 to 14.
            long seekTo = Convert.ToInt64(sliderPlayback.Value);
            vm.Seek(seekTo);
        }
    }
}
