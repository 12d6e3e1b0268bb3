using ZENTATRO.HitCall.Data;
using SIPVoipSDK;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ZENTATRO.HitCall.Telephony
{
    public class VoIPPhone : Phone
    {
        /// <summary>
        /// SDK phone object; every call-control step and the config go through it, and its
        /// callbacks are wired in the constructor.
        /// </summary>
        private CAbtoPhone AbtoPhone;
        /// <summary>
        /// One LineInfo per SDK line id 1 to 8, rebuilt by VoipPhoneConfiguration; empty until
        /// then, so GetLine finds no line before configuration.
        /// </summary>
        private List<LineInfo> LineConnections;

        /// <summary>
        /// Set by Disconnect and cleared by Connect; while set, GetLine returns null, so SDK
        /// callbacks that arrive after Disconnect find no line.
        /// </summary>
        private bool disconnectCalled = false;
        /// <summary>
        /// Keeps Initialize from running again on a second VoipPhoneConfiguration; the config
        /// itself is still applied on every call.
        /// </summary>
        private bool phoneInitialized = false;

        /// <summary>
        /// Number of the current call; ChangeTransportProtocol treats a non-empty value as a call
        /// in progress, and OnClearedCall sets it back to empty.
        /// </summary>
        private string phoneNumber;

        private string incomingWavFilename;
        private WaveFileWriter waveFileWriterOut;

        /// <summary>
        /// Empty when the account has no echo-test number, which makes CallEchoTest return false.
        /// </summary>
        private string echoTestNumber;
        /// <summary>
        /// While set, an established call does not switch the status to Connected and the cleared
        /// call raises no call-ended event; OnClearedCall clears it when the call is wrapped up.
        /// </summary>
        private bool callingEchoTest = false;
        /// <summary>
        /// Transport requested while a call was in progress; OnClearedCall applies it and clears it
        /// at its end.
        /// </summary>
        private TransportProtocol? _pendingTransportChange = null;
        /// <summary>
        /// Line whose incoming call has been announced; while set, later incoming calls raise no
        /// event and OnEstablishedConnection leaves phoneNumber alone. Released when that line's
        /// call is established or cleared.
        /// </summary>
        private int? _incomingCallLineId = null;

        /// <summary>
        /// Stopped and restarted in OnEstablishedCall, read for the call-ended Duration and reset
        /// to zero when the call is wrapped up.
        /// </summary>
        private Stopwatch callTimer;
        /// <summary>
        /// SIP domain from the user's account, used as the host part of every outgoing SIP address.
        /// </summary>
        private string voipDomain;

        public event VoipErrorReceived VoipErrorReceived;

        /// <summary>
        /// Only creates the SDK object, the empty line list and the timer, and subscribes the
        /// callbacks; LineConnections stays empty until VoipPhoneConfiguration runs.
        /// </summary>
        public VoIPPhone()
        {
            AbtoPhone = new CAbtoPhone();
            LineConnections = new List<LineInfo>();
            callTimer = new Stopwatch();

            AbtoPhone.OnInitialized += AbtoPhone_OnInitialized;
            AbtoPhone.OnRegistered += AbtoPhone_OnRegistered;
            AbtoPhone.OnPhoneNotify += AbtoPhone_OnPhoneNotify;
            AbtoPhone.OnEstablishedConnection += AbtoPhone_OnEstablishedConnection;
            AbtoPhone.OnIncomingCall += AbtoPhone_OnIncomingCall;
            AbtoPhone.OnEstablishedCall += AbtoPhone_OnEstablishedCall;
            AbtoPhone.OnClearedConnection += AbtoPhone_OnClearedConnection;
            AbtoPhone.OnClearedCall += AbtoPhone_OnClearedCall;
        }

        /// <summary>
        /// Raises VoipErrorReceived with this phone as sender; does nothing when no handler is
        /// attached.
        /// </summary>
        protected virtual void OnVoipErrorReceived(PhoneEventErrorArgs e)
        {
            if (VoipErrorReceived != null)
                VoipErrorReceived(this, e);
        }

        /**
         * Try to reset the line that is currently processing an incoming call,
         * if the event that triggered this call is from it.
         */
        private void tryResetIncomingCallLine(int lineId)
        {
            if (_incomingCallLineId != null)
            {
                if (_incomingCallLineId == lineId)
                {
                    _incomingCallLineId = null;
                }
            }
        }


        /// <summary>
        /// Id of the first line, in list order 1 to 8, whose call is established; null when none
        /// is, which OnClearedCall uses to decide whether a cleared call ends the active call.
        /// </summary>
        public int? ActiveLineId
        {
            get
            {
                LineInfo activeLine = LineConnections.FirstOrDefault(x => x.callEstablished);
                return activeLine == null ? null : (int?)activeLine.id;
            }
        }

        /// <summary>
        /// Expects user to be a User; any other type makes the cast throw InvalidCastException.
        /// Sets registration, timing, logging, audio processing, codec order and transport, applies
        /// the config, then initializes the SDK on the first call only. Exceptions from Initialize
        /// or the line setup are logged and swallowed.
        /// </summary>
        public void VoipPhoneConfiguration(object user, TransportProtocol transport, string clientVersion)
        {

            VoIPUser voipUser = ((User)user).VoIPUserInfo;
            
            var config = AbtoPhone.Config;

            // The account's SIP address serves as registration domain and as the allowed remote
            // IP, and is kept in voipDomain for building call addresses.
            config.RegDomain = voipDomain = voipUser.SipAddress;
            config.AllowedRemoteIP = voipUser.SipAddress;
            config.RegUser = voipUser.User;
            config.RegPass = voipUser.Password;

            // A null echo-test number is stored as empty so CallEchoTest can check a single case.
            echoTestNumber = String.IsNullOrEmpty(voipUser.EchoTestNumber) ? "" : voipUser.EchoTestNumber;

            config.UserAgent = clientVersion;
            config.CallerId = ((User)user).Name;
            // Fixed SDK timing values; Disconnect later overwrites RegExpire with 0.
            config.KeepAliveTimeSIP = 10;
            config.RegExpire = 100;
            config.CallInviteTimeout = 40;
            config.LogLevel = LogLevelType.eLogDebug;
            // Logs go to a HitCall folder under the common application data folder.
            config.LogPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData)
                              + @"\HitCall\";

            config.IntenalVolumeImplEnabled = true;
            config.EchoCancelationEnabled = 1;
            config.NoiseReductionEnabled = 1;

            // Codec preference list passed to the SDK as one '|'-separated string.
            config.SetCodecOrder("G.729A|GSM|G.711 a-law|", 0);
            // UDP maps to 1 and every other TransportProtocol value to 2; ChangeTransportProtocol
            // uses the same mapping.
            config.SignallingTransport = (transport.Equals(TransportProtocol.UDP)) ? 1 : 2;

            config.LicenseUserId = "{LICENSE_USER_ID}";
            config.LicenseKey = "{LICENSE_KEY}";

            // Applied before Initialize, so the first initialization already runs with these
            // settings.
            AbtoPhone.ApplyConfig();
            try
            {
                // phoneInitialized is set only after Initialize returns, so an Initialize that
                // throws leaves it false and is tried again on the next configuration.
                if (!phoneInitialized) AbtoPhone.Initialize();
                phoneInitialized = true;

                AbtoPhone.RecordVolume = 100;
                AbtoPhone.PlaybackVolume = 50;

                // Rebuilding discards every line's flags and connection map; the ids 1 to 8 are
                // what GetLine and the SDK callbacks look lines up by.
                if (LineConnections.Count != 0) LineConnections.Clear();
                LineConnections.Add(new LineInfo(1));
                LineConnections.Add(new LineInfo(2));
                LineConnections.Add(new LineInfo(3));
                LineConnections.Add(new LineInfo(4));
                LineConnections.Add(new LineInfo(5));
                LineConnections.Add(new LineInfo(6));
                LineConnections.Add(new LineInfo(7));
                LineConnections.Add(new LineInfo(8));
            }

            catch (Exception e)
            {
                Log.Instance.WriteLog(e.Message);
            }
        }

        /// <summary>
        /// Takes the first entry from GetWaveDevices, resolves its output endpoint and subscribes
        /// to its volume notifications. Returns false with ConnectionError set when no device is
        /// found or resolving throws; the status becomes Idle either way. Also clears
        /// disconnectCalled so lines and Disconnect work again.
        /// </summary>
        public bool Connect()
        {
            bool connectedOk = true;
            disconnectCalled = false;

            var waveDevices = GetWaveDevices();

            if (waveDevices != null && waveDevices.Count > 0)
            {
                waveDevice = waveDevices.First().Value;

                try
                {
                    mmDevice = waveDevice.getWaveMMDevice();
                    Log.Instance.WriteLog("Default wave device: " + mmDevice.FriendlyName);

                    // ChangeOutDevice removes this handler before switching endpoints, so each
                    // endpoint holds a single subscription.
                    mmDevice.AudioEndpointVolume.OnVolumeNotification += new AudioEndpointVolumeNotificationDelegate(AudioEndpointVolume_OnVolumeNotification);
                }
                catch (Exception e)
                {
                    ConnectionError = "lng_checkaudiodevice";
                    Log.Instance.WriteLog("Exception while detecting audio devices");
                    Log.Instance.logException(e);
                    connectedOk = false;
                }
            }
            else
            {
                ConnectionError = "lng_checkaudiodevice";
                Log.Instance.WriteLog("AUDIO DEVICES NOT FOUND!");
                connectedOk = false;
            }

            SetStatus(PhoneStatus.Idle);
            return connectedOk;
        }

        /// <summary>
        /// A non-empty phoneNumber counts as a call in progress, so the change is stored for
        /// OnClearedCall; otherwise the transport is set and applied right away.
        /// </summary>
        public void ChangeTransportProtocol(TransportProtocol transport)
        {
            if (!string.IsNullOrEmpty(phoneNumber))
            {
                _pendingTransportChange = transport;
            }
            else
            {
                var config = AbtoPhone.Config;
                config.SignallingTransport = (transport.Equals(TransportProtocol.UDP)) ? 1 : 2;
                AbtoPhone.ApplyConfig();
            }
        }

        /// <summary>
        /// Clears buffered playback data, opens a WAV writer in 8 kHz, 16-bit mono under the
        /// recordings directory with a GUID file name when none is open, and rebuilds the output;
        /// an open writer is reused.
        /// </summary>
        public void InitWaveOut()
        {
            Log.Instance.WriteLog("INITWAVEOUT");

            incomingWavFilename = Utils.AppRecordingsDir() + Guid.NewGuid().ToString() + ".wav";

            if (playerWaveProvider.BufferedBytes != 0)
            {
                playerWaveProvider.ClearBuffer();
            }

            if (waveFileWriterOut == null)
            {
                incomingWavFilename = Utils.AppRecordingsDir() + Guid.NewGuid().ToString() + ".wav";
                waveFileWriterOut = new WaveFileWriter(incomingWavFilename, new WaveFormat(8000, 16, 1));
            }

            CreateNewWaveOut(false);
            Log.Instance.WriteLog("INITWAVEOUT END");
        }

        /// <summary>
        /// DeviceNumber -1 selects "Default", any other value is looked up through the config
        /// indexer. The config is applied only when the name actually changes, and failures are
        /// logged, not thrown.
        /// </summary>
        public override void ChangeInDevice(DeviceListItem inDevice)
        {
            try
            {
                var config = AbtoPhone.Config;
                var recordDevice = inDevice.DeviceNumber == -1 ? "Default" : config[inDevice.DeviceNumber];

                if (config.ActiveRecordDevice != recordDevice)
                {
                    config.ActiveRecordDevice = recordDevice;
                    Log.Instance.WriteLog("Tallennuslaite vaihdettu: " + config.ActiveRecordDevice);
                    AbtoPhone.ApplyConfig();
                }
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Tallennuslaitteen vaihto epäonnistui");
                Log.Instance.logException(e);
            }
        }

        /// <summary>
        /// Switches the NAudio output endpoint and the SDK playback device in separate try blocks,
        /// so a failure in one still lets the other run.
        /// </summary>
        public override void ChangeOutDevice(DeviceListItem outDevice)
        {
            try
            {
                // Only a change in number, id or name triggers the switch; the volume handler
                // moves from the old endpoint to the new one before the output is recreated.
                if (waveDevice.OutDeviceNumber != outDevice.DeviceNumber ||
                    waveDevice.OutDeviceId != outDevice.DeviceId ||
                    waveDevice.OutDeviceName != outDevice.DeviceName)
                {
                    waveDevice.OutDeviceNumber = outDevice.DeviceNumber;

                    waveDevice.OutDeviceId = outDevice.DeviceId;
                    waveDevice.OutDeviceName = outDevice.DeviceName;

                    mmDevice.AudioEndpointVolume.OnVolumeNotification -= new AudioEndpointVolumeNotificationDelegate(AudioEndpointVolume_OnVolumeNotification);
                    mmDevice = waveDevice.getWaveMMDevice();
                    mmDevice.AudioEndpointVolume.OnVolumeNotification += new AudioEndpointVolumeNotificationDelegate(AudioEndpointVolume_OnVolumeNotification);

                    CreateNewWaveOut(false);
                }
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Toistolaitteen vaihto epäonnistui (NAudio)");
                Log.Instance.logException(e);
            }

            try
            {
                var config = AbtoPhone.Config;
                // Same mapping as ChangeInDevice: -1 gives "Default", any other number goes
                // through the config indexer.
                var playbackDevice = outDevice.DeviceNumber == -1 ? "Default" : config[outDevice.DeviceNumber];

                if (config.ActivePlaybackDevice != playbackDevice)
                {
                    config.ActivePlaybackDevice = playbackDevice;
                    Log.Instance.WriteLog("Toistolaite vaihdettu: " + config.ActivePlaybackDevice);
                    AbtoPhone.ApplyConfig();
                }
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Toistolaitteen vaihto epäonnistui (VoIP SDK)");
                Log.Instance.logException(e);
            }
        }

        /// <summary>
        /// Returns -1 for a null or empty name, otherwise the result of the lookup by name.
        /// </summary>
        public override int GetSelectedDeviceNumber(DeviceType type, string selectedDeviceName)
        {
            int device = -1;
            if (!string.IsNullOrEmpty(selectedDeviceName))
            {
                device = GetDeviceNumberByName(type, selectedDeviceName);
            }
            return device;
        }

        public override void Answer()
        {
            if (this.WaitingCalls.Count != 0)
            {
                foreach (KeyValuePair<int, string> kvp in WaitingCalls)
                {
                    foreach (LineInfo line in LineConnections)
                    {
                        if (line.conn.Count != 0)
                        {
                            foreach (KeyValuePair<int, string> line_conn in line.conn)
                            {
                                if (kvp.Key == line_conn.Key)
                                {
                                    phoneNumber = kvp.Value;
                                    IsIncomingCall = true;
                                    AbtoPhone.AnswerCallConn(kvp.Key);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                AbtoPhone.AnswerCall();
            }
        }

        public override void Call(string phone, bool hideNumber)
        {
            phoneNumber = addAreaCodeToPhoneNumber(phone);

            var line = GetLine(1);
            line.calling = true;

            AbtoPhone.SetCurrentLine(1);
            string toAddress = parsePhoneNumberToSipAddress(phone);
            AbtoPhone.StartCall(toAddress);

            SetPhoneStatusConnectingTimer();
        }

        // Start a timer for setting the phone status to 'Connecting' a moment after user has initiated a call,
        // if line 1 is still calling then (not yet answered, failed or hung up)
        private void SetPhoneStatusConnectingTimer()
        {
            Log.Instance.WriteLog("VoIPPhone: Setup PhoneStatusConnectingTimer.");
            // One-shot 1500 ms timer (AutoReset false); the handler stops and disposes its own
            // timer, so each call creates and releases exactly one.
            Timer PhoneStatusConnectingTimer = new Timer(1500);
            PhoneStatusConnectingTimer.Elapsed += delegate (object source, ElapsedEventArgs e)
            {
                Log.Instance.WriteLog("VoIPPhone: PhoneStatusConnectingTimer.Elapsed - Set phone status to connecting.");
                LineInfo line = GetLine(1);
                if (line != null && line.calling)
                    SetStatus(PhoneStatus.Connecting);
                Timer senderTimer = source as Timer;
                senderTimer.Stop();
                senderTimer.Dispose();
            };
            PhoneStatusConnectingTimer.AutoReset = false;
            PhoneStatusConnectingTimer.Enabled = true;
        }

        public bool CallEchoTest()
        {
            if (String.IsNullOrEmpty(echoTestNumber) ||
                callingEchoTest ||
                status.Equals(PhoneStatus.Connected) ||
                status.Equals(PhoneStatus.Connecting))
            {
                return false;
            }

            phoneNumber = addAreaCodeToPhoneNumber(echoTestNumber);

            var line = GetLine(1);
            line.calling = true;

            callingEchoTest = true;

            AbtoPhone.SetCurrentLine(1);
            AbtoPhone.StartCall(parsePhoneNumberToSipAddress(echoTestNumber));

            status = PhoneStatus.Connected;

            return true;
        }

        /// <summary>
        /// Ends it like any call; OnClearedCall clears callingEchoTest and skips the call-ended
        /// event.
        /// </summary>
        public void HangUpEchoTest()
        {
            HangUp();
        }

        /// <summary>
        /// Flips the endpoint's mute twice, so it ends as it began, and returns true only if both
        /// writes succeed; any exception, COM or other, is logged and gives false. _isCheckingAudio
        /// is set for the duration and cleared on every exit path.
        /// </summary>
        public override bool CheckAudioDevice()
        {
            _isCheckingAudio = true;
            try
            {
                mmDevice.AudioEndpointVolume.Mute = !mmDevice.AudioEndpointVolume.Mute;
                mmDevice.AudioEndpointVolume.Mute = !mmDevice.AudioEndpointVolume.Mute;
            }
            catch (COMException e)
            {
                Log.Instance.WriteLog("Failed to check audio device");
                Log.Instance.logException(e);
                _isCheckingAudio = false;

                return false;
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("CheckAudioDevice exception");
                Log.Instance.logException(e);
                _isCheckingAudio = false;

                return false;
            }

            Log.Instance.WriteLog("Default audio device ok");
            _isCheckingAudio = false;

            return true;
        }

        /// <summary>
        /// Runs once until the next Connect. Hangs up each line that has connections, clears
        /// waiting calls, stops recording and the call timer, applies registration expiry 0, closes
        /// the WAV writer and then calls the base Disconnect.
        /// </summary>
        public override void Disconnect()
        {
            if (disconnectCalled) return;
            // Set before the hang-ups, so GetLine returns null and cleared-call callbacks caused
            // by them end early without a call-ended event.
            disconnectCalled = true;

            foreach (LineInfo line in LineConnections)
            {
                if (line.conn.Count != 0)
                {
                    line.conn.Clear();
                    AbtoPhone.HangUpCallLine(line.id);
                }
            }

            if (WaitingCalls.Count != 0) _waitingCalls.Clear();

            AbtoPhone.StopRecording();
            callTimer.Stop();

            // OnRegistered treats a "Registration removed: 200 OK" message as no error.
            AbtoPhone.Config.RegExpire = 0;
            AbtoPhone.ApplyConfig();

            if (waveFileWriterOut != null)
            {
                waveFileWriterOut.Close();
                waveFileWriterOut.Dispose();
            }

            base.Disconnect();
        }

        /// <summary>
        /// Does nothing for this phone.
        /// </summary>
        public override void GetSignalLevel()
        {

        }

        /// <summary>
        /// Only asks the SDK to end its last call; line flags, status and the call-ended event are
        /// updated by OnClearedConnection and OnClearedCall when the SDK reports the end.
        /// </summary>
        public override void HangUp()
        {
            AbtoPhone.HangUpLastCall();
            return;
        }

        /// <summary>
        /// Acts only while Connected; each of 0 to 9, # and * maps to its own tone code sent with
        /// fixed arguments 200, 1, 0, 0, and any other key is ignored. An SDK exception is
        /// swallowed after a 200 ms pause.
        /// </summary>
        public override void SendDTMFKey(string keyData)
        {
            if (this.Status == PhoneStatus.Connected)
            {
                try
                {
                    switch (keyData)
                    {
                        case "0":
                            AbtoPhone.SendToneEx(48, 200, 1, 0, 0);
                            break;
                        case "1":
                            AbtoPhone.SendToneEx(49, 200, 1, 0, 0);
                            break;
                        case "2":
                            AbtoPhone.SendToneEx(50, 200, 1, 0, 0);
                            break;
                        case "3":
                            AbtoPhone.SendToneEx(51, 200, 1, 0, 0);
                            break;
                        case "4":
                            AbtoPhone.SendToneEx(52, 200, 1, 0, 0);
                            break;
                        case "5":
                            AbtoPhone.SendToneEx(53, 200, 1, 0, 0);
                            break;
                        case "6":
                            AbtoPhone.SendToneEx(54, 200, 1, 0, 0);
                            break;
                        case "7":
                            AbtoPhone.SendToneEx(55, 200, 1, 0, 0);
                            break;
                        case "8":
                            AbtoPhone.SendToneEx(56, 200, 1, 0, 0);
                            break;
                        case "9":
                            AbtoPhone.SendToneEx(57, 200, 1, 0, 0);
                            break;
                        case "#":
                            AbtoPhone.SendToneEx(35, 200, 1, 0, 0);
                            break;
                        case "*":
                            AbtoPhone.SendToneEx(42, 200, 1, 0, 0);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Null after Disconnect or when no line has that id, such as before VoipPhoneConfiguration
        /// or for ids outside 1 to 8.
        /// </summary>
        private LineInfo GetLine(int lineId)
        {
            if (disconnectCalled)
            {
                return null;
            }

            return LineConnections.FirstOrDefault(x => x.id == lineId);
        }

        /// <summary>
        /// State of one SDK line: conn maps connection ids to the SIP address recorded for them,
        /// calling is set while an outgoing call is being placed, and callEstablished while its
        /// call is up. OnClearedCall clears both flags.
        /// </summary>
        public class LineInfo
        {
            public Dictionary<int, string> conn;
            public int id;
            public bool calling;
            public bool callEstablished;

            public LineInfo(int id)
            {
                this.id = id;
                this.conn = new Dictionary<int, string>();
                this.calling = false;
            }
        }

        /// <summary>
        /// Takes the text between the first ':' and the next '@', so "sip:123@d" gives "123". An
        /// address without ':' throws IndexOutOfRangeException; one without '@' yields everything
        /// after the first ':'.
        /// </summary>
        private string parseSipAddressToPhoneNumber(string sipAddress)
        {
            string strNumber = sipAddress.Split(':')[1].Split('@')[0];
            return addAreaCodeToPhoneNumber(strNumber);
        }

        /// <summary>
        /// Builds "sip:&lt;number&gt;@&lt;voipDomain&gt;", e.g. 123 with domain d gives
        /// "sip:123@d".
        /// </summary>
        private string parsePhoneNumberToSipAddress(string phone)
        {
            phone = addAreaCodeToPhoneNumber(phone);

            string sipAddress = $"sip:{phone}@{voipDomain}";
            return sipAddress;
        }

        private string addAreaCodeToPhoneNumber(string phone)
        {
            if (phone[0].Equals('+')) return phone;
            
            return phone;
        }

        // Events

        private void AbtoPhone_OnInitialized(string msg)
        {
            Log.Instance.WriteLog("VoIP OnInitialized: " + msg);

            // Only these two messages count as a successful start; any other marks the phone
            // offline and raises VoipErrorReceived with the message.
            if (!msg.Equals("Initialized.") && !msg.Equals("-Trial license used-"))
            {
                IsOnline = false;
                OnVoipErrorReceived(new PhoneEventErrorArgs() { ErrorMessage = msg });
            }
        }

        private void AbtoPhone_OnRegistered(string msg)
        {
            Log.Instance.WriteLog("VoIP OnRegistered: " + msg);

            // Success and removal with 200 OK are both normal; any other message is passed on as
            // an error, while IsOnline is left unchanged.
            if (!msg.Equals("Registration success: 200 OK") && !msg.Equals("Registration removed: 200 OK"))
            {
                OnVoipErrorReceived(new PhoneEventErrorArgs() { ErrorMessage = msg });
            }
        }

        private void AbtoPhone_OnPhoneNotify(string msg)
        {
            Log.Instance.WriteLog("VoIP notify: " + msg);
        }

        /// <summary>
        /// Records each new SDK connection under its line and sets the call direction for the
        /// line's own call: a set calling flag means outgoing with addressTo as the party,
        /// otherwise incoming with addressFrom.
        /// </summary>
        private void AbtoPhone_OnEstablishedConnection(string addressFrom, string addressTo, int connectionId, int lineId)
        {
            // A connection on lines 2 to 8 while line 1 is busy is recorded as a waiting call. It
            // does not change the active number or the call direction.
            LineInfo line = GetLine(1);
            if (lineId != 1 && (line.calling == true || line.callEstablished == true))
            {
                string number = parseSipAddressToPhoneNumber(addressFrom);
                _waitingCalls.Add(connectionId, number);
                line = GetLine(lineId);
                line.conn.Add(connectionId, addressFrom);
            }
            else
            {
                string address;
                line = GetLine(lineId);
                if (line.calling)
                {
                    address = addressTo;
                    IsIncomingCall = false;
                }
                else
                {
                    address = addressFrom;
                    IsIncomingCall = true;
                }

                // If we're already processing an incoming call, skip resetting the active phoneNumber.
                if (_incomingCallLineId == null)
                {
                    phoneNumber = parseSipAddressToPhoneNumber(address);
                }
                
                // Dictionary.Add throws ArgumentException if the SDK reports the same connection
                // id twice on one line.
                line.conn.Add(connectionId, address);
            }
        }

        private void AbtoPhone_OnIncomingCall(string addressFrom, int lineId)
        {
            if (lineId == 1)
            {
                SetStatus(PhoneStatus.Connecting);
            }

            // The first incoming call claims _incomingCallLineId and raises the incoming-call
            // event; later calls on other lines raise nothing until that line is established or
            // cleared.
            if (_incomingCallLineId == null)
            {
                _incomingCallLineId = lineId;
                OnIncomingCall(new PhoneIncomingCallEventArgs() { PhoneNumber = parseSipAddressToPhoneNumber(addressFrom) });
            }
            
        }

        /// <summary>
        /// Makes the line current, turns it from calling to established, restarts the timer,
        /// releases the incoming-call claim if this line held it, and records to lastCall.wav, the
        /// file OnClearedCall reports.
        /// </summary>
        private void AbtoPhone_OnEstablishedCall(string msg, int lineId)
        {
            if (!callingEchoTest)
            {
                // CallEchoTest has already set the status itself, so an echo test skips this.
                SetStatus(PhoneStatus.Connected);
            }

            AbtoPhone.SetCurrentLine(lineId);

            LineInfo line = GetLine(lineId);
            line.callEstablished = true;
            line.calling = false;
            callTimer.Stop();
            callTimer.Start();

            tryResetIncomingCallLine(lineId);
            AbtoPhone.StartRecording(Utils.AppRecordingsDir() + "lastCall.wav");
        }

        /// <summary>
        /// Releases the incoming-call claim even after Disconnect; removing an id that is not
        /// present leaves the waiting calls and the map unchanged.
        /// </summary>
        private void AbtoPhone_OnClearedConnection(int connectionId, int lineId)
        {
            LineInfo line = GetLine(lineId);
            tryResetIncomingCallLine(lineId);
            if (line != null)
            {
                this._waitingCalls.Remove(connectionId);
                line.conn.Remove(connectionId);
            }
        }

        /// <summary>
        /// Wraps up a call only when this line had an established call, or when no line is
        /// established and no incoming call is being announced; otherwise it just clears the line's
        /// calling flag.
        /// </summary>
        private void AbtoPhone_OnClearedCall(string msg, int status, int lineId)
        {
            LineInfo line = GetLine(lineId);

            if (line == null)
            {
                Log.Instance.WriteLog("FAILED TO FETCH LINE INFO!");
                return;
            }

            line.calling = false;
            tryResetIncomingCallLine(lineId);

            if (line.callEstablished || (!ActiveLineId.HasValue && _incomingCallLineId == null))
            {
                AbtoPhone.StopRecording();

                SetStatus(PhoneStatus.Hangup);
                Log.Instance.WriteLog("Call ended status " + status);
                callTimer.Stop();

                var failedCall = false;
                // Status values 400 to 607 count as failed except 487: 486 gives true, while 487
                // and 200 give false.
                if ((status >= 400 && status <= 607))
                {
                    failedCall = !(status == 487);
                }

                // Whole seconds, truncated: 12.9 s gives 12.
                int duration = (int)callTimer.Elapsed.TotalSeconds;

                if (!callingEchoTest)
                {
                    // Filename is set only when the call was established, otherwise null;
                    // EndStatus is always CM_CALL_END_OFFLINE here.
                    OnCallEnded(new PhoneCallEndedEventArgs() { PhoneNumber = phoneNumber, Filename = line.callEstablished ? Utils.AppRecordingsDir() + "lastCall.wav" : null, CallID = lineId, Duration = duration, EndStatus = PhoneCallEndedEventArgs.CallEndStatus.CM_CALL_END_OFFLINE, WasIncomingCall = this.IsIncomingCall, CallFailed = failedCall });
                }
                else
                {
                    callingEchoTest = false;
                }
                incomingCall = false;

                line.callEstablished = false;
                line.calling = false;
                // Clearing the number lets ChangeTransportProtocol below apply a pending transport
                // at once instead of storing it again.
                phoneNumber = "";

                callTimer.Reset();
                SetStatus(PhoneStatus.Idle);
            }


            // When the branch above has run, phoneNumber is empty, so ChangeTransportProtocol
            // applies the stored transport immediately.
            if (_pendingTransportChange != null)
            {
                ChangeTransportProtocol(_pendingTransportChange.Value);
                _pendingTransportChange = null;
            }
        }

    }
}
