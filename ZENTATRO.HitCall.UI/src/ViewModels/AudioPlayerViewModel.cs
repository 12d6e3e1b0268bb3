/*
 * Plays back the single recording lastCall.wav from the app's recordings directory through an
 * NAudio WaveOut and exposes its progress as bindable properties. The constructor reads the output
 * device from settings, opens the file if it exists, and subscribes to mediator messages. Those
 * messages either stop the player or rebuild it after a device change or a new recording.
 * InitPlayer must run before InitReader, because the reader is handed to the current player. A 100
 * ms timer then copies the reader's byte position and time into Position and Duration, while
 * StopMediaPlayer does its teardown on the UI dispatcher and resets the shared started and paused
 * flags.
 */
using NAudio.Wave;
using ZENTATRO.HitCall.Mvvm;
using System.IO;
using System.Timers;
using System.Windows.Input;
using System;

using Task = ZENTATRO.HitCall.Data.Task;
using Settings = ZENTATRO.HitCall.Data.Settings;
using Utils = ZENTATRO.HitCall.Data.Utils;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Event data that pairs a fetched flag with the task being switched to.
    /// </summary>
    public class TaskChangingEventArgs : EventArgs
    {
        public bool TaskFetched { get; set; }
        public Task NewTask { get; set; }
    }

    public class AudioPlayerViewModel : ViewModelBase
    {
        // load wav file, do program stuff, free resources

        const String DEFAULT_TIME = "0:00";

        /* Dialog service for info window handling */
        IDialogService _service;

        /// <summary>
        /// Reader over the recording; its byte Position and Length drive the Position and MaxLength
        /// slider values.
        /// </summary>
        WaveFileReader reader;
        WaveOut player;
        /// <summary>
        /// True from the first Play in PlayLastCall until StopMediaPlayer, and used to tell a
        /// resume apart from a fresh start.
        /// </summary>
        private bool playerstarted;
        /// <summary>
        /// Polls the reader every 100 ms while playing; InitPlayer recreates it and StopMediaPlayer
        /// disposes it.
        /// </summary>
        private System.Timers.Timer playbackTimer;

        /* Enables buttons */
        private bool _isEnabled;

        private Int64 _maxLength;
        private Int64 _tickFrequency;
        private string _totalDuration;
        private Int64 _position;
        private string _duration;

        private RelayCommand _playback = null;
        private RelayCommand _jumpFive = null;
        private RelayCommand _skipFive = null;

        private bool paused;
        private bool _fileExists;

        /// <summary>
        /// WaveOut device index; -1 leaves WaveOut on its default device.
        /// </summary>
        private int _selectedDeviceNumber;

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }
        }

        /// <summary>
        /// Length of the recording in bytes, not seconds, so Position and Seek use the same byte
        /// scale; it holds 100 until a file is read.
        /// </summary>
        public Int64 MaxLength
        {
            get { return _maxLength; }
            private set
            {
                if (_maxLength != value)
                {
                    _maxLength = value;
                    OnPropertyChanged("MaxLength");
                }
            }
        }

        /// <summary>
        /// One thirtieth of MaxLength, which gives about thirty slider ticks; for example, 960000
        /// bytes gives a tick every 32000 bytes.
        /// </summary>
        public Int64 TickFrequency
        {
            get { return _tickFrequency; }
            private set
            {
                if (_tickFrequency != value)
                {
                    _tickFrequency = value;
                    OnPropertyChanged("TickFrequency");
                }
            }
        }

        public string TotalDuration
        {
            get { return _totalDuration; }
            set
            {
                if (_totalDuration != value)
                {
                    _totalDuration = value;
                    OnPropertyChanged("TotalDuration");
                }
            }
        }

        public Int64 Position
        {
            get { return _position; }
            set
            {
                if (_position != value)
                {
                    _position = value;
                    OnPropertyChanged("Position");
                }
            }
        }

        public string Duration
        {
            get { return _duration; }
            set
            {
                if (_duration != value)
                {
                    _duration = value;
                    OnPropertyChanged("Duration");
                }
            }
        }

        public ICommand PlayBack
        {
            get { return _playback ?? (_playback = new RelayCommand(param => this.PlayLastCall())); }
        }

        public ICommand JumpFive
        {
            get { return _jumpFive ?? (_jumpFive = new RelayCommand(param => this.JumpFiveSecs())); }
        }

        public ICommand SkipFive
        {
            get { return _skipFive ?? (_skipFive = new RelayCommand(param => this.SkipFiveSecs())); }
        }

        public bool Paused
        {
            get { return this.paused; }
            set
            {
                if (this.paused != value)
                {
                    this.paused = value;
                    OnPropertyChanged("Paused");
                }
            }
        }

        public bool FileExists
        {
            get { return _fileExists; }
            set
            {
                if (_fileExists != value)
                {
                    _fileExists = value;
                    OnPropertyChanged("FileExists");
                }
            }
        }

        /**
            Tarkistaa onko äänitiedosto olemassa
        */
        private bool HasAudioFile()
        {
            // Also updates the bindable FileExists flag as a side effect, so each call refreshes
            // the view.
            this.FileExists = File.Exists(Utils.AppRecordingsDir() + "lastCall.wav");
            return this.FileExists;
        }

        /**
            haetaan edellinen kaiutin asetus
        */
        private void SetOutDeviceNumber()
        {
            // An empty setting or the text "-1" keeps -1; any other name is resolved to an index
            // among all output devices.
            String new_device_name = App.Settings.Get("selected_out_device_name");
            int new_device_number = -1; // default windows device
            if (!String.IsNullOrEmpty(new_device_name) && !new_device_name.Equals("-1"))
            {
                new_device_number = App.Phone.GetDeviceNumberByName(Data.DeviceType.ALL_OUT_DEVICES, new_device_name);
            }
            this._selectedDeviceNumber = new_device_number;
        }

        /* Constructor */
        public AudioPlayerViewModel(IDialogService service)
        {
            this._service = service;

            SetOutDeviceNumber();

            /* Set default props for audio controls */
            Duration = DEFAULT_TIME;
            TotalDuration = DEFAULT_TIME;
            MaxLength = 100;
            Position = 0;
            Paused = true;

            // The reader and player are built only when the recording already exists. Both are
            // created on the UI dispatcher at Send priority, player first, since InitReader hands
            // the reader to it.
            if (HasAudioFile())
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    InitPlayer();
                    InitReader();
                }));
            }

            // Logout, application shutdown and an explicit release request all tear the player
            // down; only the release request also disables the buttons.
            Mediator.Register("Käyttäjä kirjautui ulos", new Action<bool>((status) =>
            {
                this.StopMediaPlayer();
            }));
            Mediator.Register("Sovellus on sulkeutumassa!", new Action<bool>((status) =>
            {
                this.StopMediaPlayer();
            }));
            Mediator.Register("Lopeta äänitiedoston toisto ja vapauta käyttämäsi resurssit.", new Action(() =>
            {
                this.StopMediaPlayer();
                this.IsEnabled = false;
            }));
            Mediator.Register("Käyttäjä on vaihtanut toistolaitetta", new Action<Data.DeviceListItem>((device) =>
            {
	            // A null device falls back to -1, the default output, and RefreshPlayer rebuilds
	            // the WaveOut so the new device is used.
	            this._selectedDeviceNumber = device == null ? -1 : device.DeviceNumber;
	            this.RefreshPlayer();
            }));
            Mediator.Register("Uusi äänitiedosto on luotu.", new Action<bool>((status) =>
            {
                App.Log.WriteLog("NEW AUDIO FILE READY TO LISTEN");
                this.RefreshPlayer();
            }));
        }

        /* Converts TimeSpan to readable string format */
        private String GetReadableDuration(TimeSpan ticks)
        {
            // Whole minutes absorb hours: 75.4 s gives "1:15" and 125 min gives "125:00".
            return String.Format("{0}:{1:00}", (int)ticks.TotalMinutes, ticks.Seconds);
        }

        private void RefreshPlayer()
        {
            // Does nothing when the recording is missing, leaving the current player and IsEnabled
            // as they are.
            if (this.HasAudioFile())
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                {
                    try
                    {
                        // Stopping first releases the old WaveOut, reader and timer before
                        // replacements are made; IsEnabled becomes true only if all three steps
                        // succeed.
                        this.StopMediaPlayer();
                        this.InitPlayer();
                        this.InitReader();
                        this.IsEnabled = true;
                    }
                    catch (Exception e)
                    {
                        // On any failure the error is logged and the no-media dialog is opened
                        // instead of enabling the player.
                        Data.Log.Instance.WriteLog("Failed to initialize media player");
                        Data.Log.Instance.logException(e);
                        _service.OpenAsDialog(ZENTATROWindow.PluginNoMedia);
                    }
                }));
            }
        }

        protected override void OnDispose()
        {
            this.StopMediaPlayer();
        }

        /* Jump 5sec forward */
        private void JumpFiveSecs()
        {
            // Starting playback first creates the reader that Skip needs, and the jump is then
            // applied on top of the fresh start.
            if (!this.playerstarted)
            {
                this.PlayLastCall();
            }
            // Skip moves by five seconds' worth of bytes for the wave format. Duration and
            // Position are updated at once instead of waiting for the next timer tick.
            this.reader.Skip(5);
            this.Duration = GetReadableDuration(this.reader.CurrentTime);
            this.Position = this.reader.Position;
        }

        /* Jump 5sec backwards */
        private void SkipFiveSecs()
        {
            if (!this.playerstarted)
            {
                this.PlayLastCall();
            }
            // Same as JumpFiveSecs, but five seconds back.
            this.reader.Skip(-5);
            this.Duration = GetReadableDuration(this.reader.CurrentTime);
            this.Position = this.reader.Position;
        }

        /// <summary>
        /// Play button toggle with three states. While playing it pauses; while paused it resumes
        /// the same player and timer; if not yet started it builds a fresh player and reader and
        /// plays from the start. With no recording and no started player nothing happens.
        /// </summary>
        private void PlayLastCall()
        {
            // Pause audio if playing
            if (!this.paused && this.playerstarted)
            {
                this.PauseMediaPlayer();
                return;
            }

            // Continue audio if paused
            if (this.paused && this.playerstarted)
            {
                this.Paused = false;
                this.player.Play();
                this.playbackTimer.Start();
            }
            else if (!this.playerstarted && this.HasAudioFile())
            { // Start playing if it has not started yet

                // Rebuilt here because StopMediaPlayer disposed the previous player; the order
                // matters since InitReader calls Init on the new player.
                this.InitPlayer();
                this.InitReader();

                this.playerstarted = true;
                this.Paused = false;
                this.player.Play();
                this.playbackTimer.Start();
            }
        }

        /* Seek current position to given point */
        public void Seek(long position)
        {
            // Seeking applies only while paused with a started player, because during playback the
            // timer keeps reporting the reader's own position. The position is a byte offset from
            // the start, on the same scale as MaxLength.
            if (this.paused && this.playerstarted)
            {
                this.reader.Seek(position, System.IO.SeekOrigin.Begin);
                this.Duration = this.GetReadableDuration(this.reader.CurrentTime);
            }
        }

        private void InitReader()
        {
            // The previous reader is disposed before the file is reopened, so only one reader
            // holds the file.
            if (this.reader != null)
            {
                this.reader.Dispose();
            }
            this.reader = new WaveFileReader(Utils.AppRecordingsDir() + "lastCall.wav");

            // Requires InitPlayer to have created player; the reader is bound to whichever WaveOut
            // exists at this moment.
            this.player.Init(this.reader);

            this.MaxLength = this.reader.Length;
            this.TotalDuration = this.GetReadableDuration(this.reader.TotalTime);
            this.TickFrequency = this.MaxLength / 30;
            this.FileExists = true;
        }

        /* Initialize player resources */
        private void InitPlayer()
        {
            try
            {
                // The earlier WaveOut is disposed so that a rebuild, for example after a device
                // change, does not leave two outputs open.
                if (this.player != null)
                {
                    this.player.Dispose();
                }
                this.player = new WaveOut();
                // DesiredLatency is in milliseconds.
                this.player.DesiredLatency = 250;

                if (this._selectedDeviceNumber > -1)
                {
                    this.player.DeviceNumber = this._selectedDeviceNumber;
                }

                // When playback stops, including at the end of the file, the whole player is torn
                // down, so the next play starts from the beginning.
                player.PlaybackStopped += (_source, _a) =>
                {
                    this.StopMediaPlayer();
                };

                // Run at 100ms intervals
                this.playbackTimer = new System.Timers.Timer();
                this.playbackTimer.Interval = 100;
                this.playbackTimer.Elapsed += (object source, ElapsedEventArgs _e) =>
                {
                    // Elapsed runs on a pool thread; once the reader can no longer be read, the
                    // display falls back to 0 and 0:00.
                    if (this.reader.CanRead)
                    {
                        // Set duration and position
                        this.Duration = this.GetReadableDuration(this.reader.CurrentTime);
                        this.Position = this.reader.Position;
                    }
                    else
                    {
                        // Reset duration and position
                        this.Position = 0;
                        this.Duration = DEFAULT_TIME;
                    }
                };
                
            }
            catch(Exception e)
            {
                // Errors are only logged, and the caller continues with whatever state had been
                // reached.
                ZENTATRO.HitCall.Data.Log.Instance.logException(e);
            }
        }

        /* Stop audio player and dispose resources */
        public void StopMediaPlayer()
        {

            // Captured before Invoke because inside the dispatcher delegate the current thread is
            // the UI thread; comparing the two shows whether the call came from another thread.
            int callingThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    if (callingThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
                    {
                        ZENTATRO.HitCall.Data.Log.Instance.WriteLog("notice - Media player release called from non-ui-thread");
                    }

                    // Teardown runs only when a player exists, so a second call finds player null
                    // and does nothing.
                    if(player != null)
                    {
                        // The timer is stopped first so it stops sampling the reader that is
                        // disposed below.
                        if (this.playbackTimer != null)
                        {
                            this.playbackTimer.Stop();
                            this.playbackTimer.Dispose();
                            this.playbackTimer = null;
                        }
                        // Display values are reset only if playback had begun; a loaded but
                        // unplayed file keeps its 0:00 defaults.
                        if (this.playerstarted)
                        {
                            this.Duration = DEFAULT_TIME;
                            this.Position = 0;
                        }
                        if (this.reader != null)
                        {
                            this.reader.Dispose();
                            this.reader = null;
                        }
                        if (this.player != null)
                        {
                            this.player.Stop();
                            this.player.Dispose();

                            this.player = null;
                        }
                        // Leaves PlayLastCall's state as not started, so the next press rebuilds
                        // player and reader.
                        this.Paused = true;
                        this.playerstarted = false;
                    }
                }
                catch (Exception e)
                {
                    ZENTATRO.HitCall.Data.Log.Instance.logException(e);
                }
            }));
        }

        /* Pauses player */
        public void PauseMediaPlayer()
        {
            // Ignored before playback starts, because player and timer may not exist yet.
            if (this.playerstarted)
            {
                this.Paused = true;
                this.player.Pause();
                this.playbackTimer.Stop();
            }
        }
    }
}
