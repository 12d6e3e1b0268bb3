/*
 * Plays a ringtone through NAudio on a chosen output device. SetAudio chooses the sound; Play
 * loops it and PlayOnce plays it once. Both build a reader for a custom mp3 or wav file or a
 * built-in resource, optionally wrap it in LoopStream, and feed it through a VolumeSampleProvider
 * into a WaveOut. IsPlaying is set when playback starts and cleared by Stop or by WaveOut's stop
 * event, which is passed on as PlaybackStopped. Changing the device rebuilds the WaveOut and
 * restarts playback if it was running.
 */
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.UI.Classes;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;

namespace ZENTATRO.HitCall.UI.Classes
{
    public class RingtonePlayer
    {
        public static readonly float DEFAULT_VOLUME = 0.5f;
        public static readonly float MAX_VOLUME = 1.0f;

        #region Private properties

        /// <summary>
        /// Replaced by CreatePlayer and set to null by Dispose; Stop must not be called after
        /// Dispose until SetAudio creates a new player.
        /// </summary>
        private WaveOut _player;
        private AudioFile _audio;
        /// <summary>
        /// Rebuilt for each Play or PlayOnce; it stays null until the first stream is built.
        /// </summary>
        private VolumeSampleProvider _volumeProvider;
        /// <summary>
        /// In NAudio's WaveOut, -1 selects the system's default output mapping.
        /// </summary>
        private int _deviceNumber;
        private bool _isPlaying;

        #endregion

        #region Public Properties

        public event StoppedEventHandler PlaybackStopped;

        public bool IsPlaying
        {
            get { return _isPlaying; }
            set { _isPlaying = value; }
        }

        #endregion

        #region C'tor
        public RingtonePlayer(int deviceNumber = -1)
        {
            _deviceNumber = deviceNumber;

            CreatePlayer();
        }

        /// <summary>
        /// The new WaveOut has no stream yet; InitPlayer gives it one. ChangeDeviceNumber disposes
        /// the old player before calling this, and SetAudio calls it only when there is no player.
        /// </summary>
        public void CreatePlayer()
        {
            _player = new WaveOut();
            _player.DeviceNumber = _deviceNumber;
            _player.DesiredLatency = 250;
            _player.PlaybackStopped += _player_PlaybackStopped;
        }

        /// <summary>
        /// With a looping stream, WaveOut stops only through Stop, a device change or a source that
        /// yields no data.
        /// </summary>
        void _player_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            IsPlaying = false;
            if (PlaybackStopped != null)
            {
                PlaybackStopped(this, e);
            }
        } 
        #endregion

        /// <summary>
        /// Out-of-range values such as 1.5 or -0.1 are ignored. Before any stream is built there is
        /// no provider, so the call does nothing; Play and PlayOnce call it only after InitPlayer.
        /// </summary>
        public void SetVolume(float volume)
        {
            try
            {
                if (_volumeProvider == null) return;

                if (volume >= 0 && volume <= MAX_VOLUME)
                {
                    _volumeProvider.Volume = volume;
                }
            }
            catch { }
        }

        /// <summary>
        /// Play builds the stream again from _audio on the new device, so a running ringtone starts
        /// over from the beginning.
        /// </summary>
        public void ChangeDeviceNumber(int deviceNumber)
        {
            _deviceNumber = deviceNumber;
            // Taken before the stop, which may raise PlaybackStopped and clear IsPlaying.
            bool wasPlaying = IsPlaying;

            if (_player != null)
            {
                _player.Stop();
                _player.Dispose();
            }

            CreatePlayer();

            if (wasPlaying)
            {
                Play();
            }
        }

        /// <summary>
        /// WaveOut's own volume is set to full, so loudness depends only on the sample provider.
        /// The sound being played is not changed; the new audio is used from the next Play or
        /// PlayOnce.
        /// </summary>
        public void SetAudio(AudioFile audio)
        {
            if (_player == null)
            {
                CreatePlayer();
            }

            _audio = audio;
            _player.Volume = RingtonePlayer.MAX_VOLUME;
        }

        /// <summary>
        /// Resetting the provider to full volume does not affect the next play, which sets the
        /// volume from the audio again.
        /// </summary>
        public void Stop()
        {
            _player.Stop();            
            SetVolume(RingtonePlayer.MAX_VOLUME);

            IsPlaying = false;
        }

        /// <summary>
        /// Plays a single pass without LoopStream. Mute counts as success without playing and
        /// without setting IsPlaying. The result is false when no audio is set or no stream could
        /// be built.
        /// </summary>
        public bool PlayOnce()
        {
            bool success = false;

            if (_audio != null)
            {
                // NONE - don't play
                if (_audio.Key != AudioKey.Mute)
                {
                    if (InitPlayer(false))
                    {
                        SetVolume(_audio.Volume);

                        _player.Play();

                        IsPlaying = true;
                        success = true;
                    }
                }
                else
                {
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Same as PlayOnce but with a looping stream, so the sound repeats until Stop.
        /// </summary>
        public bool Play()
        {
            bool success = false;

            if (_audio != null)
            {
                // NONE - don't play
                if (_audio.Key != AudioKey.Mute)
                {
                    if (InitPlayer())
                    {
                        SetVolume(_audio.Volume);
                        _player.Play();

                        IsPlaying = true;
                        success = true;
                    }
                }
                else
                {
                    success = true;
                }
            }
            return success;
        }

        /// <summary>
        /// A custom file plays only if it exists and its extension is exactly ".mp3" or ".wav"
        /// (".MP3" fails and returns false); a missing file is logged. A custom key with an empty
        /// path reaches the switch, which has no case for it, so it also returns false. The other
        /// keys read built-in resources, and each call creates a new reader.
        /// </summary>
        private bool InitPlayer(bool loop = true)
        {
            bool success = false;

            if (_audio != null)
            {
                //custom
                if (_audio.Key == AudioKey.Custom && !string.IsNullOrEmpty(_audio.StringPath))
                {
                    if (System.IO.File.Exists(_audio.StringPath))
                    {
                        if (System.IO.Path.GetExtension(_audio.StringPath).Equals(".mp3"))
                        {
                            Mp3FileReader reader = new Mp3FileReader(_audio.StringPath);

                            CreateStream(reader, loop);

                            success = true;
                        }

                        else if (System.IO.Path.GetExtension(_audio.StringPath).Equals(".wav"))
                        {
                            WaveFileReader reader = new WaveFileReader(_audio.StringPath);

                            CreateStream(reader, loop);

                            success = true;
                        }
                    }

                    else App.Log.WriteLog(String.Format("MISSING RINGTONE FILE ({0})", _audio.StringPath));

                }
                else
                {
                    switch (_audio.Key)
                    {
                        case AudioKey.Classic:
                            WaveFileReader reader = new WaveFileReader(Properties.Resources.classic);
                            CreateStream(reader, loop);
                            success = true;
                            break;

                        case AudioKey.Office:
                            reader = new WaveFileReader(Properties.Resources.office);
                            CreateStream(reader, loop);
                            success = true;
                            break;

                        case AudioKey.Office2:
                            reader = new WaveFileReader(Properties.Resources.office2);
                            CreateStream(reader, loop);
                            success = true;
                            break;

                        case AudioKey.Simple:
                            reader = new WaveFileReader(Properties.Resources.simple);
                            CreateStream(reader, loop);
                            success = true;
                            break;

                        case AudioKey.Tone:
                            reader = new WaveFileReader(Properties.Resources.tone);
                            CreateStream(reader, loop);
                            success = true;
                            break;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Both CreateStream overloads only choose between a looping and a single-pass stream for
        /// the given reader.
        /// </summary>
        private void CreateStream(Mp3FileReader reader, bool loop)
        {
            if (loop)
            {
                CreateAndSetLoopStream(reader);
            }
            else
            {
                CreateAndSetStream(reader);
            }
        }

        private void CreateStream(WaveFileReader reader, bool loop)
        {
            if (loop)
            {
                CreateAndSetLoopStream(reader);
            }
            else
            {
                CreateAndSetStream(reader);
            }
        }

        /// <summary>
        /// WaveOut.Init receives the volume provider, so later SetVolume calls change the level
        /// while the sound plays.
        /// </summary>
        private void CreateAndSetStream(Mp3FileReader reader)
        {
            _volumeProvider = null;

            _volumeProvider = new VolumeSampleProvider(reader.ToSampleProvider());
            _player.Init(_volumeProvider);
        }

        private void CreateAndSetStream(WaveFileReader reader)
        {
            _volumeProvider = null;

            _volumeProvider = new VolumeSampleProvider(reader.ToSampleProvider());
            _player.Init(_volumeProvider);
        }

        /// <summary>
        /// The reader is wrapped so it starts again at its end, then turned into samples behind the
        /// volume provider.
        /// </summary>
        private void CreateAndSetLoopStream(Mp3FileReader reader)
        {
            _volumeProvider = null;

            LoopStream stream = new LoopStream(reader);

            _volumeProvider = new VolumeSampleProvider(stream.ToSampleProvider());
            _player.Init(_volumeProvider);
        }

        private void CreateAndSetLoopStream(WaveFileReader reader)
        {
            _volumeProvider = null;

            LoopStream stream = new LoopStream(reader);

            _volumeProvider = new VolumeSampleProvider(stream.ToSampleProvider());
            _player.Init(_volumeProvider);
        }

        /// <summary>
        /// Also clears _audio, so Play and PlayOnce return false until SetAudio is called; SetAudio
        /// also creates a new player.
        /// </summary>
        public void Dispose()
        {
            if (_player != null)
            {
                _player.Stop();
                _player.Dispose();
                _player = null;
                _audio = null;
            }
        }
    }

    /// <summary>
    /// Wraps a wave stream so that reading past its end starts again at position 0, giving endless
    /// playback while EnableLooping is true; format, length and position come from the source.
    /// </summary>
    public class LoopStream : WaveStream
    {
        WaveStream sourceStream;

        public LoopStream(WaveStream sourceStream)
        {
            this.sourceStream = sourceStream;
            this.EnableLooping = true;
        }

        public bool EnableLooping { get; set; }

        public override WaveFormat WaveFormat
        {
            get { return sourceStream.WaveFormat; }
        }

        public override long Length
        {
            get { return sourceStream.Length; }
        }

        public override long Position
        {
            get
            {
                return sourceStream.Position;
            }
            set
            {
                sourceStream.Position = value;
            }
        }

        /// <summary>
        /// Fills the requested count by rewinding. Example: count 4000 with 1500 bytes left reads
        /// 1500, gets 0, rewinds, then reads 2500. It returns fewer bytes only when looping is off
        /// or the source yields nothing at position 0, which means it is empty.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int totalBytesRead = 0;

            while (totalBytesRead < count)
            {
                int bytesRead = sourceStream.Read(buffer, offset + totalBytesRead, count - totalBytesRead);
                if (bytesRead == 0)
                {
                    if (sourceStream.Position == 0 || !EnableLooping)
                    {
                        // something wrong with the source stream
                        break;
                    }
                    // loop
                    sourceStream.Position = 0;
                }

                totalBytesRead += bytesRead;
            }

            return totalBytesRead;
        }
    }
}
