/*
 * Drives a GSM modem through two serial ports. AT commands and the modem's unsolicited reports
 * travel on the command port, and raw call audio streams on the data port. Connect opens the
 * command port, wires its handlers, picks the first wave device and starts a microphone capture
 * that runs for the whole session. During a connected call, each captured buffer goes to the
 * outgoing recording and to the data port, and each buffer read from the data port is played and
 * written to the incoming recording. port_StatusReceived parses every report line and moves the
 * call through Connecting, Connected, Hangup and Idle. EndCall mixes both recordings, passes the
 * mix to an external encoder and raises CallEnded when that process exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using System.IO;
using GsmComm.PduConverter;
using ZENTATRO.HitCall.Data;
using NAudio.Wave;
using NAudio.Wave.Compression;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace ZENTATRO.HitCall.Telephony
{
    /// <summary>
    /// The port fields are static, so every instance shares the one pair of ports that the latest
    /// Connect opened.
    /// </summary>
    public class GSMPhone : Phone
    {
        /// <summary>
        /// Replaced by the constructor argument; the parameterless constructor passes null here.
        /// </summary>
        private String PIN = "0000";
        /// <summary>
        /// Holds multipart SMS that are still incomplete, keyed by sender number, with at most one
        /// pending entry per sender. The list also serves as the lock object for ParseSmsData and
        /// CheckOldMultipartMessages.
        /// </summary>
        private List<KeyValuePair<string, SmsMessage>> _multipartSms = null;
        private String lastPhoneNumber = "";
        /// <summary>
        /// -1 means no call. ^CONN sets it from the report, and a CLCC check sets it to 1.
        /// SendDTMFKey and the ^CEND handling use it, and while it is 0 or above, CLCC lines with
        /// other ids are treated as waiting calls.
        /// </summary>
        private int activeCallId = -1;
        /// <summary>
        /// Set only when capture stops with an error; CheckRecording uses it to decide whether to
        /// restart capture.
        /// </summary>
        private bool _recordingHasStopped = false;
        /// <summary>
        /// Serialises the hang-up command with the disposal of playback and recorders.
        /// </summary>
        private object _lockClosing = new object();

        public static ATSerialPort dataPort;
        public static ATSerialPort commandPort;
        /// <summary>
        /// Path of the recording fed from the data port, created by InitWaveOut and deleted by
        /// PostCallCleanUp.
        /// </summary>
        private String incomingWavFilename;
        /// <summary>
        /// Path of the microphone recording, created by InitWaveIn and deleted by PostCallCleanUp.
        /// </summary>
        private String outgoingWavFilename;
        /// <summary>
        /// Path of the mixed recording, readable through PreviousCallFilename until the encoder's
        /// exit handler resets it to null.
        /// </summary>
        private String combinedWavFilename;
        /// <summary>
        /// Writes the audio received from the data port, that is the far end of the call, into
        /// incomingWavFilename.
        /// </summary>
        private WaveFileWriter waveFileWriterOut;
        /// <summary>
        /// Writes the microphone audio into outgoingWavFilename; silence padding from the sync
        /// timer is also written here.
        /// </summary>
        private WaveFileWriter waveFileWriter;
        private WaveIn waveIn;
        /// <summary>
        /// Minimum worker-thread count read at construction, restored when a call ends or on
        /// Disconnect.
        /// </summary>
        private int _minWorker;
        /// <summary>
        /// Recreated by every Connect and set to null by Disconnect and ReleaseResourcesBeforeVoIP,
        /// so every call site checks it for null first.
        /// </summary>
        private AudioSync audioSync;
        /// <summary>
        /// Lets Disconnect run only once per connection; Connect and ConnectOffline reset it.
        /// </summary>
        private bool _disconnectCalled;
        /// <summary>
        /// Set by IsConnectionPossible and cleared by Connect after use, so a later Connect without
        /// a new check finds the ports by their identifier strings.
        /// </summary>
        private String commandPortName;
        private String dataPortName;
        /// <summary>
        /// Counts skipped capture callbacks so the diagnostic log in waveIn_DataAvailable appears
        /// only on every 200th one. With 20 ms buffers, that is about once every four seconds.
        /// </summary>
        private int logLine;

        /// <summary>
        /// Raised once for each non-empty line read from the command port, before that line is
        /// parsed.
        /// </summary>
        public event PhoneEventHandler DataReceived;

        protected virtual void OnDataReceived(PhoneEventArgs e)
        {
            if (DataReceived != null)
                DataReceived(this, e);
        } 

        #region Properties
        public String ModemModel { get; set; }
        public String Imei { get; set; }

        /// <summary>
        /// Returns the mixed file of the last call; the setter discards its value.
        /// </summary>
        public String PreviousCallFilename
        {
            get { return combinedWavFilename; }
            set { }
        }
        #endregion


        #region Constructors

        /// <summary>
        /// Chains to the PIN constructor with null, which already does both of these steps.
        /// Repeating them leaves the same state, with a new empty SMS list.
        /// </summary>
        public GSMPhone()
            : this(null)
        {
            InitializeMinWorker();
            _multipartSms = new List<KeyValuePair<string, SmsMessage>>();
        }

        /// <summary>
        /// Creates the recordings directory if it is missing and prepares the playback buffer.
        /// Bytes from the data port are treated as 8 kHz, 16-bit mono, which is 16000 bytes per
        /// second. Discarding on overflow drops incoming samples when the buffer is full instead of
        /// throwing.
        /// </summary>
        public GSMPhone(String _PIN)
        {
            InitializeMinWorker();
            if (!Directory.Exists(Utils.AppRecordingsDir()))
                Directory.CreateDirectory(Utils.AppRecordingsDir());

            PIN = _PIN;
            playerWaveProvider = new BufferedWaveProvider(new WaveFormat(8000, 16, 1));
            playerWaveProvider.DiscardOnBufferOverflow = true;
            // Maps the id of each call waiting beside the active one to its number. Entries come
            // from CLCC lines and are removed on ^CEND.
            _waitingCalls = new Dictionary<int, String>();
            _disconnectCalled = false;
            _multipartSms = new List<KeyValuePair<string, SmsMessage>>();
            // A call's voice opens the audio and its recordings, and closes them before they are mixed.
            EnableVoice += (sender, e) => InitWaveOut();
            DisableVoice += (sender, e) => DisposeWaveOutResources();
        }

        /// <summary>
        /// Needs Connect to have run first, because it subscribes to the static command port
        /// without checking it.
        /// </summary>
        public void AddExceptionHandler(PhoneATExceptionHandler handler)
        {
            commandPort.OnException += handler;
        }

        /// <summary>
        /// Any change on a serial control line is treated as the modem going away. A call in
        /// progress is ended before the change is passed on to OnPinChanged.
        /// </summary>
        void commandPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            Log.Instance.WriteLog("FIRST EVENT OF MODEM DISCONNECT " + e.EventType.ToString());

            if (Status == Phone.PhoneStatus.Connecting || Status == Phone.PhoneStatus.Connected)
            {
                Log.Instance.WriteLog("END CALL");
                // EndCall reads this placeholder report as call id 0, duration 0 and end status 0.
                EndCall("0:0,0,0,0");
            }
            OnPinChanged(sender,e);
        }

        public void RemoveExceptionHandler(PhoneATExceptionHandler handler)
        {
            if (commandPort != null)
                commandPort.OnException -= handler;
        }

        public void SetCommandPortBlock(bool block)
        {
            commandPort.BlockNormalCommands = block;
        }

        /// <summary>
        /// Forwards to the command port; a timeout propagates to the caller.
        /// </summary>
        public void Command(String command, bool force=false)
        {
            try
            {
                commandPort.Command(command, force);
            }
            catch (TimeoutException e)
            {
                throw e;
            }
        }

        public override void SendDTMFKey(String key)
        {
            // DTMF is sent only during a connected outgoing call with a known positive call id, as
            // AT^DTMF=<id>,<key>.
            if (status.Equals(PhoneStatus.Connected) && !String.IsNullOrEmpty(key) && activeCallId > 0 && !this.IsIncomingCall)
            {
                commandPort.Command(String.Format("AT^DTMF={0},{1}", activeCallId, key), false);
            }
        }

        public void setCallWaitingEnabled(Boolean enabled)
        {
            // Offline, this does nothing; online, the last CCWA field is 1 to enable call waiting
            // and 0 to disable it.
            if (IsOnline)
            {
                if (enabled)
                    commandPort.Command("AT+CCWA=0,1");
                else
                    commandPort.Command("AT+CCWA=0,0");
            }
        }

        #endregion
        #region Device handling

        public String GetWavFilename()
        {
            // The directory string is concatenated directly with the file name, so it has to end
            // with a path separator.
            return Utils.AppRecordingsDir() + System.Guid.NewGuid().ToString() + ".wav";
        }

        /// <summary>
        /// The checks run in a fixed order: internet, modem ports, then wave devices. The first one
        /// that fails stores a language key in ConnectionError and returns false. Port names found
        /// here are kept for the next Connect.
        /// </summary>
        public Boolean IsConnectionPossible()
        {
            if (!CheckInternetConnection())
            {
                ConnectionError = "lng_nointernetconnection";
                return false;
            }
            commandPortName = ATSerialPort.PortExists("3G PC UI Interface");
            dataPortName = ATSerialPort.PortExists("3G Application Interface");
            // "ERROR" means the port lookup itself failed; an empty name means no port matched.
            if (commandPortName.Equals("ERROR") || dataPortName.Equals("ERROR"))
            {
                Log.Instance.WriteLog("FAIL TO ESTABLISH CONNECTION TO MODEM");
                ConnectionError = "lng_cannotestablishconnectiontomodem";
                return false;
            }
            if (String.IsNullOrEmpty(commandPortName) || String.IsNullOrEmpty(dataPortName))
            {
                Log.Instance.WriteLog("MODEM DETECT FAIL ");
                ConnectionError = "lng_modemnotfound";
                return false;
            }
            Dictionary<String, WaveDevice> availableWaveDevices = GetWaveDevices();
            if (availableWaveDevices.Count == 0)
            {
                ConnectionError = "lng_micnotfound";
                return false;
            }

            return true;

        }

        /// <summary>
        /// Changes network mode
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public void ChangeSystemMode(SystemMode mode)
        {
            if (IsOnline)
            {
                // The G2 string is also the default for any mode the switch does not list.
                String modeString = "AT^SYSCFG=13,1,3FFFFFFF,1,2";
                switch (mode)
                {
                    case SystemMode.G2:
                        modeString = "AT^SYSCFG=13,1,3FFFFFFF,1,2";
                        break;
                    case SystemMode.G3:
                        modeString = "AT^SYSCFG=14,2,3FFFFFFF,1,2";
                        break;
                    case SystemMode.G2Pref:
                        modeString = "AT^SYSCFG=2,1,3FFFFFFF,1,2";
                        break;
                    case SystemMode.G3Pref:
                        modeString = "AT^SYSCFG=2,2,3FFFFFFF,1,2";
                        break;
                    default:
                        break;
                }
                Log.Instance.WriteLog("Changing network mode to "+mode.ToString());
                commandPort.Command(modeString);
            }
            else
            {
                Log.Instance.WriteLog("Network mode changed, while phone is in offline mode");
            }
        }

        /// <summary>
        /// Gets current mode from modem (check mode from PhoneStatusListener object)
        /// </summary>
        /// <returns></returns>
        public void GetCurrentModeSettings()
        {
            // The reply arrives later as a ^SYSCFG line, which port_StatusReceived turns into a
            // ModeChanged event.
            commandPort.Command("AT^SYSCFG?");
        }

        /// <summary>
        /// Sets commands that need to be set after pin check
        /// </summary>
        public void SetCommandsAfterPinReady()
        {
            // +CSSN=1,0 enables the +CSSI notices that signal a waiting call, and +CLIP=1 makes
            // the caller's number appear in reports.
            commandPort.Command("AT+CSSN=1,0");
            commandPort.Command("AT+CLIP=1");
            commandPort.Command("AT+CLVL=5");
            setCallWaitingEnabled(true);
            // SMS storage is the SIM. +CNMI=2,1 reports new messages as +CMTI with their index,
            // which the handler turns into AT+CMGR. +CMGF=0 selects PDU mode, which ParseSmsData
            // expects.
            commandPort.Command("AT+CPMS=\"SM\"");
            commandPort.Command("AT+CNMI=2,1,0,0,0");
            commandPort.Command("AT+CMGF=0");
        }

        public void setRadioEnabled(Boolean enabled)
        {
            // Offline, this does nothing; online, CFUN=1 turns the radio on and CFUN=5 is sent to
            // turn it off.
            if (IsOnline)
            {
                if (enabled)
                {
                    Log.Instance.WriteLog("Enable radio");
                    commandPort.Command("AT+CFUN=1");
                }
                else
                {
                    Log.Instance.WriteLog("Disable radio");
                    commandPort.Command("AT+CFUN=5");
                }
            }
        }

        /// <summary>
        /// Opens no ports or audio; it only marks the phone Idle so the rest of the program can run
        /// without a modem.
        /// </summary>
        public void ConnectOffline()
        {
            _disconnectCalled = false;
            SetStatus(PhoneStatus.Idle);
        }

        /// <summary>
        /// Opens only the command port; the data port is created here but opened by Call or Answer.
        /// Audio failures set ConnectionError and make the method return false, yet the ports stay
        /// open and the status still becomes Idle.
        /// </summary>
        public Boolean Connect()
        {
            Boolean connected = true;
            _disconnectCalled = false;
            commandPort = String.IsNullOrEmpty(commandPortName) ? ATSerialPort.GetPortByIdentifier("3G PC UI Interface", 9600) : ATSerialPort.GetPortByPortName(commandPortName, 9600);
            commandPort.Open();

            // Bytes already waiting in the port are dropped before the first commands are sent.
            commandPort.DiscardInBuffer();
            commandPort.Command("ATE");
            commandPort.Command("AT+CPIN?");
            commandPort.ErrorReceived += new SerialErrorReceivedEventHandler(port_ErrorReceived);
            commandPort.DataReceived += new SerialDataReceivedEventHandler(port_StatusReceived);
            commandPort.PinChanged += new SerialPinChangedEventHandler(commandPort_PinChanged);

            dataPort = String.IsNullOrEmpty(commandPortName) ? ATSerialPort.GetPortByIdentifier("3G Application Interface", 115200) : ATSerialPort.GetPortByPortName(dataPortName, 115200);
            dataPort.ErrorReceived += new SerialErrorReceivedEventHandler(port_ErrorReceived);
            dataPort.DataReceived += new SerialDataReceivedEventHandler(dataPort_DataReceived);

            Dictionary<String, WaveDevice> availableWaveDevices = GetWaveDevices();

            // Clearing the names makes the next Connect look the ports up again unless
            // IsConnectionPossible runs in between.
            commandPortName = dataPortName = String.Empty;
            audioSync = new AudioSync();
            // The sync timer compares the two call recordings while it runs; Call and Answer start
            // it, and HangUp and EndCall stop it.
            audioSync.AudioSyncTickChanged += new AudioSyncTick(TimerAudioSync_Elapsed);

            if (availableWaveDevices != null && availableWaveDevices.Count > 0)
            {
                // The first device the dictionary yields becomes the device for both playback and
                // capture.
                this.waveDevice = availableWaveDevices.First().Value;
                
                try
                {
                    mmDevice = this.waveDevice.getWaveMMDevice();
                    Log.Instance.WriteLog("Default wave device: " + mmDevice.FriendlyName);
                    
                    // ChangeOutDevice moves this subscription to the new endpoint.
                    mmDevice.AudioEndpointVolume.OnVolumeNotification += new AudioEndpointVolumeNotificationDelegate(AudioEndpointVolume_OnVolumeNotification);
                }
                catch (Exception e)
                {
                    ConnectionError = "lng_checkaudiodevice";
                    Log.Instance.WriteLog("Exception while detecting audio devices");
                    Log.Instance.logException(e);
                    connected = false;
                }

                // microphone (Packet 2.0) support
                try
                { 
                    // Capture starts here and runs for the whole connection. waveIn_DataAvailable
                    // discards buffers unless a call is connected. A 20 ms buffer at the default 8
                    // kHz 16-bit mono format is 320 bytes.
                    this.waveIn = new WaveIn();
                    waveIn.DeviceNumber = this.waveDevice.InDeviceNumber;
                    waveIn.BufferMilliseconds = 20;
                    waveIn.StartRecording();
                    waveIn.RecordingStopped += new EventHandler<StoppedEventArgs>(waveIn_RecordingStopped);
                    waveIn.DataAvailable += new EventHandler<WaveInEventArgs>(waveIn_DataAvailable);
                }
                catch (Exception e)
                {
                    ConnectionError = "lng_micnotworking";
                    Log.Instance.WriteLog("Microphone not working");
                    Log.Instance.logException(e);
                    connected = false;
                }
            }
            else
            {
                ConnectionError = "lng_checkaudiodevice";
                Log.Instance.WriteLog("AUDIO DEVICES NOT FOUND!");
                connected = false;
            }
            SetStatus(PhoneStatus.Idle);
            return connected;
        } //Connect

        /// <summary>
        /// Subtracts the microphone recording's length from the incoming recording's length. A lag
        /// of 8000 bytes, half a second at 16000 bytes per second, or more is stored for padding.
        /// For example, 48000 incoming bytes against 36000 microphone bytes gives 12000 missing
        /// bytes.
        /// </summary>
        private void TimerAudioSync_Elapsed(object sender, EventArgs e)
        {
            if (this.waveFileWriterOut != null && this.waveFileWriter != null)
            {
                long outlength = this.waveFileWriterOut.Length;
                long inlength = this.waveFileWriter.Length;
                try
                {
                    int diff = (int)(outlength - inlength);
                    if (diff >= 8000)
                    {
                        Log.Instance.WriteLog(String.Format("AUDIO FILE HAS DELAY: {0} byte", diff));
                        audioSync.MissingBytes = diff;
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.WriteLog("Failed to check audio sync: " + ex.Message);
                }
            }
            else
                Log.Instance.WriteLog("Failed to check audio sync: Writer(s) is null");
        }

        /// <summary>
        /// Pads the microphone recording with zero bytes, which 16-bit PCM plays as silence. The
        /// padding is capped at 24000 bytes. For example, 30000 missing bytes writes 24000, and the
        /// remaining 6000 are dropped because MissingBytes is reset to 0; the next tick measures
        /// the gap again.
        /// </summary>
        private void WriteSilenceToFile()
        {
            Log.Instance.WriteLog(String.Format("INSERTING SILENCE - missing {0} byte", audioSync.MissingBytes));

            int silenceToWrite;
            int maxSilenceToInsert = 24000; // 1.5 seconds
            if (audioSync.MissingBytes > maxSilenceToInsert)
            {
                Log.Instance.WriteLog("SILENCE LIMIT: " + maxSilenceToInsert + " byte");

                silenceToWrite = maxSilenceToInsert;
            }
            else
                silenceToWrite = (int)audioSync.MissingBytes;

            byte[] silenceToInsert = new byte[silenceToWrite];
            this.waveFileWriter.Write(silenceToInsert, 0, silenceToWrite);
            audioSync.HasWriteSilence = true;
            audioSync.MissingBytes = 0;
        }

        public void waveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Audio passes only when the data port is open, playback is running, the microphone
            // recorder exists and the call is Connected. Otherwise the buffer is discarded.
            if (dataPort != null && dataPort.IsOpen && this.waveOut != null && this.waveFileWriter != null && waveOut.PlaybackState == PlaybackState.Playing && status == PhoneStatus.Connected)
            {
                // Each buffer is recorded before it is sent, and any silence padding lands after
                // the current buffer.
                this.waveFileWriter.Write(e.Buffer, 0, e.BytesRecorded);
                audioSync.VolumeDetection(e.Buffer, e.BytesRecorded);

                if (audioSync.CanWriteSilence())
                {
                    WriteSilenceToFile();
                }
                try
                {
                    // A failed write to the data port ends the call.
                    dataPort.Write(e.Buffer, 0, e.BytesRecorded);
                }
                catch
                {
                    Log.Instance.WriteLog("EXCEPTION IN WAVE DEVICE, END CALL");
                    EndCall("0:0,0,0,0");
                }
            }
            else if (status != PhoneStatus.Idle)
            {
                bool dataportNull = dataPort == null;
                bool dataportOpen = true;
                if (dataPort != null && !dataPort.IsOpen)
                    dataportOpen = false;
                bool waveoutNull = (this.waveOut == null);
                bool wavefilewriterNull = (this.waveFileWriter == null);
                PlaybackState waveoutState = PlaybackState.Stopped;

                if (this.waveOut != null)
                    waveoutState = waveOut.PlaybackState;
                if (logLine % 200 == 0)
                {
                    Log.Instance.WriteLog("not writing audio, reason: dataportnull? " + dataportNull + " dataportopen? " + dataportOpen + " waveoutnull? " + waveoutNull + " wavefilewriternull? " + wavefilewriterNull + " waveoutplaybackstate " + waveoutState + " phonestatus " + status);
                }
                logLine++;
            }
        }

        /// <summary>
        /// A normal stop, such as the one in Disconnect, is only logged. An error stop sets the
        /// flag that CheckRecording uses to restart capture.
        /// </summary>
        public void waveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            if(e.Exception != null)
            {
                Log.Instance.WriteLog("waveIn recording has stopped by an error");
                Log.Instance.logException(e.Exception);
                _recordingHasStopped = true;
                return;
            }
            Log.Instance.WriteLog("RECORDING STOPPED");
        }

        /// <summary>
        /// Flips the endpoint's mute twice as a probe, leaving it as it was. A COM error means the
        /// device is gone. On success, capture is restarted if it had stopped. _isCheckingAudio
        /// stays true only for the duration of the probe.
        /// </summary>
        public override Boolean CheckAudioDevice()
        {
            _isCheckingAudio = true;
            try
            {
                mmDevice.AudioEndpointVolume.Mute = !mmDevice.AudioEndpointVolume.Mute;
                mmDevice.AudioEndpointVolume.Mute = !mmDevice.AudioEndpointVolume.Mute;
            }
            catch (COMException exce)
            {
                Log.Instance.WriteLog("Failed to check audio device");
                Log.Instance.logException(exce);
                _isCheckingAudio = false;
                return false;
            }
            catch(Exception e)
            {
                Log.Instance.WriteLog("CheckAudioDevice exception");
                Log.Instance.logException(e);
                _isCheckingAudio = false;
                return false;
            }
            CheckRecording();
            Log.Instance.WriteLog("Default audio device ok");
            _isCheckingAudio = false;
            return true;
        }

        /// <summary>
        /// Restarts only while the endpoint is Active. The flag is cleared even when the restart
        /// throws, so another attempt waits for a new error stop.
        /// </summary>
        public void CheckRecording()
        {
            if (this.waveIn != null && _recordingHasStopped)
            {
                if (mmDevice.State == NAudio.CoreAudioApi.DeviceState.Active)
                {
                    try
                    {
                        this.waveIn.StartRecording();
                        _recordingHasStopped = false;
                        Log.Instance.WriteLog("waveIn recording has been restarted");
                    }
                    catch (Exception e)
                    {
                        Log.Instance.WriteLog("could not restart waveIn recording");
                        Log.Instance.logException(e);
                        _recordingHasStopped = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the endpoint chosen in Connect or ChangeOutDevice; it needs Connect to have set
        /// mmDevice.
        /// </summary>
        public Boolean getMute()
        {
            return mmDevice.AudioEndpointVolume.Mute;
        }

        /// <summary>
        /// Stops the sync timer and microphone capture while keeping the serial ports.
        /// </summary>
        public void ReleaseResourcesBeforeVoIP()
        {
            if (this.audioSync != null)
            {
                this.audioSync.DisposeSyncTimer();
                this.audioSync = null;
            }
            if (this.waveIn != null)
            {
                this.waveIn.StopRecording();
                this.waveIn.Dispose();
            }
        }

        /// <summary>
        /// Runs once per connection. Radio off goes first, and a call in progress is hung up after
        /// its audio is released. Handlers are detached before the command port is closed, so no
        /// further reports get parsed. The close runs on a background thread with a 300 ms wait, so
        /// a blocking Close cannot hold the caller indefinitely. The data port, sync timer,
        /// capture, recorders and thread-pool minimum are released afterwards.
        /// </summary>
        public override void Disconnect()
        {
            if (_disconnectCalled)
                return;

            _disconnectCalled = true;
            if (commandPort != null && commandPort.IsOpen)
            {
                this.setRadioEnabled(false);
                if (status == PhoneStatus.Connected || status == PhoneStatus.Connecting)
                {
                    DisposeWaveOutResources();
                    commandPort.HangUp();
                }
                commandPort.stopCallListUpdates();

                Log.Instance.WriteLog("Release commandport listeners and resources");
                commandPort.ErrorReceived -= new SerialErrorReceivedEventHandler(port_ErrorReceived);
                commandPort.DataReceived -= new SerialDataReceivedEventHandler(port_StatusReceived);

                commandPort.PinChanged -= new SerialPinChangedEventHandler(commandPort_PinChanged);

                // A final line is written to the command port before the close.
                commandPort.WriteLine("\r\n");
                Thread kickSerial = new Thread(CloseAndDisposeSerial) { IsBackground = true };
                kickSerial.Start();
                Thread.Sleep(300);
            }
            
            if (dataPort != null)
            {
                Log.Instance.WriteLog("Release dataport listeners and resources");
                dataPort.DataReceived -= new SerialDataReceivedEventHandler(dataPort_DataReceived);
                dataPort.ErrorReceived -= new SerialErrorReceivedEventHandler(port_ErrorReceived);
                if (dataPort.IsOpen)
                    dataPort.Close();
                dataPort.Dispose();
                Log.Instance.WriteLog("Dataport resources released");
            }

            if (this.audioSync != null)
            {
                this.audioSync.DisposeSyncTimer();
                this.audioSync = null;
            }

            if (this.waveIn != null)
            {
                this.waveIn.StopRecording();
                this.waveIn.Dispose();
            }
            if (this.waveFileWriter != null)
            {
                this.waveFileWriter.Close();
                this.waveFileWriter.Dispose();
            }
            if (this.waveFileWriterOut != null)
            {
                this.waveFileWriterOut.Close();
                this.waveFileWriterOut.Dispose();
            }
            // Restores the minimum worker count that a call may have raised.
            SetThreadPoolMinThreads(false);
            base.Disconnect();
        }

        /// <summary>
        /// Runs on the background thread started by Disconnect; a failure is only logged.
        /// </summary>
        private void CloseAndDisposeSerial()
        {
            try
            {
                Log.Instance.WriteLog("sending close to serial port");
                commandPort.Close();
                Log.Instance.WriteLog("close serial port complete");
                commandPort.Dispose();
                Log.Instance.WriteLog("Commandport resources released");
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Closing serial port failed");
                Log.Instance.logException(e);
            }
        }
        #endregion
        #region AT command handling

        /// <summary>
        /// Offline, this does nothing.
        /// </summary>
        public void UpdateCallList()
        {
            if(IsOnline)
                commandPort.UpdateCallList();
        }

        public void StopCallListUpdates()
        {
            commandPort.stopCallListUpdates();
        }

        public override void GetSignalLevel()
        {
            // The +CSQ reply is parsed in port_StatusReceived and raised as SignalLevelChanged.
            commandPort.Command("AT+CSQ");
        }


        #endregion

        /// <summary>
        /// Records the baseline minimum worker count that SetThreadPoolMinThreads later restores.
        /// </summary>
        private void InitializeMinWorker()
        {
            int minWorkerThreads;
            int minIOCPThreads;

            ThreadPool.GetMinThreads(out minWorkerThreads, out minIOCPThreads);
            _minWorker = minWorkerThreads;
        }

        /// <summary>
        /// While a call runs, the minimum worker count is raised to `increased` if it is lower;
        /// afterwards it is lowered back to the baseline if it is higher. The IOCP minimum is left
        /// as it is. For example, a baseline of 4 rises to 20 for a call and returns to 4, while a
        /// baseline of 32 is never changed.
        /// </summary>
        void SetThreadPoolMinThreads(bool addMoreThreads, int increased=20)
        {
            // Get the current settings.
            int minWorkerThreads;
            int minIOCPThreads;

            ThreadPool.GetMinThreads(out minWorkerThreads, out minIOCPThreads);
            
            // change setting
            if (addMoreThreads)
            {
                if (minWorkerThreads < increased)
                {
                    if (ThreadPool.SetMinThreads(increased, minIOCPThreads))
                    {
                        Log.Instance.WriteLog("The minimum number of threads was increased successfully.");
                    }
                    else
                    {
                        // The minimum number of threads was not changed.
                        Log.Instance.WriteLog("The minimum number of threads was not changed.");
                    }
                }
            }
            else
            {
                if (minWorkerThreads > _minWorker)
                {
                    if (ThreadPool.SetMinThreads(_minWorker, minIOCPThreads))
                    {
                        Log.Instance.WriteLog("The minimum number of threads was decreased successfully.");
                    }
                    else
                    {
                        Log.Instance.WriteLog("The minimum number of threads was not changed.");
                    }
                }
            }
        }


        #region Call handling

        /// <summary>
        /// Resets silence detection, starts the sync timer and raises the thread minimum. The data
        /// port is then opened with stale bytes discarded. EnableVoice runs InitWaveOut, so the
        /// recorders and playback exist before the number is dialled. Connected is set later, by
        /// ^CONN or a CLCC check.
        /// </summary>
        public override void Call(String phoneNumber, Boolean hideNumber = false)
        {
            if (this.audioSync != null)
            {
                this.audioSync.ResetSilenceDetection();
                this.audioSync.StartSyncTimer();
            }
            SetThreadPoolMinThreads(true);
            logLine = 0;
            if (!dataPort.IsOpen)
            {
                dataPort.Open();
            }

            dataPort.DiscardInBuffer();
            lastPhoneNumber = phoneNumber;
            OnEnableVoice(new PhoneEnableAudioOutputEventArgs());

            commandPort.Call(phoneNumber, hideNumber);
            SetStatus(PhoneStatus.Connecting);
        }

        /// <summary>
        /// Acts only while the data port is closed, which stops a second Answer from redoing the
        /// setup. The sync timer is started even when the rest is skipped. Status becomes Connected
        /// without waiting for a modem report.
        /// </summary>
        public override void Answer()
        {
            if (this.audioSync != null)
            {
                this.audioSync.ResetSilenceDetection();
                this.audioSync.StartSyncTimer();
            }
            if (!dataPort.IsOpen)
            {
                SetThreadPoolMinThreads(true);
                dataPort.Open();
                dataPort.DiscardInBuffer();
                OnEnableVoice(new PhoneEnableAudioOutputEventArgs());
               
                commandPort.Answer();
                commandPort.EnableAudio();

                SetStatus(PhoneStatus.Connected);
            }
        }

        /// <summary>
        /// Only sends the hang-up; the call is torn down when the modem reports ^CEND or NO CARRIER
        /// and EndCall runs.
        /// </summary>
        public override void HangUp()
        {
            if (this.audioSync != null)
            {
                this.audioSync.StopSyncTimer();
                this.audioSync.ResetSilenceDetection();
            }
            if (status != PhoneStatus.Hangup)
            {
                lock (_lockClosing)
                {
                    commandPort.HangUp();
                }
            }
        }

        /// <summary>
        /// Stops playback and disposes both recorders, which completes their WAV files so EndCall
        /// can read them. The fields are set to null so later audio callbacks skip writing.
        /// </summary>
        public void DisposeWaveOutResources()
        {
            lock (_lockClosing)
            {
                if (this.waveOut != null)
                {
                    this.waveOut.Stop();
                    this.waveOut.Dispose();
                    this.waveOut = null;
                }
                if (this.waveFileWriter != null)
                {
                    Log.Instance.WriteLog("DISPOSE WAVEOUT!");
                    this.waveFileWriter.Dispose();
                    this.waveFileWriter = null;
                }
                if (this.waveFileWriterOut != null)
                {
                    this.waveFileWriterOut.Dispose();
                    this.waveFileWriterOut = null;
                }
            }
        }

        /// <summary>
        /// Creates the microphone recorder and its file only when none exists, so a repeated call
        /// keeps the current file.
        /// </summary>
        public void InitWaveIn()
        {
            Log.Instance.WriteLog("INITWAVEIN");
            
            if (this.waveFileWriter == null)
            {
                this.outgoingWavFilename = GetWavFilename();
                Log.Instance.WriteLog("CREATE NEW WAVEIN");

                this.waveFileWriter = new WaveFileWriter(this.outgoingWavFilename, new WaveFormat(8000, 16, 1));
                Log.Instance.WriteLog("INITWAVEIN OK");
            }
            Log.Instance.WriteLog("INITWAVEIN END");
        }

        /// <summary>
        /// Clears audio left in the playback buffer so none of it is played in the new call. It
        /// also creates the incoming recorder before the playback output is rebuilt.
        /// </summary>
        public void InitWaveOut()
        {
            Log.Instance.WriteLog("INITWAVEOUT");
            InitWaveIn();
            if (playerWaveProvider.BufferedBytes != 0)
            {
                playerWaveProvider.ClearBuffer();
            }

            if (this.waveFileWriterOut == null)
            {
                incomingWavFilename = GetWavFilename();
                waveFileWriterOut = new WaveFileWriter(incomingWavFilename, new WaveFormat(8000, 16, 1));
            }

            CreateNewWaveOut(true);
            Log.Instance.WriteLog("INITWAVEOUT END");
        }

        #endregion

        /// <summary>
        /// Handled like a control-line change: a call in progress is ended, then OnPinChanged is
        /// called with null event data.
        /// </summary>
        private void port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Log.Instance.WriteLog("SECOND EVENT OF MODEM DISCONNECT, SENDER " + sender.ToString()+ " ,TYPE " + e.EventType.ToString());
            Console.WriteLine("ERRRRRRRRROR IN MODEM PORT!!!!!!!!!!!!");
            if (Status == PhoneStatus.Connecting || Status == PhoneStatus.Connected)
            {
                Log.Instance.WriteLog("END CALL");
                EndCall("0:0,0,0,0");
            }
            OnPinChanged(sender, null);
        }

        /// <summary>
        /// Reads everything available on the data port. A chunk above 960 and up to 8000 bytes is
        /// logged as unusually large. A read failure ends the call.
        /// </summary>
        private void dataPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!dataPort.IsOpen)
            {
                Log.Instance.WriteLog("NOT OPEN");
                return;
            }
            
            byte[] buf = new byte[dataPort.BytesToRead];

            if (buf.Length > 960 && buf.Length <= 8000)
            {
                Log.Instance.WriteLog("byte amount: " + buf.Length);
            }
            if (buf.Length == 0)
                return;

            try
            {
                dataPort.Read(buf, 0, buf.Length);
            }
            catch
            {
                Log.Instance.WriteLog("EXCEPTION IN READING DATAPORT");
                EndCall("0:0,0,0,0");
                return;
            }
            // More than 8000 bytes, half a second of audio, is treated as a backlog: it is
            // recorded but not played, so playback does not fall further behind.
            if (buf.Length > 8000)
            {
                Log.Instance.WriteLog(String.Format("OVERFLOW (buf length: {0})", buf.Length));
                HandleComingAudio(buf, true);
            }
            else
            {
                HandleComingAudio(buf);
            }
        }

        /// <summary>
        /// Does nothing unless playback is running. Queued audio above 4000 bytes, a quarter
        /// second, is cleared before the new chunk is added to keep the delay bounded. For example,
        /// 4800 queued bytes are dropped and playback resumes with the current chunk. Recording
        /// happens only while the call is Connected.
        /// </summary>
        private void HandleComingAudio(byte[] buf, bool fileOnly=false)
        {
            if (this.waveOut != null && waveOut.PlaybackState == PlaybackState.Playing)
            {
                if (!fileOnly)
                {
                    if (playerWaveProvider.BufferedBytes > 4000)
                    {
                        double bufferedSeconds = playerWaveProvider.BufferedDuration.Seconds + (playerWaveProvider.BufferedDuration.Milliseconds / 1000.0);
                        Log.Instance.WriteLog(String.Format("BUFFER delay {0:0.000} s ({1} byte)", bufferedSeconds, playerWaveProvider.BufferedBytes));
                        Log.Instance.WriteLog("CLEARING BUFFER..");

                        playerWaveProvider.ClearBuffer();
                    }

                    playerWaveProvider.AddSamples(buf, 0, buf.Length);
                }
                if (status == PhoneStatus.Connected && this.waveFileWriterOut != null)
                {
                    this.waveFileWriterOut.Write(buf, 0, buf.Length);
                }
            }
        }
        
        

        /// <summary>
        /// A single read can hold several lines, or only part of one. SMS listings are parsed on
        /// the whole chunk because each PDU sits on the line after its header. Each line is then
        /// checked against every prefix in turn, with separate ifs rather than else-ifs. The outer
        /// catch covers the read and the SMS parsing.
        /// </summary>
        private void port_StatusReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                String inData = (sender as ATSerialPort).ReadExisting();

                if (!String.IsNullOrEmpty(inData) && inData.Contains("+CMGL"))
                {
                    List<SmsMessage> messages = ParseSmsData(inData);
                    if (messages.Count > 0)
                        OnSmsMessageListing(new SmsListEventArgs() { Data = messages.ToArray() });
                }

                if (!String.IsNullOrEmpty(inData) && inData.Contains("+CMGR:"))
                {
                    List<SmsMessage> messages = ParseSmsData(inData);
                    if (messages.Count > 0)
                    {
                        foreach (SmsMessage message in messages)
                            OnSmsIncoming(new SmsEventArgs() { Data = message });
                    }
                }
            
                String[] statuses = inData.Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (String line in statuses)
                try
                {
                    OnDataReceived(new PhoneEventArgs() { Data = line });

                    // For "+CMTI: "SM",3", index 3 is read with AT+CMGR=3, but only when
                    // ShowSmsMessages is set. SmsDetected is raised in either case, with a null
                    // index when nothing was read.
                    if (line.IndexOf("+CMTI") == 0)
                    {
                        String index = null;
                        if (line.Contains(',') && ShowSmsMessages)
                        {
                            index = line.Split(',')[1].Trim();
                            Command("AT+CMGR=" + index);
                        }
                        OnSmsDetected(new PhoneEventArgs() { Data = index });
                    }
                    if (line.Contains("SMMEMFULL"))
                    {
                        Log.Instance.WriteLog(String.Format("SIM MEMORY FULL ({0})", line));
                    }

                    // While a call is active, a CLCC line with another id that is not yet known is
                    // recorded as a waiting call and raised once. Otherwise, and only if not
                    // Connected, the status field decides what happens. State 0 while Idle hangs
                    // up a call the program did not start, and state 0 at any other time marks the
                    // call Connected with id 1. State 4 starts incoming-call handling unless it
                    // has already started.
                    if (line.IndexOf("+CLCC") == 0)
                    {
                        if (this.activeCallId >= 0)
                        {
                            int callId = int.Parse(parseCallStatusCommand(line, CallStatusParam.CallID));
                            if (callId != this.activeCallId && !_waitingCalls.ContainsKey(callId))
                            {
                                Log.Instance.WriteLog("New call with command: " + line);
                                String phoneNumber = parseCallStatusCommand(line, CallStatusParam.Phonenumber);
                                _waitingCalls.Add(callId, phoneNumber);
                                OnIncomingCall(new PhoneIncomingCallEventArgs() { PhoneNumber = phoneNumber });
                            }
                        }
                        else if (this.status != PhoneStatus.Connected)
                        {
                            String type = parseCallStatusCommand(line, CallStatusParam.CallType);
                            if (type == "0") // call active
                            {
                                if (this.status == PhoneStatus.Idle)
                                {
                                    Log.Instance.WriteLog("ONGOING CALL WHILE STATUS IS IDLE");
                                    HangUp();
                                }
                                else
                                {
                                    Log.Instance.WriteLog("Setting phonestatus to connected after CLCC check!");
                                    activeCallId = 1;
                                    SetStatus(PhoneStatus.Connected);
                                }
                            }
                            else if (type == "4" && !this.incomingCall) // incoming call
                            {
                                Log.Instance.WriteLog("Incoming call in CLCC: " + line);
                                this.incomingCall = true;
                                String phoneNumber = parseCallStatusCommand(line, CallStatusParam.Phonenumber);
                                lastPhoneNumber = phoneNumber;
                                SetStatus(PhoneStatus.Connecting);
                                OnIncomingCall(new PhoneIncomingCallEventArgs() { PhoneNumber = phoneNumber });
                            }
                        }
                    }

                    // For "Model: X", the text after the colon becomes ModemModel.
                    if (line.IndexOf("Model") == 0)
                    {
                        try
                        {
                            ModemModel = line.Split(':')[1].Trim();
                        }
                        catch
                        {
                            Log.Instance.WriteLog(String.Format("Failed to parse modem model ({0})", line));
                        }
                    }

                    // For "+CSQ: 18,99", the level is 18. The event is raised on every report, but
                    // it is logged only when the level changes.
                    if(line.IndexOf("^RSSI:") == 0 || line.IndexOf("+CSQ:") == 0)
                    {
                        try
                        {
                            Int32 signalLevel = Convert.ToInt32(line.Split(':')[1].Split(',')[0].Trim());
                            OnSignalLevelChanged(new PhoneEventArgs() { SignalLevel = signalLevel });
                            if (LastSignalLevel != signalLevel)
                            {
                                LastSignalLevel = signalLevel;
                                Log.Instance.WriteLog("GSM Signal level changed: " + line);
                            }
                        }
                        catch
                        {
                            Log.Instance.WriteLog(String.Format("Failed to parse signal ({0})", line));
                        }
                    }

                    // An origination id other than 1 means another call is already up. The new
                    // call is hung up and ended as failed, through EndCall(null), with call id -1.
                    if (line.IndexOf("^ORIG:") == 0)
                    {
                        int call_id = 0;
                        if (int.TryParse(line.Split(':')[1].Split(',')[0].Trim(), out call_id))
                        {
                            if (call_id != 1)
                            {
                                Log.Instance.WriteLog("ORIG FAIL -hangup kutsuttu - call id = " + call_id);
                                HangUp();
                                ManualEndCall(false);
                            }
                            else
                                Log.Instance.WriteLog("ORIG OK, CALL ID = " + call_id);
                        }
                    }

                    // Incoming calls are detected through the CLCC branch. A RING only restarts
                    // the call-list updates and asks for AT+CLCC, and only when no incoming call
                    // is being handled.
                    if (line.IndexOf("RING") == 0)
                    {
                        if (!this.incomingCall)
                        {
                            Log.Instance.WriteLog("RING - Incoming call detected");
                            commandPort.RestartCallListUpdate();
                            Command("AT+CLCC");
                            
                        }
                    }

                    // Code 3 is the standard notice that a call is waiting.
                    if (line.IndexOf("+CSSI:") == 0)
                    {
                        String ssNotificationCode = line.Split(':')[1].Trim();
                        if (!String.IsNullOrEmpty(ssNotificationCode) && ssNotificationCode.Equals("3"))
                            OnWaitingCallPending();
                    }

                    if (line.IndexOf("^CONF:") == 0)
                    {
                        commandPort.EnableAudio();
                        Log.Instance.WriteLog(String.Format("{0} Enabling audio", line));
                    }

                    // For "^CONN:1,0", the active call id becomes 1 and the status becomes
                    // Connected. A field that does not parse throws into the per-line catch.
                    if (line.IndexOf("^CONN:") == 0)
                    {
                        Log.Instance.WriteLog(String.Format("CONN received ({0})", line));

                        String data = line.Split(':')[1].Split(',')[0].Trim();
                        activeCallId = int.Parse(data);
                        SetStatus(PhoneStatus.Connected);
                    }
                
                    // Id 1, or the active id, ends the main call. Any other id is a waiting call
                    // that has ended; audio is re-enabled for the call still running. The id is
                    // removed from the waiting list either way.
                    if (line.IndexOf("^CEND:") == 0)
                    {
                        Log.Instance.WriteLog("Call ended with command: " + line);
                        int callId = int.Parse(line.Split(':')[1].Split(',')[0].Trim(' ', '"'));
                        if (callId == 1 || callId == this.activeCallId)
                        {
                            EndCall(line);
                        }
                        else
                        {
                            commandPort.EnableAudio();
                        }

                        _waitingCalls.Remove(callId);
                    }

                    // The first field 13 becomes G2, 14 becomes G3 and any other value becomes
                    // NO_SERVICE. ModeChanged is raised only when the mapped value is above zero.
                    if (line.IndexOf("^SYSCFG:") == 0)
                    {
                        try
                        {
                            int uiMode = int.Parse(line.Split(':')[1].Split(',')[0].Trim(' ', '"'));
                            SystemResponseMode responseMode = SystemResponseMode.NO_SERVICE;
                            if (uiMode == 13)
                                responseMode = SystemResponseMode.G2;
                            else if (uiMode == 14)
                                responseMode = SystemResponseMode.G3;

                            if (responseMode > 0)
                            {
                                OnModeChanged(new PhoneModeEventArgs() { 
                                    Mode = (int)responseMode,
                                    SubMode = String.Empty
                                });
                            }
                        }
                        catch
                        {
                            Log.Instance.WriteLog(String.Format("Failed to parse system info ({0})", line));
                        }
                    }

                    // For "^MODE:5,7", ModeChanged carries mode 5 and the submode "HSDPA & HSUPA".
                    if (line.IndexOf("^MODE:") == 0)
                    {
                        try
                        {
                            String[] modeFields = line.Split(':')[1].Split(',');
                            int mode = int.Parse(modeFields[0].Trim(' ', '"'));
                            int submode = int.Parse(modeFields[1].Trim(' ', '"'));
                            String submodeName = GetSubModeName(submode);

                            OnModeChanged(new PhoneModeEventArgs()
                            {
                                Mode = mode,
                                SubMode = submodeName
                            });
                        }
                        catch
                        {
                            Log.Instance.WriteLog(String.Format("Failed to parse mode ({0})", line));
                        }
                    }

                    // Any line containing IMEI with a colon sets Imei to the text between the
                    // first and second colon.
                    if (line.Contains("IMEI"))
                    {
                        String[] splittedStatus = line.Split(':');
                        if (splittedStatus.Count() > 1)
                            Imei = splittedStatus[1].Trim();
                    }

                    // EndCall returns at once if the call was already ended by ^CEND.
                    if (line.IndexOf("NO CARRIER") == 0)
                    {
                        EndCall("0:0,0,0,0");
                    }
                }
                catch (Exception lineError)
                {
                    // A line that cannot be handled is reported alone; the lines after it in the
                    // same read are still handled.
                    Log.Instance.WriteLog("EXCEPTION IN MODEM AT HANDLER! " + line);
                    Log.Instance.logException(lineError);
                    Error(new PhoneEventErrorArgs() { ErrorMessage = lineError.Message });
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("EXCEPTION IN MODEM AT HANDLER!");
                Log.Instance.logException(ex);
                Error(new PhoneEventErrorArgs() { ErrorMessage = ex.Message });
            }
        }

        /// <summary>
        /// Returns one comma field after the first colon, with spaces and quotes trimmed. The enum
        /// values are field indexes, so id is 0, type is 2 and number is 5; a field the line does
        /// not have, such as the number of a withheld caller, is empty.
        /// </summary>
        private String parseCallStatusCommand(String command, CallStatusParam param)
        {
            // Only the text between the first and second colon is split into fields.
            String[] fields = command.Split(':')[1].Split(',');
            return (int)param < fields.Length ? fields[(int)param].Trim(' ', '"') : String.Empty;
        }

        /// <summary>
        /// Returns -1 when no name is given; otherwise the base class resolves the name for the
        /// given device type.
        /// </summary>
        public override int GetSelectedDeviceNumber(DeviceType type, String selectedDeviceName)
        {
            int demanded = -1;
            if (!String.IsNullOrEmpty(selectedDeviceName))
                demanded = base.GetDeviceNumberByName(type, selectedDeviceName);

            return demanded;
        }

        /// <summary>
        /// Uses the stored output number when it is 0 or above. Otherwise it returns the first
        /// WaveOut device whose trimmed product name occurs inside the friendly name of the default
        /// render endpoint. It returns -1 when there is no device or no match. The match is a
        /// substring test, so a short product name can match more than one endpoint.
        /// </summary>
        public int GetOutDeviceNumber()
        {
            int devicenumber = -1;

            if (waveDevice != null)
            {
                if (waveDevice.OutDeviceNumber > -1)
                    devicenumber = waveDevice.OutDeviceNumber;
                else
                {
                    //WaveOut support
                    MMDeviceEnumerator mmdeviceenumerator = new MMDeviceEnumerator();
                    MMDevice mmdevice = mmdeviceenumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    if (mmdevice != null)
                    {
                        for (int i = 0; i < WaveOut.DeviceCount; i++)
                        {
                            WaveOutCapabilities caps = WaveOut.GetCapabilities(i);
                            string productName = caps.ProductName.Trim();

                            if (mmdevice.FriendlyName.Contains(productName))
                                return i;
                        }
                        
                    }
                }
            }
            return devicenumber;
        }

        /// <summary>
        /// Same as GetOutDeviceNumber, but for capture devices against the default capture
        /// endpoint.
        /// </summary>
        private int GetInDeviceNumber()
        {
            int devicenumber = -1;

            if (waveDevice != null)
            {
                if (waveDevice.InDeviceNumber > -1)
                    devicenumber = waveDevice.InDeviceNumber;
                else
                {
                    //WaveIn support
                    MMDeviceEnumerator mmdeviceenumerator = new MMDeviceEnumerator();
                    MMDevice mmdevice = mmdeviceenumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                    if (mmdevice != null)
                    {
                        for (int i = 0; i < WaveIn.DeviceCount; i++)
                        {
                            WaveInCapabilities caps = WaveIn.GetCapabilities(i);
                            string productName = caps.ProductName.Trim();

                            if (mmdevice.FriendlyName.Contains(productName))
                                return i;
                        }
                        
                    }
                }
            }
            return devicenumber;
        }

        /// <summary>
        /// Moves the volume subscription from the old endpoint to the new one. The playback output
        /// is rebuilt only during a call; otherwise the next call picks up the new device.
        /// </summary>
        public override void ChangeOutDevice(DeviceListItem outDevice)
        {
            DisconnectCurrentOutDevice();
            waveDevice.OutDeviceNumber = outDevice.DeviceNumber;
            waveDevice.OutDeviceId = outDevice.DeviceId;
            waveDevice.OutDeviceName = outDevice.DeviceName;
            mmDevice.AudioEndpointVolume.OnVolumeNotification -= new AudioEndpointVolumeNotificationDelegate(AudioEndpointVolume_OnVolumeNotification);
            mmDevice = this.waveDevice.getWaveMMDevice();
            mmDevice.AudioEndpointVolume.OnVolumeNotification += new AudioEndpointVolumeNotificationDelegate(AudioEndpointVolume_OnVolumeNotification);
            if (this.status == PhoneStatus.Connecting || this.status == PhoneStatus.Connected)
            {
                CreateNewWaveOut(false);
            }
        }

        /// <summary>
        /// Updates the stored capture device, then recreates the capture only if one is running.
        /// </summary>
        public override void ChangeInDevice(DeviceListItem inDevice)
        {
            waveDevice.InDeviceNumber = inDevice.DeviceNumber;
            waveDevice.InDeviceId = inDevice.DeviceId;
            waveDevice.InDeviceName = inDevice.DeviceName;
            ReConnectCurrentInDevice();
        }

        /// <summary>
        /// Handlers are detached before the stop and attached again after the restart, so the old
        /// capture's stop is never reported as an error.
        /// </summary>
        private void ReConnectCurrentInDevice()
        {
            if (this.waveIn != null)
            {
                this.waveIn.DataAvailable -= new EventHandler<WaveInEventArgs>(waveIn_DataAvailable);
                this.waveIn.RecordingStopped -= new EventHandler<StoppedEventArgs>(waveIn_RecordingStopped);
                this.waveIn.StopRecording();
                this.waveIn.Dispose();
                this.waveIn = null;
                this.waveIn = new WaveIn();
                this.waveIn.DeviceNumber = this.waveDevice.InDeviceNumber;
                waveIn.BufferMilliseconds = 20;
                this.waveIn.StartRecording();
                this.waveIn.RecordingStopped += new EventHandler<StoppedEventArgs>(waveIn_RecordingStopped);
                this.waveIn.DataAvailable += new EventHandler<WaveInEventArgs>(waveIn_DataAvailable);
            }
        }

        private String GetSubModeName(int submode)
        {
            String sub = String.Empty;
            // 7 is given a combined label, submodes in the enum range map to their names, and
            // anything else gives an empty string.
            if (submode == 7)
                sub = "HSDPA & HSUPA";
            else if (submode >= (int)SubSystems.GSM && submode <= (int)SubSystems.HSPA_PLUS)
                sub = ((SubSystems)submode).ToString();
            return sub;
        }

        /// <summary>
        /// The flag only selects the log text. EndCall(null) marks the call failed, with call id
        /// -1, duration 0 and the OTHER_CAUSE status.
        /// </summary>
        public void ManualEndCall(Boolean jammed=true)
        {
            String phrase = jammed ? "MANUAL HANG UP - CALL JAMMED" : "MANUAL HANG UP - OUTGOING CALL NOT MAIN CALL";
            Log.Instance.WriteLog(phrase);
            EndCall(null);
        }

        private void EndCall(String command)
        {
            // A call ends once: a later end report, such as NO CARRIER after ^CEND, finds none.
            if (status != PhoneStatus.Connecting && status != PhoneStatus.Connected)
                return;
            // Stops the sync timer and lowers the thread minimum before anything else. Status
            // becomes Hangup before the audio is closed, so capture callbacks stop writing.
            if (this.audioSync != null)
            {
                this.audioSync.StopSyncTimer();
                this.audioSync.ResetSilenceDetection();
            }
            SetThreadPoolMinThreads(false);
            SetStatus(PhoneStatus.Hangup);
            activeCallId = -1;

            String[] parameters = null;
            int endStatus = (int)PhoneCallEndedEventArgs.CallEndStatus.OTHER_CAUSE;
            Boolean callFailed = false;

            // For "^CEND:1,12,104,16", the call id is 1, the duration 12 and the end status 104.
            // If the third field equals CM_CALL_END_LL_CAUSE and a fourth field exists, that field
            // is negated; a 16 there becomes -16.
            if (!String.IsNullOrEmpty(command))
            {
                parameters = command.Split(':')[1].Split(',');

                endStatus = Convert.ToInt32(parameters[2]);
                if (endStatus == (int)PhoneCallEndedEventArgs.CallEndStatus.CM_CALL_END_LL_CAUSE && parameters.Length > 3)
                    endStatus = (0 - Convert.ToInt32(parameters[3]));
            }
            else
            {
                parameters = new String[2] { "-1", "0" };
                callFailed = true;
            }
                        
            // DisableVoice disposes the recorders, which completes both WAV files before they are
            // mixed below.
            OnDisableVoice(new PhoneDisableAudioOutputEventArgs());
            

            if (dataPort.IsOpen)
            {
                dataPort.Close();
            }
            // Both legs are mixed only when both recordings exist. The incoming leg is amplified
            // threefold relative to the microphone. With PadWithZeroes off, each input ends at its
            // own length, so the mixer stream ends and CreateWaveFile can finish.
            if (incomingWavFilename != null && outgoingWavFilename != null)
            {
                WaveChannel32 input = new WaveChannel32(new WaveFileReader(incomingWavFilename));
                WaveChannel32 output = new WaveChannel32(new WaveFileReader(outgoingWavFilename));
                
                input.Volume = 3;
                output.Volume = 1;

                input.PadWithZeroes = false;
                output.PadWithZeroes = false;

                WaveMixerStream32 outputStream = new WaveMixerStream32();
                outputStream.AddInputStream(input);
                outputStream.AddInputStream(output);
                combinedWavFilename = GetWavFilename();
                // Wave32To16Stream converts the 32-bit float mix back to 16-bit PCM for the file.
                WaveFileWriter.CreateWaveFile(combinedWavFilename, new Wave32To16Stream(outputStream));
                input.Dispose();
                output.Dispose();

                // The encoder is expected to write an .ogg beside the WAV; the event reports that
                // path only if the file exists when the process exits.
                String oggFileName = (combinedWavFilename.Replace(".wav", ".ogg"));

                Process p = new Process();
                p.StartInfo = new ProcessStartInfo();
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.FileName = "oggenc2.exe";
                p.StartInfo.Arguments = "\"" + combinedWavFilename + "\"";
                p.EnableRaisingEvents = true; // enable for p.exited
                // Runs when the encoder exits, on the thread raising Exited, or directly if it
                // failed to start. The mix is kept as lastCall.wav and the GUID-named copy is
                // deleted. Status stays Hangup until this handler raises CallEnded and sets Idle.
                EventHandler encoded = (sender, e) =>
                {
                    if (combinedWavFilename != null)
                    {
                        if (File.Exists(combinedWavFilename))
                        {
                            try
                            {
                                File.Copy(combinedWavFilename, Utils.AppRecordingsDir() + "lastCall.wav", true);
                                File.Delete(combinedWavFilename);
                            }
                            catch(Exception err)
                            {
                                Log.Instance.WriteLog("failed to copy audio file as lastCall.wav");
                                Log.Instance.logException(err);
                            }
                        }
                        combinedWavFilename = null;
                    }
                    logLine = 0;
                    OnCallEnded(new PhoneCallEndedEventArgs()
                    {
                        PhoneNumber = lastPhoneNumber,
                        Filename = File.Exists(oggFileName) ? oggFileName : null,
                        CallID = Convert.ToInt32(parameters[0]),
                        Duration = Convert.ToInt32(parameters[1]),
                        EndStatus = (PhoneCallEndedEventArgs.CallEndStatus)Enum.ToObject(typeof(PhoneCallEndedEventArgs.CallEndStatus), endStatus),
                        WasIncomingCall = incomingCall,
                        CallFailed = callFailed
                    });
                    incomingCall = false;
                    SetStatus(PhoneStatus.Idle);                

                };
                p.Exited += encoded;
                try
                {
                    p.Start();
                }
                catch (Exception startError)
                {
                    // Without the encoder the call is reported at once, with no .ogg file.
                    Log.Instance.WriteLog("Failed to start oggenc2.exe");
                    Log.Instance.logException(startError);
                    encoded(p, EventArgs.Empty);
                }
            }
            else
            {
                OnCallEnded(new PhoneCallEndedEventArgs()
                {
                    PhoneNumber = lastPhoneNumber,
                    Filename = null,
                    CallID = Convert.ToInt32(parameters[0]),
                    Duration = Convert.ToInt32(parameters[1]),
                    EndStatus = (PhoneCallEndedEventArgs.CallEndStatus)Enum.ToObject(typeof(PhoneCallEndedEventArgs.CallEndStatus), endStatus),
                    WasIncomingCall = incomingCall,
                    CallFailed = callFailed
                });
                incomingCall = false;
                SetStatus(PhoneStatus.Idle);
            }

            // Runs without waiting for the encoder; only the two per-leg recordings are deleted,
            // since the mix was already written.
            PostCallCleanUp();
        }

        /// <summary>
        /// Cut wav file from start and end time 
        /// </summary>
        /// <param name="inPath"></param>
        /// <param name="outPath"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public void TrimWavFile(string inPath, string outPath, TimeSpan start, TimeSpan end)
        {
            using (WaveFileReader reader = new WaveFileReader(inPath))
            {
                using (WaveFileWriter writer = new WaveFileWriter(outPath, reader.WaveFormat))
                {
                    // Bytes per millisecond comes from integer division. At 8 kHz 16-bit mono that
                    // is 16000 / 1000 = 16, so a start of 1.5 s gives 1500 × 16 = 24000 bytes.
                    // Rounding down to BlockAlign keeps each position on a sample boundary.
                    int bytesPerMillisecond = reader.WaveFormat.AverageBytesPerSecond / 1000;

                    int startPos = (int)start.TotalMilliseconds * bytesPerMillisecond;
                    startPos = startPos - startPos % reader.WaveFormat.BlockAlign;

                    // endPos is passed to Trim as an absolute end position, not as an amount cut
                    // from the end.
                    int endPos = (int)end.TotalMilliseconds * bytesPerMillisecond;
                    endPos = endPos - endPos % reader.WaveFormat.BlockAlign;

                    Trim(reader, writer, startPos, endPos);
                }
            }
        }

        /// <summary>
        /// Positions are byte offsets within the reader's audio data. Copying runs in chunks of up
        /// to 1024 bytes until endPos or the end of the file, whichever comes first.
        /// </summary>
        private void Trim(WaveFileReader reader, WaveFileWriter writer, int startPos, int endPos)
        {
            reader.Position = startPos;
            byte[] buffer = new byte[1024];
            while (reader.Position < endPos && reader.Position < reader.Length)
            {
                int bytesRequired = (int)(endPos - reader.Position);
                if (bytesRequired > 0)
                {
                    int bytesToRead = Math.Min(bytesRequired, buffer.Length);
                    int bytesRead = reader.Read(buffer, 0, bytesToRead);
                    if (bytesRead > 0)
                    {
                        writer.Write(buffer, 0, bytesRead);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes both per-leg recordings if they exist and clears their paths so the next call
        /// creates new ones.
        /// </summary>
        public void PostCallCleanUp()
        {
            if (incomingWavFilename != null)
            {
                if (File.Exists(incomingWavFilename))
                    File.Delete(incomingWavFilename);
                    
                incomingWavFilename = null;
            }
            if (outgoingWavFilename != null)
            {
                if (File.Exists(outgoingWavFilename))
                    File.Delete(outgoingWavFilename);

                outgoingWavFilename = null;
            }
        }

        #region Message handling

        /// <summary>
        /// In PDU mode each +CMGL or +CMGR header line is followed by the PDU on the next line, and
        /// the extra i++ skips that PDU line. A header with no following line, or a PDU that fails
        /// to decode, is logged and the scan goes on. Parts of a multipart message are appended in
        /// arrival order under the sender's number. A first part is always stored, even when it
        /// reports no more parts. Any later part updates the received time, and a part with
        /// MoreMessages false completes the message.
        /// </summary>
        private List<SmsMessage> ParseSmsData(String data)
        {
            String[] lines = data.Split(new String[]{ "\r\n" }, StringSplitOptions.None);
            List<SmsMessage> messages = new List<SmsMessage>();
            for (int i = 0; i < lines.Count(); i++)
            {
                try
                {
                    if (lines[i].StartsWith("+CMGL") || lines[i].StartsWith("+CMGR"))
                    {
                        Log.Instance.WriteLog("SMS MESSAGE FOUND");

                        SmsMessage message = this.ConvertPduToSmsMessage(lines[i + 1], true);
                        if (message.IsMultipart)
                        {
                            lock (_multipartSms)
                            {
                               KeyValuePair<String, SmsMessage> kvp = _multipartSms.FirstOrDefault(x => x.Key.Equals(message.Phone));
                                // A default KeyValuePair has a null key, which marks "no pending
                                // message from this sender".
                                if(kvp.Equals(default(KeyValuePair<String, SmsMessage>)))
                                {
                                    _multipartSms.Add(new KeyValuePair<string, SmsMessage>(message.Phone, message));
                                }
                                else
                                {
                                    kvp.Value.MessageReceived = message.MessageReceived;
                                    kvp.Value.Message += message.Message;
                                    if (!message.MoreMessages)
                                    {
                                        messages.Add(kvp.Value);
                                        _multipartSms.Remove(kvp);
                                    }
                                }
                            }
                        }
                        else
                        {
                            messages.Add(message);
                        }
                        i++;
                    }
                }
                catch(Exception e)
                {
                    Log.Instance.WriteLog("Failed to parse sms message");
                    Log.Instance.logException(e);
                }
            }
            
            return messages;
        }

        /// <summary>
        /// An entry whose last part arrived more than two minutes ago is delivered as received,
        /// complete or not. Keys are collected first and removed after the loop, because the list
        /// cannot change while it is being enumerated.
        /// </summary>
        public void CheckOldMultipartMessages()
        {
            lock (_multipartSms)
            {
                if (_multipartSms != null && _multipartSms.Count > 0)
                {
                    List<String> keyList = new List<String>();
                    foreach (KeyValuePair<String, SmsMessage> kvp in _multipartSms)
                    {
                        if ((DateTime.Now - kvp.Value.MessageReceived).TotalMinutes > 2)
                        {
                            Log.Instance.WriteLog(String.Format("OLD MESSAGE FOUND FROM ({0})", kvp.Key));
                            OnSmsIncoming(new SmsEventArgs() { Data = kvp.Value });
                            keyList.Add(kvp.Key);
                        }
                    }
                    foreach(var key in keyList)
                    {
                       KeyValuePair<String, SmsMessage> found = _multipartSms.FirstOrDefault(x => x.Key.Equals(key));
                       if (!found.Equals(default(KeyValuePair<String, SmsMessage>)))
                           _multipartSms.Remove(found);
                    }
                }
            }
        }

        private SmsMessage ConvertPduToSmsMessage(String pduString, bool includesSmscData = true)
        {
            IncomingSmsPdu pdu = IncomingSmsPdu.Decode(pduString, includesSmscData);
            // The cast throws for PDUs that are not SMS-DELIVER; ParseSmsData catches and logs it.
            SmsDeliverPdu deliverPdu = (SmsDeliverPdu)pdu;
            bool isMultipart = pdu.UserDataHeaderPresent;

            // For multipart messages the header text is dropped: its 6 octets read as the first 7
            // characters in GSM 7-bit, and as the first 3 in UCS2 (data coding 0x08, or the 0xE0
            // group). A shorter body throws.
            int headerLength = (pdu.DataCodingScheme & 0xCC) == 0x08 || (pdu.DataCodingScheme & 0xF0) == 0xE0 ? 3 : 7;
            String sanitizedMessage = isMultipart ? pdu.UserDataText.Substring(headerLength, pdu.UserDataText.Length-headerLength) : pdu.UserDataText;
            
            // Date is the timestamp in the PDU itself. MessageReceived is local arrival time,
            // which CheckOldMultipartMessages uses to age out incomplete messages.
            SmsMessage message = new SmsMessage()
            {
                IsRead = false,
                Phone = deliverPdu.OriginatingAddress,
                Message = sanitizedMessage,
                Date = pdu.GetTimestamp().ToDateTime(),
                IsMultipart = isMultipart,
                MoreMessages = deliverPdu.MoreMessages,
                MessageReceived = DateTime.Now
            };
            return message;
        }
        #endregion

        private enum CallStatusParam
        {
            CallID = 0,
            CallType = 2,
            Phonenumber = 5
        }
    }
}
