/*
 * Plays one WAV stream through NAudio's WaveOut. The chain runs from the reader through a volume
 * stage to the output device, and Play starts only when all three exist. When playback stops, the
 * reader is rewound so the next Play starts from the beginning, and the event is passed on to
 * listeners. SetDevice replaces only the output device and keeps the reader and volume.
 * SetFileStream disposes the old player and reader and builds a new chain.
 */
using NAudio.Wave;

namespace ZENTATRO.HitCall.UI.Classes
{
    public class SingleSoundPlayer
    {
        public static readonly float DEFAULT_VOLUME = 0.5f;
        
        /// <summary>
        /// -1 selects the default output device in WaveOut.
        /// </summary>
        private int _deviceNumber;
        private WaveOut Player;
        private WaveFileReader Reader;
        private NAudio.Wave.SampleProviders.VolumeSampleProvider _volumeProvider;
        public event StoppedEventHandler PlaybackStopped;

        public SingleSoundPlayer(int deviceNumber = -1)
        {
            _deviceNumber = deviceNumber;
            CreatePlayer();
        }

        /// <summary>
        /// A null stream gives a player with no reader. Play then does nothing until SetFileStream
        /// supplies a stream.
        /// </summary>
        public SingleSoundPlayer(System.IO.UnmanagedMemoryStream fileStream, int deviceNumber = -1)
        {
            if (fileStream != null)
            {
                _deviceNumber = deviceNumber;
                Reader = new WaveFileReader(fileStream);
                _volumeProvider = new NAudio.Wave.SampleProviders.VolumeSampleProvider(Reader.ToSampleProvider());
                CreatePlayer();
                Player.Init(_volumeProvider);
            }
            else
            {
                _deviceNumber = deviceNumber;
                CreatePlayer();
            }
        }

        /// <summary>
        /// Does nothing when a player already exists. To use a new device number, the caller must
        /// dispose the player and set it to null first.
        /// </summary>
        private void CreatePlayer()
        {
            if (Player == null)
            {
                Player = new WaveOut();
                Player.PlaybackStopped += Player_PlaybackStopped;
                Player.DeviceNumber = this._deviceNumber;
            }
        }

        /// <summary>
        /// A volume outside 0 to 1, or a call made before any stream is set, is ignored without any
        /// error. The volume is stored in the volume provider, so it stays the same after
        /// SetDevice.
        /// </summary>
        public void SetVolume(float volume)
        {
            try
            {
                if (_volumeProvider != null && volume >= 0.0f && volume <= 1.0f)
                {
                    _volumeProvider.Volume = volume;
                }
            }
            catch { }
        }

        private void Player_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            // The volume provider reads from this reader, so rewinding it makes the next Play
            // start at the beginning of the sound.
            if (Reader != null)
            {
                // Reset the file stream
                Reader.Position = 0;
            }

            // Fire the event
            PlaybackStopped?.Invoke(this, e);
        }

        /// <summary>
        /// Swaps the output device but keeps the same reader and volume chain. Any exception
        /// returns false.
        /// </summary>
        public bool SetDevice(int deviceNumber)
        {
            try
            {
                this._deviceNumber = deviceNumber;
                StopAndDisposePlayer();

                CreatePlayer();

                if (Reader != null && _volumeProvider != null)
                {
                    Player.Init(_volumeProvider);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        public bool SetFileStream(System.IO.UnmanagedMemoryStream fileStream)
        {
            var result = false;

            // A null stream returns false and leaves the current sound as it was.
            if (fileStream != null)
            {
                try
                {
                    DisposeResources();

                    Reader = new WaveFileReader(fileStream);
                    _volumeProvider = new NAudio.Wave.SampleProviders.VolumeSampleProvider(Reader.ToSampleProvider());
                    
                    // DisposeResources has set Player to null, so this creates a new player with
                    // the current device number.
                    CreatePlayer();
                    Player.Init(_volumeProvider);
                    result = true;
                }
                catch { result = false; }
            }

            return result;
        }
        
        public void Play()
        {
            // Does nothing unless the full chain has been built.
            if (Player != null && _volumeProvider != null && Reader != null)
            {
                // Start the Playback
                Player.Play();
            }
        }

        public void Stop()
        {
            // Skips Stop when the player is already stopped.
            if (Player != null && Player.PlaybackState != PlaybackState.Stopped)
            {
                Player.Stop();
            }
        }

        private void StopAndDisposePlayer()
        {
            if (Player != null)
            {
                Stop();

                // The handler is removed before disposing, so the old player can't call back into
                // this instance.
                Player.PlaybackStopped -= Player_PlaybackStopped;
                Player.Dispose();
                Player = null;
            }
        }

        /// <summary>
        /// This function should be executed after stop has been entered in the dialog window
        /// It will dispose the instances 
        /// </summary>
        public void DisposeResources()
        {
            // Acts only when a player exists. After this runs, Reader is null, so Play does
            // nothing until SetFileStream is called again.
            if (Player != null)
            {
                Stop();

                if (Reader != null)
                {
                    DisposeReader();
                }

                Player.PlaybackStopped -= Player_PlaybackStopped;
                Player.Dispose();
                Player = null;
            }
        }

        /// <summary>
        /// Set to null after disposing, so the null checks in Play and elsewhere treat the reader
        /// as gone.
        /// </summary>
        private void DisposeReader()
        {
            if (Reader != null)
            {
                Reader.Dispose();
                Reader = null;
            }
        }
    }
}
