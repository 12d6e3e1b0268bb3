using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ZENTATRO.HitCall.Data;

namespace ZENTATRO.HitCall.Telephony
{
    /// <summary>
    /// What both phones share: the status, the call and device state, the events the program
    /// listens to, and the audio devices and levels through NAudio.
    /// </summary>
    public abstract class Phone : IPhone
    {
        /// <summary>
        /// Unknown is first, so a phone that has not connected yet reads as Unknown. HangUp is
        /// another name of Hangup.
        /// </summary>
        public enum PhoneStatus
        {
            Unknown,
            Idle,
            Connecting,
            Connected,
            Hangup,
            HangUp = Hangup,
            Offline,
            Busy,
            Ringing,
            RingingSilently,
            Call,
            Incoming,
            HFP_CALL,
            HFP_ANSWERING
        }

        protected PhoneStatus status;
        protected bool incomingCall;
        protected Dictionary<int, String> _waitingCalls;
        protected WaveDevice waveDevice;
        protected MMDevice mmDevice;
        protected WaveOut waveOut;
        protected BufferedWaveProvider playerWaveProvider;
        /// <summary>
        /// Set while CheckAudioDevice toggles the mute, so the volume notifications it causes are
        /// not passed on.
        /// </summary>
        protected bool _isCheckingAudio;

        public event PhoneEventHandler StatusChanged;
        public event PhoneEventHandler SignalLevelChanged;
        public event PhoneEventHandler SmsDetected;
        public event PhoneCallEndedEventHandler CallEnded;
        public event PhoneIncomingCallEventHandler IncomingCall;
        public event PinChangedHandler PinChanged;
        public event VolumeChangedEventHandler VolumeChanged;
        public event PhoneWaitingCallPendingEventHandler WaitingCallPending;
        public event PhoneModeChangedEventHandler ModeChanged;
        public event SmsMessageEventHandler SmsIncoming;
        public event SmsMessageListEventHandler SmsListing;
        public event AudioFailedEventHandler AudioFailed;
        public event PhoneEventErrorHandler ErrorReceived;
        public event PhoneEnableAudioOutputHandler EnableVoice;
        public event PhoneDisableAudioOutputHandler DisableVoice;

        protected Phone()
        {
            _waitingCalls = new Dictionary<int, String>();
            // The player buffer in the 8 kHz 16-bit mono format of the calls.
            playerWaveProvider = new BufferedWaveProvider(new WaveFormat(8000, 16, 1));
            playerWaveProvider.DiscardOnBufferOverflow = true;
        }

        #region Properties
        public PhoneStatus Status
        {
            get { return status; }
        }

        public bool IsOnline { get; set; } = true;

        public bool IsIncomingCall
        {
            get { return incomingCall; }
            set { incomingCall = value; }
        }

        /// <summary>
        /// The language key of the last connection failure.
        /// </summary>
        public String ConnectionError { get; set; }
        public int LastSignalLevel { get; set; }
        public bool ShowSmsMessages { get; set; }

        /// <summary>
        /// Waiting calls: call id to phone number.
        /// </summary>
        public Dictionary<int, String> WaitingCalls
        {
            get { return _waitingCalls; }
        }

        public bool HasIncomingCalls
        {
            get { return _waitingCalls.Count > 0; }
        }
        #endregion

        #region Calls
        public abstract void Call(String phone, bool hideNumber = false);
        public abstract void Answer();
        public abstract void HangUp();
        public abstract void GetSignalLevel();
        public abstract bool CheckAudioDevice();
        public abstract void SendDTMFKey(String keyData);
        public abstract int GetSelectedDeviceNumber(DeviceType type, String selectedDeviceName);
        public abstract void ChangeOutDevice(DeviceListItem outDevice);
        public abstract void ChangeInDevice(DeviceListItem inDevice);

        public virtual void Disconnect()
        {
            SetStatus(PhoneStatus.Offline);
        }

        protected void SetStatus(PhoneStatus newStatus)
        {
            status = newStatus;
            if (StatusChanged != null)
                StatusChanged(this, new PhoneEventArgs() { Data = newStatus.ToString() });
        }

        public bool CheckInternetConnection()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        #endregion

        #region Event raisers
        protected void OnPinChanged(object sender, SerialPinChangedEventArgs e)
        {
            if (PinChanged != null)
                PinChanged(sender, e);
        }

        protected void OnSmsDetected(PhoneEventArgs e)
        {
            if (SmsDetected != null)
                SmsDetected(this, e);
        }

        protected void OnSmsIncoming(SmsEventArgs e)
        {
            if (SmsIncoming != null)
                SmsIncoming(this, e);
        }

        protected void OnSmsMessageListing(SmsListEventArgs e)
        {
            if (SmsListing != null)
                SmsListing(this, e);
        }

        protected void OnIncomingCall(PhoneIncomingCallEventArgs e)
        {
            if (IncomingCall != null)
                IncomingCall(this, e);
        }

        protected void OnSignalLevelChanged(PhoneEventArgs e)
        {
            if (SignalLevelChanged != null)
                SignalLevelChanged(this, e);
        }

        protected void OnWaitingCallPending()
        {
            if (WaitingCallPending != null)
                WaitingCallPending(this);
        }

        protected void OnModeChanged(PhoneModeEventArgs e)
        {
            if (ModeChanged != null)
                ModeChanged(this, e);
        }

        protected void OnCallEnded(PhoneCallEndedEventArgs e)
        {
            if (CallEnded != null)
                CallEnded(this, e);
        }

        /// <summary>
        /// A call's voice starts: its handlers open the audio (GSMPhone.InitWaveOut).
        /// </summary>
        protected void OnEnableVoice(PhoneEnableAudioOutputEventArgs e)
        {
            if (EnableVoice != null)
                EnableVoice(this, e);
        }

        /// <summary>
        /// A call's voice ends: its handlers close the audio and its files before the call's
        /// recordings are read (GSMPhone.DisposeWaveOutResources).
        /// </summary>
        protected void OnDisableVoice(PhoneDisableAudioOutputEventArgs e)
        {
            if (DisableVoice != null)
                DisableVoice(this, e);
        }

        protected void Error(PhoneEventErrorArgs e)
        {
            if (ErrorReceived != null)
                ErrorReceived(this, e);
        }
        #endregion

        #region Audio
        /// <summary>
        /// Replaces the output with a new one on the chosen device playing the player buffer. When
        /// it cannot be opened and reportFailure is set, AudioFailed is raised.
        /// </summary>
        protected void CreateNewWaveOut(bool reportFailure)
        {
            DisconnectCurrentOutDevice();
            try
            {
                waveOut = new WaveOut();
                waveOut.DeviceNumber = waveDevice != null ? waveDevice.OutDeviceNumber : -1;
                waveOut.Init(playerWaveProvider);
                waveOut.Play();
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Failed to open the audio output");
                Log.Instance.logException(e);
                waveOut = null;
                if (reportFailure && AudioFailed != null)
                    AudioFailed(this);
            }
        }

        protected void DisconnectCurrentOutDevice()
        {
            if (waveOut != null)
            {
                waveOut.Stop();
                waveOut.Dispose();
                waveOut = null;
            }
        }

        protected void AudioEndpointVolume_OnVolumeNotification(AudioVolumeNotificationData data)
        {
            if (!_isCheckingAudio && VolumeChanged != null)
                VolumeChanged(this, data);
        }

        /// <summary>
        /// The devices a phone can use: one entry for the default devices (number -1) when there
        /// is a device to record and one to play on, else none.
        /// </summary>
        protected Dictionary<String, WaveDevice> GetWaveDevices()
        {
            Dictionary<String, WaveDevice> devices = new Dictionary<String, WaveDevice>();
            try
            {
                if (WaveIn.DeviceCount > 0 && WaveOut.DeviceCount > 0)
                    devices.Add("Default", new WaveDevice() { FriendlyName = "Default" });
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Failed to list the audio devices");
                Log.Instance.logException(e);
            }
            return devices;
        }

        /// <summary>
        /// Output or input devices: the WaveOut/WaveIn number, the product name and the ID of the
        /// endpoint of that name.
        /// </summary>
        public List<DeviceListItem> GetDevices(DeviceType type)
        {
            List<DeviceListItem> devices = new List<DeviceListItem>();
            bool input = type == DeviceType.InDevice;
            try
            {
                List<MMDevice> endpoints = new MMDeviceEnumerator().EnumerateAudioEndPoints(input ? DataFlow.Capture : DataFlow.Render, DeviceState.Active).ToList();
                int count = input ? WaveIn.DeviceCount : WaveOut.DeviceCount;
                for (int i = 0; i < count; i++)
                {
                    String name = input ? WaveIn.GetCapabilities(i).ProductName : WaveOut.GetCapabilities(i).ProductName;
                    // Product names are cut short, so the endpoint's name contains it.
                    MMDevice endpoint = endpoints.FirstOrDefault(x => x.FriendlyName.Contains(name.Trim()));
                    devices.Add(new DeviceListItem(i, name, endpoint != null ? endpoint.ID : String.Empty));
                }
            }
            catch (Exception e)
            {
                Log.Instance.WriteLog("Failed to list the audio devices");
                Log.Instance.logException(e);
            }
            return devices;
        }

        /// <summary>
        /// The WaveOut or WaveIn number of the device of that name, or -1.
        /// </summary>
        public int GetDeviceNumberByName(DeviceType type, String name)
        {
            DeviceListItem device = GetDevices(type).FirstOrDefault(x => x.DeviceName == name);
            return device != null ? device.DeviceNumber : -1;
        }

        /// <summary>
        /// Takes the devices the settings name; "-1", the default device, or a name not found
        /// leaves the device as it is.
        /// </summary>
        public void SetSelectedDevices(String outDeviceName, String inDeviceName)
        {
            DeviceListItem outDevice = GetDevices(DeviceType.OutDevice).FirstOrDefault(x => x.DeviceName == outDeviceName);
            if (outDevice != null)
                ChangeOutDevice(outDevice);
            DeviceListItem inDevice = GetDevices(DeviceType.InDevice).FirstOrDefault(x => x.DeviceName == inDeviceName);
            if (inDevice != null)
                ChangeInDevice(inDevice);
        }

        /// <summary>
        /// The endpoint of that ID; without one, the phone's output (for output) or the default
        /// endpoint.
        /// </summary>
        private MMDevice GetEndpoint(String deviceId, DataFlow flow)
        {
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            if (!String.IsNullOrEmpty(deviceId))
                return enumerator.GetDevice(deviceId);
            if (flow == DataFlow.Render && mmDevice != null)
                return mmDevice;
            return enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
        }

        public float GetVolume(String deviceId)
        {
            try
            {
                return GetEndpoint(deviceId, DataFlow.Render).AudioEndpointVolume.MasterVolumeLevelScalar;
            }
            catch (Exception e)
            {
                Log.Instance.logException(e);
                return 0;
            }
        }

        public bool SetVolume(float level, String deviceId = null)
        {
            try
            {
                GetEndpoint(deviceId, DataFlow.Render).AudioEndpointVolume.MasterVolumeLevelScalar = level;
                return true;
            }
            catch (Exception e)
            {
                Log.Instance.logException(e);
                return false;
            }
        }

        public float GetInputDeviceLevel(String deviceId)
        {
            try
            {
                return GetEndpoint(deviceId, DataFlow.Capture).AudioEndpointVolume.MasterVolumeLevelScalar;
            }
            catch (Exception e)
            {
                Log.Instance.logException(e);
                return 0;
            }
        }

        public void SetInputDeviceLevel(float level, String deviceId)
        {
            try
            {
                GetEndpoint(deviceId, DataFlow.Capture).AudioEndpointVolume.MasterVolumeLevelScalar = level;
            }
            catch (Exception e)
            {
                Log.Instance.logException(e);
            }
        }

        /// <summary>
        /// Toggles the mute of the phone's output; false when it cannot.
        /// </summary>
        public bool ToggleMute()
        {
            try
            {
                MMDevice output = GetEndpoint(null, DataFlow.Render);
                output.AudioEndpointVolume.Mute = !output.AudioEndpointVolume.Mute;
                return true;
            }
            catch (Exception e)
            {
                Log.Instance.logException(e);
                return false;
            }
        }
        #endregion
    }
}
