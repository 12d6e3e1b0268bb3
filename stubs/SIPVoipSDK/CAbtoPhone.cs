// Stand-in for the SIPVoipSDK softphone SDK (a COM component), with only the members VoIPPhone
// calls. It has no SIP stack, audio engine or licence: it keeps the state of its lines and raises
// the SDK's events, one after another on a worker thread, in the order a softphone raises them
// (initialized and registered, connection established, call established, connection and call
// cleared). Initialize always reports "-Trial license used-". The far end of every call is
// played by ReceiveCall (a call comes in) and DigitsSent (the DTMF digits it has heard); a call
// that is placed is answered at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;

namespace SIPVoipSDK
{
    public enum LogLevelType { eLogDebug }

    public delegate void MessageEventHandler(string msg);
    public delegate void ConnectionEventHandler(string addressFrom, string addressTo, int connectionId, int lineId);
    public delegate void IncomingCallEventHandler(string addressFrom, int lineId);
    public delegate void CallEventHandler(string msg, int lineId);
    public delegate void ClearedConnectionEventHandler(int connectionId, int lineId);
    public delegate void ClearedCallEventHandler(string msg, int status, int lineId);

    /// <summary>
    /// The settings read by ApplyConfig. The SDK lists no audio devices of its own, so the
    /// device indexer has no entries.
    /// </summary>
    public class CConfig
    {
        public string RegDomain { get; set; }
        public string AllowedRemoteIP { get; set; }
        public string RegUser { get; set; }
        public string RegPass { get; set; }
        public string UserAgent { get; set; }
        public string CallerId { get; set; }
        public string LogPath { get; set; }
        public string LicenseUserId { get; set; }
        public string LicenseKey { get; set; }
        public string ActiveRecordDevice { get; set; } = "Default";
        public string ActivePlaybackDevice { get; set; } = "Default";
        public int KeepAliveTimeSIP { get; set; }
        public int RegExpire { get; set; }
        public int CallInviteTimeout { get; set; }
        public int EchoCancelationEnabled { get; set; }
        public int NoiseReductionEnabled { get; set; }
        public int SignallingTransport { get; set; }
        public bool IntenalVolumeImplEnabled { get; set; }
        public LogLevelType LogLevel { get; set; }
        public string CodecOrder { get; private set; }

        public void SetCodecOrder(string codecs, int reserved)
        {
            CodecOrder = codecs;
        }

        public string this[int index]
        {
            get { throw new ArgumentOutOfRangeException(nameof(index), "The SDK lists no audio devices."); }
        }
    }

    public class CAbtoPhone
    {
        private class Call
        {
            public int Line;
            public int ConnectionId;
            public string Remote;
            public bool Incoming;
            public bool Established;
        }

        private readonly object sync = new object();
        private readonly CConfig config = new CConfig();
        private readonly Dictionary<int, Call> calls = new Dictionary<int, Call>();
        private Task events = Task.FromResult(true);
        private WaveFileWriter recording;
        private int currentLine = 1;
        private int lastConnectionId;
        private bool initialized;
        private bool registered;

        public event MessageEventHandler OnInitialized;
        public event MessageEventHandler OnRegistered;
        public event MessageEventHandler OnPhoneNotify;
        public event ConnectionEventHandler OnEstablishedConnection;
        public event IncomingCallEventHandler OnIncomingCall;
        public event CallEventHandler OnEstablishedCall;
        public event ClearedConnectionEventHandler OnClearedConnection;
        public event ClearedCallEventHandler OnClearedCall;

        public CConfig Config { get { return config; } }
        public int RecordVolume { get; set; }
        public int PlaybackVolume { get; set; }

        /// <summary>The far end: the DTMF digits it has heard.</summary>
        public string DigitsSent { get; private set; } = "";

        private string LocalAddress
        {
            get { return "sip:" + config.RegUser + "@" + config.RegDomain; }
        }

        public void Initialize()
        {
            initialized = true;
            Raise(() => OnInitialized?.Invoke("-Trial license used-"));
            Register();
        }

        public void ApplyConfig()
        {
            if (initialized)
                Register();
        }

        /// <summary>
        /// Registers the account, or removes the registration when RegExpire is 0. Without a
        /// user or a domain there is nothing to register.
        /// </summary>
        private void Register()
        {
            string msg;
            if (config.RegExpire == 0)
            {
                if (!registered)
                    return;
                msg = "Registration removed: 200 OK";
            }
            else if (String.IsNullOrEmpty(config.RegUser) || String.IsNullOrEmpty(config.RegDomain))
                msg = "Registration failed: 400 Bad Request";
            else
                msg = "Registration success: 200 OK";
            registered = msg.StartsWith("Registration success");
            Raise(() => OnRegistered?.Invoke(msg));
        }

        public void SetCurrentLine(int line)
        {
            currentLine = line;
        }

        public void StartCall(string sipUri)
        {
            Call call = NewCall(currentLine, sipUri, false);
            Raise(() => OnEstablishedConnection?.Invoke(LocalAddress, sipUri, call.ConnectionId, call.Line));
            Establish(call);
        }

        /// <summary>The far end: a call from addressFrom rings on the first free line.</summary>
        public void ReceiveCall(string addressFrom)
        {
            int line = 1;
            lock (sync)
                while (calls.ContainsKey(line))
                    line++;
            Call call = NewCall(line, addressFrom, true);
            Raise(() => OnEstablishedConnection?.Invoke(addressFrom, LocalAddress, call.ConnectionId, call.Line));
            Raise(() => OnIncomingCall?.Invoke(addressFrom, call.Line));
        }

        /// <summary>Answers the ringing call on the current line, or else the first one ringing.</summary>
        public void AnswerCall()
        {
            lock (sync)
            {
                Call call;
                if (!calls.TryGetValue(currentLine, out call) || call.Established)
                    call = calls.Values.OrderBy(x => x.Line).FirstOrDefault(x => !x.Established);
                if (call != null)
                    Establish(call);
            }
        }

        public void AnswerCallConn(int connectionId)
        {
            lock (sync)
            {
                Call call = calls.Values.FirstOrDefault(x => x.ConnectionId == connectionId && !x.Established);
                if (call != null)
                    Establish(call);
            }
        }

        public void HangUpCallLine(int line)
        {
            Call call;
            lock (sync)
            {
                if (!calls.TryGetValue(line, out call))
                    return;
                calls.Remove(line);
            }
            // An answered call clears normally; one not answered is cancelled, or declined when
            // it came in.
            int status = call.Established ? 200 : call.Incoming ? 603 : 487;
            string msg = call.Established ? "Normal call clearing" : call.Incoming ? "Declined" : "Request Terminated";
            Raise(() => OnClearedConnection?.Invoke(call.ConnectionId, call.Line));
            Raise(() => OnClearedCall?.Invoke(msg, status, call.Line));
        }

        /// <summary>Ends the call placed or received last.</summary>
        public void HangUpLastCall()
        {
            Call last;
            lock (sync)
                last = calls.Values.OrderBy(x => x.ConnectionId).LastOrDefault();
            if (last != null)
                HangUpCallLine(last.Line);
        }

        public void SendToneEx(int asciiKey, int milliseconds, int reserved1, int reserved2, int reserved3)
        {
            lock (sync)
            {
                Call call;
                if (calls.TryGetValue(currentLine, out call) && call.Established)
                    DigitsSent += (char)asciiKey;
            }
        }

        /// <summary>
        /// Records the current call to a WAV file, 8 kHz 16-bit mono. There is no audio engine,
        /// so the file holds no samples.
        /// </summary>
        public void StartRecording(string wavPath)
        {
            lock (sync)
            {
                if (recording != null)
                    recording.Dispose();
                recording = new WaveFileWriter(wavPath, new WaveFormat(8000, 16, 1));
            }
        }

        public void StopRecording()
        {
            lock (sync)
            {
                if (recording != null)
                    recording.Dispose();
                recording = null;
            }
        }

        private Call NewCall(int line, string remote, bool incoming)
        {
            lock (sync)
            {
                Call call = new Call() { Line = line, ConnectionId = ++lastConnectionId, Remote = remote, Incoming = incoming };
                calls[line] = call;
                return call;
            }
        }

        private void Establish(Call call)
        {
            call.Established = true;
            Raise(() => OnEstablishedCall?.Invoke("Call established", call.Line));
        }

        /// <summary>Raises an event after every event raised before it.</summary>
        private void Raise(Action raise)
        {
            lock (sync)
                events = events.ContinueWith(previous => raise());
        }
    }
}
