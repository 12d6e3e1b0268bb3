/*
 * Backs the settings window, exposing stored settings as bindable properties and commands that
 * write each change into the settings store at once through SetSetting. The constructor loads
 * items in a fixed order: first the device lists, then call-forward options, languages, ringtone
 * and notification players, and flag values; later steps read selections made by earlier ones.
 * Side tools share this state: a microphone record and playback test built on NAudio, notification
 * and ringtone previews, a VoIP echo test call, and a GSM call-forward query and save through
 * CallForwardHelper. Save runs SaveHandler, which may go through SaveCallForwardSettings, and then
 * SaveAll; SaveAll publishes the settings, cleans up, closes the window and broadcasts the changes
 * through the Mediator. The close command only releases resources and deletes the test recording.
 */
using Microsoft.Win32;
using NAudio.Wave;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Telephony;
using ZENTATRO.HitCall.UI.Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    /// <summary>
    /// ViewModelBase supplies OnPropertyChanged, Mediator and the CleanUp that this class
    /// overrides.
    /// </summary>
    class SettingsViewModel : ViewModelBase
    {
        // The dialog service to use
        private IDialogService _service;
        /// <summary>
        /// Settings store read through Get, UsingSetting and the indexer. Every setter and command
        /// here writes into this instance immediately, and SaveAll is where the instance is
        /// assigned to App.Settings and cached.
        /// </summary>
        private Settings _settings;

        // Determines if the un-handled tasks are to be fetched on window closing
        private bool _fetchRedialTasksOnClose { get; set; }
        /// <summary>
        /// Each of these pairs passes one key with "1" or "0" to UsingSetting, which gives
        /// radio-button style flags. A stored value that is neither gives false for both, and a
        /// null _settings also gives false. They raise no change notification of their own; the
        /// matching commands further down write the raw string.
        /// </summary>
        public bool UsingContactShowNotes { get { return _settings != null ? _settings.UsingSetting("auto_open_orderhistory", "1") : false; } }
        public bool NotUsingContactShowNotes { get { return _settings != null ? _settings.UsingSetting("auto_open_orderhistory", "0") : false; } }

        public bool GetCallRequestsFromAllCampaigns { get { return _settings != null ? _settings.UsingSetting("get_call_requests_from_all_campaigns", "1") : false; } }
        public bool NotGetCallRequestsFromAllCampaigns { get { return _settings != null ? _settings.UsingSetting("get_call_requests_from_all_campaigns", "0") : false; } }

        public bool IncludePublicCallRequests { get { return _settings != null ? _settings.UsingSetting("include_public_call_requests", "1") : false; } }
        public bool NotIncludePublicCallRequests { get { return _settings != null ? _settings.UsingSetting("include_public_call_requests", "0") : false; } }
        
        public bool ShowGsmNetwork { get { return App.IsGSMPhone(); } }

        public int CurrentCallRequestInterval
        {
            get
            {
                int ret = 5; // Default value to return if "call_request_interval" setting not found -- 5 seconds
                // TryParse sets ret to 0 when it fails, so ret is reset to 5. With a null
                // _settings, ret keeps its initial 5. For example, a stored "12" gives 12 and
                // "abc" gives 5.
                if (_settings != null && !Int32.TryParse(_settings.Get("call_request_interval"), out ret)) ret = 5;

                return ret;
            }
        }
        /// <summary>
        /// Mirrors the bound interval, and the setter writes it through to call_request_interval.
        /// The SetCallRequestInterval command writes the same setting without touching this field.
        /// </summary>
        private int _callRequestInterval;
        public int CallRequestInterval
        {
            get { return _callRequestInterval; }
            set
            {
                // Returning early when the value is unchanged avoids a redundant settings write
                // and notification.
                if (_callRequestInterval == value) { return; }
                _callRequestInterval = value;
                SetSetting("call_request_interval", value.ToString());

                OnPropertyChanged("CallRequestInterval");
            }
        }
        /// <summary>
        /// Interval read at construction. SaveAll compares the stored setting against it to decide
        /// whether to broadcast an interval change.
        /// </summary>
        private int _origCallRequestInterval;

        /// <summary>
        /// The mode strings "0" to "3" select the four system_mode radio options, and
        /// CurrentSystemMode parses the same setting into the enum.
        /// </summary>
        public bool Using2G { get { return UsingMode("0"); } }
        public bool Using3G { get { return UsingMode("1"); } }
        public bool Using2GPref { get { return UsingMode("2"); } }
        public bool Using3GPref { get { return UsingMode("3"); } }
        private bool UsingMode(string mode)
        {
            return _settings != null ? _settings.UsingSetting("system_mode", mode) : false;
        }

        public SystemMode CurrentSystemMode
        {
            get
            {
                SystemMode ret = SystemMode.NOT_SET;
                int systemModeInt;
                // Any parsed integer is cast to SystemMode without a range check. For example, "3"
                // becomes (SystemMode)3, while a missing or non-numeric value leaves NOT_SET.
                if(_settings != null && Int32.TryParse(_settings.Get("system_mode"), out systemModeInt))
                {
                    ret = (SystemMode)systemModeInt;
                }

                return ret;
            }
        }

        /// <summary>
        /// For transport_protocol, "0" is the UDP option and "1" the TCP option.
        /// </summary>
        public bool UsingUDP { get { return _settings != null ? _settings.UsingSetting("transport_protocol", "0") : false; } }
        public bool UsingTCP { get { return _settings != null ? _settings.UsingSetting("transport_protocol", "1") : false; } }

        public TransportProtocol CurrentTransportProtocol
        {
            get
            {
                TransportProtocol ret = TransportProtocol.NOT_SET;
                int transportProtocolInt;
                // Same parsing as CurrentSystemMode: a numeric string is cast to
                // TransportProtocol, and anything else yields NOT_SET.
                if (_settings != null && Int32.TryParse(_settings.Get("transport_protocol"), out transportProtocolInt))
                {
                    ret = (TransportProtocol)transportProtocolInt;
                }

                return ret;
            }
        }

        private bool _showPublicInCampaignRedialList;
        public bool ShowPublicInCampaignRedialList
        {
            get
            {
                return _showPublicInCampaignRedialList;
            }

            set
            {
                _showPublicInCampaignRedialList = value;
                // Only switching this on marks the redial tasks for refetch; switching it off just
                // stores "0". SaveAll passes the final value to SetFetchPublicCallRequests either
                // way.
                if (_showPublicInCampaignRedialList)
                {
                    SetSetting("show_public_in_campaign_redial_list", "1");
                    _fetchRedialTasksOnClose = true;
                }
                else
                {
                    SetSetting("show_public_in_campaign_redial_list", "0");
                }
                    
                OnPropertyChanged("ShowPublicInCampaignRedialList");
            }
        }

        private bool _usingShowCallRequestPopup;
        public bool UsingShowCallRequestPopup
        {
            get { return _usingShowCallRequestPopup; }
            set
            {
                _usingShowCallRequestPopup = value;
                // Unlike ShowPublicInCampaignRedialList, any assignment here, on or off, marks the
                // redial list for refetch.
                _fetchRedialTasksOnClose = true;
                if (_usingShowCallRequestPopup)
                {
                    SetSetting("show_call_request_popup", "1");
                }
                else
                {
                    SetSetting("show_call_request_popup", "0");
                }

                OnPropertyChanged("UsingShowCallRequestPopup");
            }
        }


        private bool _usingShowSmsMessages;
        public bool UsingShowSmsMessages
        {
            get { return _usingShowSmsMessages; }
            set
            {
                _usingShowSmsMessages = value;
                SetSetting("show_sms_message_popup", value ? "1" : "0");
                OnPropertyChanged("UsingShowSmsMessages");
            }
        }

        /// <summary>
        /// Last call-forward setting read from the modem by GetCurrentCallForward, and null until a
        /// query succeeds. SaveCallForwardSettings compares the form against it so an unchanged
        /// setting is not written again.
        /// </summary>
        private ZENTATRO.HitCall.Data.CallForwardSetting _modemCurrentCallForward;
        /// <summary>
        /// Driven by SetForwardCheckButton from the phone's signal level.
        /// </summary>
        private bool _hasSignal;

        #region GSM CallForward Settings

        private string _forwardQueryText;

        private ForwardModeOption _selectedForwardMode;

        /// <summary>
        /// True while a query or save through CallForwardHelper is waiting for its callback.
        /// </summary>
        private bool _forwardQueryOngoing;

        /// <summary>
        /// Becomes true only after a successful modem query. SaveHandler uses it to decide whether
        /// call forwarding is saved at all.
        /// </summary>
        private bool _firstQueryDone;

        private string _forwardNumber;

        public bool HasSignal
        {
            get
            {
                return _hasSignal;
            }

            set
            {
                _hasSignal = value;
                OnPropertyChanged("HasSignal");
            }
        }

        public string ForwardQueryText
        {
            get
            {
                return _forwardQueryText;
            }
            set
            {
                if (_forwardQueryText == value) { return; }
                _forwardQueryText = value;
                OnPropertyChanged("ForwardQueryText");
            }
        }

        public ForwardModeOption SelectedForwardMode
        {
            get { return _selectedForwardMode; }
            set
            {
                if (_selectedForwardMode == value) { return; }
                _selectedForwardMode = value;
                OnPropertyChanged("SelectedForwardMode");
            }
        }

        public bool ForwardQueryOngoing
        {
            get { return _forwardQueryOngoing; }
            set
            {
                _forwardQueryOngoing = value;
                OnPropertyChanged("ForwardQueryOngoing");
            }
        }

        public bool FirstQueryDone
        {
            get { return _firstQueryDone; }
            set
            {
                _firstQueryDone = value;
                // The setter raises notifications for the two derived visibility properties, not
                // for FirstQueryDone itself.
                OnPropertyChanged("ShowQueryButton");
                OnPropertyChanged("ShowCallForwardSettings");
            }
        }

        public bool ShowQueryButton 
        { 
            get
            {
                return !FirstQueryDone;
            }    
        } 

        public bool ShowCallForwardSettings 
        { 
            get 
            { 
                return FirstQueryDone;
            }
        }

        public string ForwardNumber
        {
            get { return _forwardNumber; }
            set
            {
                _forwardNumber = value;
                OnPropertyChanged("ForwardNumber");
                // HasForwardNumber is derived from ForwardNumber, so it is announced here too.
                OnPropertyChanged("HasForwardNumber");
            }
        }

        public bool HasForwardNumber
        {
            get
            {
                return !String.IsNullOrEmpty(ForwardNumber);
            }
        }

        public ObservableCollection<ForwardModeOption> _forwardModes;
        public ObservableCollection<ForwardModeOption> ForwardModes
        {
            get
            {
                return _forwardModes;
            }
            set
            {
                if (_forwardModes == value) { return; }
                _forwardModes = value;
                OnPropertyChanged("ForwardModes");
            }
        }

        private RelayCommand _getCurrentSettings;
        public ICommand GetCurrentSettings
        {
            get
            {
                // The command is built only for a GSM phone; otherwise this getter returns null.
                // Because the field stays null, each later read checks the phone type again.
                if(_getCurrentSettings == null && App.IsGSMPhone())
                {
                    _getCurrentSettings = new RelayCommand(param => { GetCurrentCallForward(); });
                }
                return _getCurrentSettings;
            }
        }

        #endregion

        private string _forwardError;
        public string ForwardError
        {
            get { return _forwardError; }
            set
            {
                _forwardError = value;
                OnPropertyChanged("ForwardError");
            }
        }

        private bool _usingCallWaitingService;
        public bool UsingCallWaitingService
        {
            get { return _usingCallWaitingService; }
            set
            {
                _usingCallWaitingService = value;
                if (_usingCallWaitingService)
                {
                    SetSetting("enable_call_waiting_service", "1");
                } 
                else
                {
                    SetSetting("enable_call_waiting_service", "0");
                }
                
                OnPropertyChanged("UsingCallWaitingService");
            }
        }

        private bool _usingNumberHiding;
        public bool UsingNumberHiding
        {
            get { return _usingNumberHiding; }
            set
            {
                _usingNumberHiding = value;
                if (_usingNumberHiding)
                {
                    SetSetting("enable_number_hiding", "1");
                }
                else
                {
                    SetSetting("enable_number_hiding", "0");
                }

                OnPropertyChanged("UsingNumberHiding");
            }
        }


        private SettingKeyPublicName _selectedLanguage;
        public SettingKeyPublicName SelectedLanguage
        {
            get { return _selectedLanguage; }
            set
            {
                if (_selectedLanguage == value) { return; }
                // A null selection is stored and announced. A non-null one is handled below
                // without a change notification; SaveAll raises SelectedLanguage after applying
                // the language.
                if (value == null)
                {
                    _selectedLanguage = value;
                    OnPropertyChanged("SelectedLanguage");
                }
                else
                {
                    // Every language entry has its display Value refreshed through _service.Lang.
                    // The matching entry from Languages becomes the selection, not the passed
                    // object, so the selection is always one of the list's own items. If no key
                    // matches, _selectedLanguage keeps its old value while the setting still takes
                    // value.Key.
                    foreach (SettingKeyPublicName lang in this.Languages)
                    {
                        lang.Value = _service.Lang(lang.Localization, lang.Key);
                        if (lang.Key.Equals(value.Key))
                        {
                            _selectedLanguage = lang;
                        }
                    }
                    
                    SetSetting("lang", value.Key);
                }
            }
        }

        #region Recording test

        private bool _playRecordingButtonEnabled;
        public bool PlayRecordingButtonEnabled
        {
            get { return _playRecordingButtonEnabled; }
            set
            {
                _playRecordingButtonEnabled = value;
                OnPropertyChanged("PlayRecordingButtonEnabled");
            }
        }

        private bool _testRecordingButtonEnabled;
        public bool TestRecordingButtonEnabled
        {
            get { return _testRecordingButtonEnabled; }
            set
            {
                _testRecordingButtonEnabled = value;
                OnPropertyChanged("TestRecordingButtonEnabled");
            }
        }

        public bool EchoTestEnabled
        {
            get
            {
                // Disable button from Gsm and Hfp phones
                // In Hfp the echo test would not work as expected and it would use the microphone and speakers in the PC and mess up
                // the overall functioning of the application
                if (App.IsGSMPhone())
                {
                    return false;
                }
                else if (App.Phone.Status.Equals(Phone.PhoneStatus.HFP_CALL) || App.Phone.Status.Equals(Phone.PhoneStatus.HFP_ANSWERING))
                {
                    return false;
                }

                // Otherwise the test is available only when the current worker, cast to User, has
                // a non-empty echo test number.
                return !String.IsNullOrEmpty(((User)ApplicationActivity.Instance.Worker).VoIPUserInfo.EchoTestNumber);
            }
        }

        #endregion

        #region DeviceLists
        private DeviceListItem _selectedInDevice;
        public DeviceListItem SelectedInDevice
        {
            get {
                return _selectedInDevice;
            }
            set
            {
                if (_selectedInDevice == value) { return; }
                _selectedInDevice = value;
                if (_selectedInDevice != null)
                {
                    // The setting stores the device name, or "-1" for the default entry whose
                    // DeviceNumber is -1. InitializeDeviceLists reads it back by name.
                    String deviceName = (_selectedInDevice.DeviceNumber > -1) ? _selectedInDevice.DeviceName : "-1";
                    SetSetting("selected_in_device_name", deviceName);
                    // Selecting an input device reloads that device's input level from the phone.
                    FetchSelectedDeviceInputLevel(_selectedInDevice.DeviceId);
                }
                
                OnPropertyChanged("SelectedInDevice");
            }
        }

        /// <summary>
        /// Writes _inputLevel directly instead of through InputLevel, so the level read from the
        /// phone is not pushed back with SetInputDeviceLevel. A null deviceId is passed on as it
        /// is.
        /// </summary>
        private void FetchSelectedDeviceInputLevel(string deviceId = null)
        {
            _inputLevel = App.Phone.GetInputDeviceLevel(deviceId);

            OnPropertyChanged("InputLevel");
        }

        private float _inputLevel;
        public float InputLevel
        {
            get
            {
                return _inputLevel;
            }
            set
            {
                if (_inputLevel == value) { return; }
                _inputLevel = value;
                OnPropertyChanged("InputLevel");
                // The new level is applied to the selected input device, or with a null id when no
                // device is selected.
                App.Phone.SetInputDeviceLevel(_inputLevel, _selectedInDevice?.DeviceId);
            }
        }

        private float _outputLevel;
        public float OutputLevel
        {
            get
            {
                return _outputLevel;
            }
            set
            {
                if (_outputLevel == value) { return; }
                _outputLevel = value;
                OnPropertyChanged("OutputLevel");
                // The volume is applied to the selected output device id, or with null when no
                // device is selected.
                App.Phone.SetVolume(_outputLevel, _selectedOutDevice?.DeviceId);
            }
        }

        private DeviceListItem _selectedOutDevice;
        public DeviceListItem SelectedOutDevice
        {
            get
            {
                return _selectedOutDevice;
            }
            set
            {
                if (_selectedOutDevice == value) { return; }
                _selectedOutDevice = value;
                if (_selectedOutDevice != null)
                {
                    String deviceName = (_selectedOutDevice.DeviceNumber > -1) ? _selectedOutDevice.DeviceName : "-1";
                    // _soundPlayer is created only in InitializeNotification, after the device
                    // lists. During construction this branch is skipped, and
                    // InitializeNotification passes the device number to the player instead.
                    if(_soundPlayer != null)
                    {
                        _soundPlayer.SetDevice(_selectedOutDevice.DeviceNumber);
                    }
                    SetSetting("selected_out_device_name", deviceName);
                    // Like FetchSelectedDeviceInputLevel, FetchOutputLevel writes the backing
                    // field, so the volume it reads is not sent back to the phone.
                    FetchOutputLevel();
                }

                OnPropertyChanged("SelectedOutDevice");
            }
        }

        private void FetchOutputLevel()
        {
            _outputLevel = App.Phone.GetVolume(_selectedOutDevice?.DeviceId);

            OnPropertyChanged("OutputLevel");
        }

        private DeviceListItem _selectedRingtoneDevice;
        public DeviceListItem SelectedRingtoneDevice
        {
            get
            {
                return _selectedRingtoneDevice;
            }
            set
            {
                if (_selectedRingtoneDevice == value) { return; }
                _selectedRingtoneDevice = value;
                if (_selectedRingtoneDevice != null)
                {
                    String deviceName = (_selectedRingtoneDevice.DeviceNumber > -1) ? _selectedRingtoneDevice.DeviceName : "-1";
                    SetSetting("selected_ringtone_device_name", deviceName);
                    // _ringtonePlayer is still null during InitializeDeviceLists.
                    // InitializeRingtone later creates it with the selected ringtone device
                    // number.
                    if (_ringtonePlayer != null) _ringtonePlayer.ChangeDeviceNumber(_selectedRingtoneDevice.DeviceNumber);
                }

                OnPropertyChanged("SelectedRingtoneDevice");
            }
        }

        private ObservableCollection<DeviceListItem> _inDevices;
        public ObservableCollection<DeviceListItem> InDevices
        {
            get
            {
                return _inDevices;
            }
            set
            {
                if (_inDevices == value) { return; }
                _inDevices = value;
                OnPropertyChanged("InDevices");
            }
        }
        private ObservableCollection<DeviceListItem> _outDevices;
        public ObservableCollection<DeviceListItem> OutDevices
        {
            get
            {
                return _outDevices;
            }
            set
            {
                if (_outDevices == value) { return; }
                _outDevices = value;
                OnPropertyChanged("OutDevices");
            }
        }

        private ObservableCollection<DeviceListItem> _ringtoneDevices;
        public ObservableCollection<DeviceListItem> RingtoneDevices
        {
            get
            {
                return _ringtoneDevices;
            }
            set
            {
                if (_ringtoneDevices == value) { return; }
                _ringtoneDevices = value;
                OnPropertyChanged("RingtoneDevices");
            }
        }
        #endregion

        public ObservableCollection<SettingKeyPublicName> _langs;
        public ObservableCollection<SettingKeyPublicName> Languages
        {
            get
            {
                return _langs;
            }
            set
            {
                if (_langs == value) { return; }
                _langs = value;
                OnPropertyChanged("Languages");
            }
        }

        /// <summary>
        /// NAudio objects for the microphone test: waveIn captures, waveFileWriter writes the
        /// capture to testAudioFilename, and waveFileReader with player plays the file back. Each
        /// is created on demand and released by RunTest, StopMediaPlayer, Close or CleanUp.
        /// </summary>
        private WaveIn waveIn;
        private WaveFileWriter waveFileWriter;
        private WaveFileReader waveFileReader;
        private WaveOut player;
        /// <summary>
        /// The file name is appended directly to the directory string, so any separator must come
        /// from AppRecordingsDir. Close deletes this file.
        /// </summary>
        private string testAudioFilename = Utils.AppRecordingsDir() + "test.wav";

        
        private bool _recording;
        public bool Recording
        {
            get
            {
                return _recording;
            }
            set 
            {
                _recording = value;
                OnPropertyChanged("Recording");
            }
        }
        private bool _callingEchoTest;
        public bool CallingEchoTest
        {
            get
            {
                return _callingEchoTest;
            }
            set
            {
                _callingEchoTest = value;
                OnPropertyChanged("CallingEchoTest");
            }
        }
        /// <summary>
        /// Device numbers selected when the window opened, where -1 means the default entry.
        /// SaveAll broadcasts a device change only when the final selection's number differs from
        /// these.
        /// </summary>
        private int origOutDevice = -1;
        private int origInDevice = -1;
        private int origRingtoneDevice = -1;

        /// <summary>
        /// counter persists across DataAvailable callbacks, so taking every 800th sample continues
        /// across buffer boundaries.
        /// </summary>
        private float lastPeak;
        private int counter;
        /// <summary>
        /// Peak meter value, scaled from 0..1 to 0..1000 by ProcessSample and reset to 0 when
        /// recording stops.
        /// </summary>
        private float _processedValue;
        public float ProcessedValue
        {
            get
            {
                return _processedValue;
            }
            set
            {
                if (_processedValue == value) { return; }
                _processedValue = value;
                OnPropertyChanged("ProcessedValue");
            }
        }

        #region Window options
        private RelayCommand _closeWindow;
        public ICommand CloseWindow
        {
            get
            {
                if (_closeWindow == null)
                {
                    // Closing through this command skips SaveAll. Resources are released and the
                    // window is closed, but _settings is not assigned to App.Settings or cached.
                    _closeWindow = new RelayCommand(param => { Close(); });
                }
                return _closeWindow;
            }
        }

        private bool _sendLogButtonEnabled;
        public bool SendLogButtonEnabled
        {
            get { return _sendLogButtonEnabled; }
            set
            {
                _sendLogButtonEnabled = value;
                OnPropertyChanged("SendLogButtonEnabled");
            }
        }

        private RelayCommand _openSendLogWindow;
        public ICommand OpenSendLogWindow
        {
            get
            {
                if (_openSendLogWindow == null)
                {
                    _openSendLogWindow = new RelayCommand(param => { _service.OpenAsWindow(ZENTATROWindow.SEND_LOG); });
                }
                return _openSendLogWindow;
            }
        }

        private RelayCommand _save;
        public ICommand Save
        {
            get
            {
                if (_save == null)
                {
                    _save = new RelayCommand(param => { SaveHandler(); });
                }
                return _save;
            }
        }

        #endregion

        private RelayCommand _setContactNote;
        public ICommand SetContactNote
        {
            get
            {
                if (_setContactNote == null)
                {
                    // These commands take the CommandParameter as a string and store it unchanged,
                    // and the paired Using/NotUsing getters read the result.
                    _setContactNote = new RelayCommand(param => { SetSetting("auto_open_orderhistory", (String) param); });
                }
                return _setContactNote;
            }
        }

        private RelayCommand _setCallRequestInterval;
        public ICommand SetCallRequestInterval
        {
            get
            {
                if (_setCallRequestInterval == null)
                {
                    // Writes call_request_interval directly, bypassing CallRequestInterval.
                    // SaveAll still detects the change because it rereads the setting through
                    // CurrentCallRequestInterval.
                    _setCallRequestInterval = new RelayCommand(param => { SetSetting("call_request_interval", (String)param); });
                }
                return _setCallRequestInterval;
            }
        }

        private RelayCommand _setSignalMode;
        public ICommand SetSignalMode
        {
            get
            {
                if (_setSignalMode == null)
                {
                    _setSignalMode = new RelayCommand(param => { SetSetting("system_mode", (String)param); });
                }
                return _setSignalMode;
            }
        }

        private RelayCommand _setTransportProtocol;
        public ICommand SetTransportProtocol
        {
            get
            {
                if (_setTransportProtocol == null)
                {
                    _setTransportProtocol = new RelayCommand(param => { SetSetting("transport_protocol", (String)param); });
                }
                return _setTransportProtocol;
            }
        }

        private RelayCommand _setIncludePublicCallRequests;
        public ICommand SetIncludePublicCallRequests
        {
            get
            {
                if (_setIncludePublicCallRequests == null)
                {
                    // Both commands that set the call-request scope also mark the redial list for
                    // refetch on save.
                    _setIncludePublicCallRequests = new RelayCommand(param => { SetSetting("include_public_call_requests", (String)param); _fetchRedialTasksOnClose = true; });
                }
                return _setIncludePublicCallRequests;
            }
        }

        private RelayCommand _setFetchCallRequestsFromAllCampaigns;
        public ICommand SetFetchCallRequestsFromAllCampaigns
        {
            get
            {
                if (_setFetchCallRequestsFromAllCampaigns == null)
                {
                    _setFetchCallRequestsFromAllCampaigns = new RelayCommand(param => { SetSetting("get_call_requests_from_all_campaigns", (String)param); _fetchRedialTasksOnClose = true; });
                }
                return _setFetchCallRequestsFromAllCampaigns;
            }
        }

        private RelayCommand _testRecording;
        public ICommand TestRecording
        {
            get
            {
                if (_testRecording == null)
                {
                    _testRecording = new RelayCommand(param => { RunTest(); });
                }
                return _testRecording;
            }
        }

        private RelayCommand _playRecordedAudio;
        public ICommand PlayRecordedAudio
        {
            get
            {
                if (_playRecordedAudio == null)
                {
                    _playRecordedAudio = new RelayCommand(param => { PlayTest(); });
                }
                return _playRecordedAudio;
            }
        }

        #region Notifications
        private ObservableCollection<NotificationFile> _notifications;

        public ObservableCollection<NotificationFile> Notifications
        {
            get
            {
                return _notifications;
            }

            set
            {
                if (_notifications == value) { return; }
                _notifications = value;
                OnPropertyChanged("Notifications");
            }
        }

        private NotificationFile _selectedNotification;

        public NotificationFile SelectedNotification
        {
            get
            {
                return _selectedNotification;
            }

            set
            {
                // A null selection is ignored, so clearing the list selection keeps the previous
                // notification.
                if(value == null) { return; }

                _selectedNotification = value;

                // The enum key is stored as its integer value, and GetSelectedNotification
                // converts it back through AudioResource.
                SetSetting("notification", ((int)value.Key).ToString());

                OnPropertyChanged("SelectedNotification");

                // Reloads the preview player with the chosen sound's stream. _soundPlayer is
                // dereferenced without a null check here, and InitializeNotification sets the
                // backing field rather than this property.
                _soundPlayer.SetFileStream(AudioResource.GetStream(_selectedNotification.Key));
            }
        }

        private float _notificationVolume;

        public float NotificationVolume
        {
            get
            {
                return _notificationVolume;
            }

            set
            {
                if (_notificationVolume == value) { return; }

                _notificationVolume = value;

                SetSetting("notification_volume", value.ToString());

                // The volume is stored at once but reaches the player only while a preview is
                // playing. Otherwise PlayNotification applies it when playback starts.
                if (_soundPlayer != null && IsPlayingNotification)
                {
                    _soundPlayer.SetVolume(value);
                }
                OnPropertyChanged("NotificationVolume");
            }
        }
        #endregion

        #region Ringtone
        private AudioFile _selectedRingtone;

        public AudioFile SelectedRingtone
        {
            get
            {
                return _selectedRingtone;
            }

            set
            {
                if (value == null) { return; }

                _selectedRingtone = value;

                if(value.Key == AudioKey.Custom)
                {
                    // For the Custom entry with no path yet, a file dialog opens. OpenAudioDialog
                    // sets SelectedRingtone again with the path filled in, so that nested call
                    // does not reopen the dialog. If the dialog is cancelled, no path is stored
                    // but the ringtone key is still saved as Custom.
                    if(String.IsNullOrEmpty(value.StringPath))
                    {
                        value.StringPath = OpenAudioDialog();
                    }

                    if (!String.IsNullOrEmpty(value.StringPath))
                    {
                        SetSetting("custom_ringtone_path", value.StringPath);
                    }
                }

                // The ringtone key is saved as its integer value, and GetSelectedRingToneKey
                // parses it back.
                SetSetting("ringtone", ((int)value.Key).ToString());

                OnPropertyChanged("SelectedRingtone");
            }
        }

        private float _ringtoneVolume;

        public float RingtoneVolume
        {
            get
            {
                return _ringtoneVolume;
            }

            set
            {
                if (_ringtoneVolume == value) { return; }

                _ringtoneVolume = value;

                SetSetting("ringtone_volume", value.ToString());

                // As with the notification volume, the change is applied live only during a
                // preview; PlayRingtone copies the volume when it starts.
                if (_ringtonePlayer != null && IsPlayingRingtone)
                {
                    _ringtonePlayer.SetVolume(value);
                }
                OnPropertyChanged("RingtoneVolume");
            }
        }

        private ObservableCollection<AudioFile> _ringtones;

        public ObservableCollection<AudioFile> Ringtones
        {
            get
            {
                return _ringtones;
            }

            set
            {
                if (_ringtones == value) { return; }
                _ringtones = value;
                OnPropertyChanged("Ringtones");
            }
        }
        /// <summary>
        /// Set true in the constructor; nothing else in this class changes it.
        /// </summary>
        private bool canPlay;

        public bool CanPlay
        {
            get
            {
                return canPlay;
            }

            set
            {
                if (canPlay == value) { return; }
                canPlay = value;
                OnPropertyChanged("CanPlay");
            }
        }

        private RelayCommand _testNotification;
        public ICommand TestNotification
        {
            get
            {
                if (_testNotification == null)
                {
                    _testNotification = new RelayCommand(param => { PlayNotification(); });
                }
                return _testNotification;
            }
        }

        private RelayCommand _testRingtone;
        public ICommand TestRingtone
        {
            get
            {
                if (_testRingtone == null)
                {
                    _testRingtone = new RelayCommand(param => { PlayRingtone(); });
                }
                return _testRingtone;
            }
        }

        private RelayCommand _browseDialog;
        public ICommand BrowseDialog
        {
            get
            {
                if (_browseDialog == null)
                {
                    // The path returned by the dialog is discarded here, because OpenAudioDialog
                    // updates the Custom entry and the selection itself.
                    _browseDialog = new RelayCommand(param => { OpenAudioDialog(); });
                }
                return _browseDialog;
            }
        }

        /// <summary>
        /// Cleared either by the toggle in PlayNotification or by the player's PlaybackStopped
        /// event when the sound ends.
        /// </summary>
        private bool isPlayingNotification;

        public bool IsPlayingNotification
        {
            get
            {
                return isPlayingNotification;
            }

            set
            {
                if (isPlayingNotification == value) { return; }
                isPlayingNotification = value;
                OnPropertyChanged("IsPlayingNotification");
            }
        }

        private bool isPlayingRingtone;

        public bool IsPlayingRingtone
        {
            get
            {
                return isPlayingRingtone;
            }

            set
            {
                if (isPlayingRingtone == value) { return; }
                isPlayingRingtone = value;
                OnPropertyChanged("IsPlayingRingtone");
            }
        }
        #endregion

        #region SoundPlayers
        // A sound player for notifications
        private SingleSoundPlayer _soundPlayer;
        // A ringtone player
        private RingtonePlayer _ringtonePlayer;
        #endregion

        #region player related

        /// <summary>
        /// Toggle state of the test recording playback. StopMediaPlayer clears it when playback
        /// ends or is stopped.
        /// </summary>
        private bool _playing;
        public bool Playing
        {
            get
            {
                return _playing;
            }
            set
            {
                _playing = value;
                OnPropertyChanged("Playing");
            }
        }

        #endregion

        private RelayCommand _callOrHangupTestCall;
        public ICommand CallOrHangupTestCall
        {
            get
            {
                // Built only for non-GSM phones, where CallEchoTest casts App.Phone to VoIPPhone;
                // for a GSM phone the getter returns null. The lambda switches between calling and
                // hanging up based on CallingEchoTest.
                if (_callOrHangupTestCall == null && !App.IsGSMPhone())
                {
                    _callOrHangupTestCall = new RelayCommand(param => {
                        if (CallingEchoTest)
                        {
                            StopEchoTest();
                        }
                        else
                        {
                            CallEchoTest();
                        }
                    });
                }
                return _callOrHangupTestCall;
            }
        }


        #region Call Forwarding utilities

        /// <summary>
        /// Builds the output, ringtone and input device lists and restores the saved selections. It
        /// runs before InitializeRingtone and InitializeNotification, which create their players on
        /// the devices selected here.
        /// </summary>
        private void InitializeDeviceLists()
        {
            // Fetch output device list
            OutDevices = new ObservableCollection<DeviceListItem>();
            RingtoneDevices = new ObservableCollection<DeviceListItem>();
            List<DeviceListItem> devices = App.Phone.GetDevices(DeviceType.OUT);
            // Index 0 is always a default entry with DeviceNumber -1 and an empty id, matching the
            // "-1" name stored by the selection setters.
            devices.Insert(0, new DeviceListItem(-1, _service.Lang("lng_defaultoutdevice"), String.Empty));
            foreach (DeviceListItem dev in devices)
            {
                OutDevices.Add(dev);
                // OutDevices and RingtoneDevices share the same item objects, so an item taken
                // from either list is the same reference in both.
                RingtoneDevices.Add(dev);
            }

            // Fetch input device list
            InDevices = new ObservableCollection<DeviceListItem>();
            List<DeviceListItem> inDevices = App.Phone.GetDevices(DeviceType.IN);
            inDevices.Insert(0, new DeviceListItem(-1, _service.Lang("lng_defaultindevice"), String.Empty));
            foreach (DeviceListItem dev in inDevices)
            {
                InDevices.Add(dev);
            }

            // Set selected output device
            String outDevName = _settings["selected_out_device_name"];
            if (!outDevName.Equals("-1"))
            {
                // The phone turns the stored name back into a device number. If no listed item has
                // that number, FirstOrDefault gives null, the selection stays null, and
                // origOutDevice still records the looked-up number.
                Int32 selectedOut = App.Phone.GetSelectedDeviceNumber(DeviceType.OUT, outDevName);
                SelectedOutDevice = OutDevices.FirstOrDefault(x => x.DeviceNumber == selectedOut);
                origOutDevice = selectedOut;
            }
            else
            {
                SelectedOutDevice = OutDevices[0];
                origOutDevice = -1;
            }

            // Set selected ringtone device
            String ringtoneDevName = _settings["selected_ringtone_device_name"];
            if (!ringtoneDevName.Equals("-1"))
            {
                Int32 selectedRingtone = App.Phone.GetSelectedDeviceNumber(DeviceType.OUT, ringtoneDevName);
                SelectedRingtoneDevice = RingtoneDevices.FirstOrDefault(x => x.DeviceNumber == selectedRingtone);
                origRingtoneDevice = selectedRingtone;
            }
            else
            {
                // OutDevices[0] is the same default object as RingtoneDevices[0].
                SelectedRingtoneDevice = OutDevices[0];
                origRingtoneDevice = -1;
                
                // FetchOutputLevel reads the volume of the selected output device, not the
                // ringtone device.
                FetchOutputLevel();
            }

            // Set selected input device
            String inDevName = _settings["selected_in_device_name"];
            if (!inDevName.Equals("-1"))
            {
                Int32 selectedIn = App.Phone.GetSelectedDeviceNumber(DeviceType.IN, inDevName);
                SelectedInDevice = InDevices.FirstOrDefault(x => x.DeviceNumber == selectedIn);
                origInDevice = selectedIn;
            }
            else
            {
                SelectedInDevice = InDevices[0];
                origInDevice = -1;

                // The setter already fetched the level with the default entry's empty id; this
                // call queries again with a null id.
                FetchSelectedDeviceInputLevel();
            }
        }

        /// <summary>
        /// Creates the notification preview player on the selected output device, or on -1 when
        /// none is selected. It then fills the fixed list of four notifications and restores the
        /// saved choice and volume. It expects InitializeDeviceLists to have run.
        /// </summary>
        private void InitializeNotification()
        {
            Int32 selectedDevice = ((SelectedOutDevice != null) ? SelectedOutDevice.DeviceNumber : -1);
            _soundPlayer = new SingleSoundPlayer(selectedDevice);
            _soundPlayer.PlaybackStopped += _soundPlayer_PlaybackStopped;

            Notifications = new ObservableCollection<NotificationFile>();
            Notifications.Add(AudioResource.GetNotificationFile(NotificationKey.Mute));
            Notifications.Add(AudioResource.GetNotificationFile(NotificationKey.Notification1));
            Notifications.Add(AudioResource.GetNotificationFile(NotificationKey.Notification2));
            Notifications.Add(AudioResource.GetNotificationFile(NotificationKey.Notification3));

            NotificationKey selectedNotificationKey = GetSelectedNotification();
            // Assigning the backing field means no setting is rewritten and no change notification
            // is raised for the restored choice.
            _selectedNotification = Notifications.FirstOrDefault(x => x.Key == selectedNotificationKey);

            // Going through the property writes the validated volume back to the setting, unless
            // it equals the initial 0, so an out-of-range stored value is replaced by the default.
            NotificationVolume = GetNotificationVolume();

            _soundPlayer.SetFileStream(AudioResource.GetStream(_selectedNotification.Key));
        }

        /// <summary>
        /// Creates the ringtone preview player, on device 0 when no ringtone device is selected. It
        /// fills seven fixed ringtones ending with Custom, then restores the saved key and volume.
        /// </summary>
        private void InitializeRingtone()
        {
            Int32 selectedDevice = ((SelectedRingtoneDevice != null) ? SelectedRingtoneDevice.DeviceNumber : 0);

            _ringtonePlayer = new RingtonePlayer(selectedDevice);
            _ringtonePlayer.PlaybackStopped += _ringtonePlayer_PlaybackStopped;

            Ringtones = new ObservableCollection<AudioFile>();
            Ringtones.Add(AudioResource.GetAudioFile(AudioKey.Mute));
            Ringtones.Add(AudioResource.GetAudioFile(AudioKey.Classic));
            Ringtones.Add(AudioResource.GetAudioFile(AudioKey.Office));
            Ringtones.Add(AudioResource.GetAudioFile(AudioKey.Office2));
            Ringtones.Add(AudioResource.GetAudioFile(AudioKey.Simple));
            Ringtones.Add(AudioResource.GetAudioFile(AudioKey.Tone));
            Ringtones.Add(AudioResource.GetAudioFile(AudioKey.Custom));

            AudioKey selectedKey = GetSelectedRingToneKey();
            // Assigning the field skips the setter, so no settings are written and no file dialog
            // can open while the window is being built.
            _selectedRingtone = Ringtones.FirstOrDefault(x => x.Key == selectedKey);
            RingtoneVolume = GetRingtoneVolume();
        }

        /// <summary>
        /// The list puts OFF first, and SetForwardSettings relies on that through
        /// ForwardModes.First() as its fallback.
        /// </summary>
        private void InitializeCallForwardSettings()
        {
            // Call forwarding modes
            ForwardModes = new ObservableCollection<ForwardModeOption>();
            ForwardModes.Add(new ForwardModeOption(CallForwardMode.OFF, _service.Lang("lng_forwarddisabled")));
            ForwardModes.Add(new ForwardModeOption(CallForwardMode.ALWAYS, _service.Lang("lng_forwardalways")));
            ForwardModes.Add(new ForwardModeOption(CallForwardMode.NO_ANSWER, _service.Lang("lng_forwardnoreply")));
            ForwardModes.Add(new ForwardModeOption(CallForwardMode.UNREACHABLE, _service.Lang("lng_forwardnotreachable")));

            ForwardQueryText = _service.Lang("lng_readingsettings");
        }

        #endregion

        /// <summary>
        /// Returns false, with ForwardError set, only when a mode other than OFF is selected and
        /// the number is empty. A number starting with "0" is rewritten by Utils.AddAreaCode, so
        /// validation can change ForwardNumber before it is sent.
        /// </summary>
        private bool ValidateForwardNumber()
        {
            bool validationPass = true;
            if (_selectedForwardMode != null && !_selectedForwardMode.Mode.Equals(CallForwardMode.OFF))
            {
                if (String.IsNullOrEmpty(ForwardNumber))
                {
                    ForwardError = _service.Lang("lng_forwardmissingnumber");
                    validationPass = false;
                }
                else if (ForwardNumber.StartsWith("0"))
                {
                    ForwardNumber = Utils.AddAreaCode(ForwardNumber);
                }
            }

            return validationPass;
        }


        #region GSM related

        /// <summary>
        /// Signal values 1 to 98 count as signal; 0, 99 and anything outside that range count as
        /// none. For example, 15 sets HasSignal true and 99 sets it false.
        /// </summary>
        private void SetForwardCheckButton(int signal)
        {
            if (signal > 0 && signal < 99)
            {
                HasSignal = true;
                // Only the network message is cleared when the signal returns, so another
                // forwarding error stays visible. In the same way, the network message is set only
                // when no other error is showing.
                if (!String.IsNullOrEmpty(ForwardError) && ForwardError.Equals(_service.Lang("lng_networknotavailable")))
                {
                    ForwardError = String.Empty;
                }
            }
            else
            {
                HasSignal = false;
                if (String.IsNullOrEmpty(ForwardError))
                {
                    ForwardError = _service.Lang("lng_networknotavailable");
                }
            }
        }

        /// <summary>
        /// Subscribed in the constructor to App.Phone.SignalLevelChanged.
        /// </summary>
        private void Phone_SignalLevelChanged(object sender, PhoneEventArgs e)
        {
            SetForwardCheckButton(e.SignalLevel);
        }

        #region GsmViewModelHelpers

        /// <summary>
        /// Fills the form from a setting: its number and the matching mode option. It falls back to
        /// the first option, OFF, when the mode is not listed or the setting is null.
        /// </summary>
        private void SetForwardSettings(CallForwardSetting setting)
        {
            if (setting != null)
            {
                ForwardNumber = setting.Phone;
                ForwardModeOption checkedItem = ForwardModes.FirstOrDefault(x => x.Mode.Equals(setting.Mode));
                SelectedForwardMode = checkedItem != null ? checkedItem : ForwardModes.First();
            }
            else
            {
                ForwardNumber = String.Empty;
                SelectedForwardMode = ForwardModes.First();
            }
        }

        /// <summary>
        /// True only when the current setting's number equals ForwardNumber and its mode equals the
        /// selected mode. A null current gives false.
        /// </summary>
        private bool IsSelectedCallForwardSet(CallForwardSetting current)
        {
            if(current != null && current.Phone.Equals(ForwardNumber))
            {
                return current.Mode.Equals(SelectedForwardMode.Mode);
            }
            return false;
        }

        #endregion

        // Check current CF with the modem
        private CallForwardHelper _callForwardHelper;
        /// <summary>
        /// Starts a callback-based modem query through CallForwardHelper. The callback stores the
        /// result, fills the form and sets FirstQueryDone, which shows the forwarding controls and
        /// makes SaveHandler include them.
        /// </summary>
        private void GetCurrentCallForward()
        {
            ForwardError = null;
            ForwardQueryOngoing = true;
            _callForwardHelper.CheckCallForward((ZENTATRO.HitCall.Data.CallForwardSetting currentSetting) =>
            {
                if (currentSetting != null)
                {
                    _modemCurrentCallForward = currentSetting;
                    
                    // FirstOrDefault leaves SelectedForwardMode null if the modem reports a mode
                    // that is not in ForwardModes.
                    SelectedForwardMode = ForwardModes.FirstOrDefault(x => x.Mode.Equals(currentSetting.Mode));
                    ForwardNumber = currentSetting.Phone;
                    FirstQueryDone = true;
                    // We don't want fault messages here
                    ForwardError = null;
                }
                else
                {
                    // A failed read does not change FirstQueryDone, so the query button stays
                    // visible for another try.
                    ForwardError = _service.Lang("lng_forwardreadingerror");
                }
                ForwardQueryOngoing = false;
            });
        }

        /// <summary>
        /// Writes call forwarding to the modem only when the form differs from what the modem last
        /// reported, then continues with SaveAll. A failed write keeps the window open with an
        /// error instead.
        /// </summary>
        private void SaveCallForwardSettings()
        {
            // When the modem's last known setting matches the form, nothing is sent and saving
            // goes straight to SaveAll.
            if (_modemCurrentCallForward == null || !IsSelectedCallForwardSet(_modemCurrentCallForward))
            {
                if (!ValidateForwardNumber())
                {
                    return;
                }

                // This is the mode that is currently set for the modem
                int? modemCurrentModeInt = null;
                // modemCurrentModeInt tells the helper which active mode the modem has. It stays
                // null when nothing was read or the modem had forwarding OFF.
                if (_modemCurrentCallForward != null && !_modemCurrentCallForward.Mode.Equals(CallForwardMode.OFF))
                {
                    modemCurrentModeInt = (int?)_modemCurrentCallForward.Mode;
                }
                
                // This if the settings to be saved to the modem
                // We need empty setting also, in this case set it to null
                ZENTATRO.HitCall.Data.CallForwardSetting callForward = (!SelectedForwardMode.Mode.Equals(CallForwardMode.OFF) && !String.IsNullOrEmpty(ForwardNumber)) ? new ZENTATRO.HitCall.Data.CallForwardSetting(SelectedForwardMode.Mode, ForwardNumber) : null;

                // If the modem had no active forwarding and the form asks for none, there is
                // nothing to write. For example, modem NO_ANSWER with form OFF gives a null
                // setting plus the old mode, which is still sent; modem OFF with form OFF skips
                // the modem.
                if (modemCurrentModeInt != null || callForward != null)
                {
                    ForwardQueryText = _service.Lang("lng_savingsettings");
                    ForwardQueryOngoing = true;
                    _callForwardHelper.SetCallForwardSettings(callForward, modemCurrentModeInt, (bool success) =>
                    {                     
                        ForwardQueryOngoing = false;

                        // SaveAll runs only after a successful write, so a failed write leaves the
                        // window and the unsaved form open with ForwardError shown.
                        if(success)
                        {
                            SaveAll();
                        }
                        else
                        {
                            ForwardError = _service.Lang("lng_forwardsavefailed");
                        }
                    }); 
                }
                else
                {
                    SaveAll();
                }
            } 
            else
            {
                SaveAll();
            }

        }

        #endregion

        /// <summary>
        /// The steps run in a fixed order. The device lists come first because the ringtone and
        /// notification players are created on the devices selected there. The flag properties are
        /// assigned last so that _fetchRedialTasksOnClose can be reset after their setters set it.
        /// </summary>
        public SettingsViewModel(IDialogService service, Settings settings)
        {
            _service = service;
            _settings = settings;
            
            this.Recording = false;
            this.CallingEchoTest = false;
            this.counter = 0;
            this.ProcessedValue = 0;
            TestRecordingButtonEnabled = true;

            CanPlay = true;

            #region GSM setup
            _callForwardHelper = new CallForwardHelper();
            // For some reason, signal level event can be caught before settings window constructor done...
            SetForwardCheckButton(App.Phone.LastSignalLevel);
            App.Phone.SignalLevelChanged += Phone_SignalLevelChanged;
            #endregion

            InitializeDeviceLists();
            InitializeCallForwardSettings(); // gsm only

            Int32 selectedLanguageIndex = 0;
            this.Languages = new ObservableCollection<SettingKeyPublicName>();
            
            // These should always available even if database is corrupted
            this.Languages.Add(new SettingKeyPublicName("/fi_FI/", "lng_finnish", _service.Lang("lng_finnish", "/fi_FI/")));
            this.Languages.Add(new SettingKeyPublicName("/en_US/", "lng_english", _service.Lang("lng_english", "/en_US/")));
            this.Languages.Add(new SettingKeyPublicName("/de_DE/", "lng_german", _service.Lang("lng_german", "/de_DE/")));
            this.Languages.Add(new SettingKeyPublicName("/ru_RU/", "lng_russian", _service.Lang("lng_russian", "/ru_RU/")));

            int languageIndex = 0;
            foreach (SettingKeyPublicName lang in this.Languages)
            {
                // The stored lang is compared with each entry's key. If none matches,
                // selectedLanguageIndex stays 0 and the first entry is selected.
                if (lang.Key == settings["lang"])
                { // This is already selected language
                    selectedLanguageIndex = languageIndex;
                    break;
                }
                languageIndex++;
            }
            // Writing the field skips the SelectedLanguage setter, so construction neither
            // rewrites the lang setting nor relabels the entries.
            _selectedLanguage = this.Languages[selectedLanguageIndex];

            InitializeRingtone();
            InitializeNotification();
            
            // These setters write each value back to the settings, and two of them set
            // _fetchRedialTasksOnClose, which is why it is cleared right after.
            this.UsingShowCallRequestPopup = _settings["show_call_request_popup"] == "1";
            this.UsingShowSmsMessages = _settings["show_sms_message_popup"] == "1";
            this.UsingCallWaitingService = _settings["enable_call_waiting_service"] == "1";
            this.UsingNumberHiding = _settings["enable_number_hiding"] == "1";
            this.ShowPublicInCampaignRedialList = _settings["show_public_in_campaign_redial_list"] == "1";
            _fetchRedialTasksOnClose = false;

            // The original interval is captured first; the CallRequestInterval setter then writes
            // the same value back in its string form.
            _origCallRequestInterval = this.CurrentCallRequestInterval;
            this.CallRequestInterval = CurrentCallRequestInterval;
        }

        public NotificationKey GetSelectedNotification()
        {
            return AudioResource.GetNotificationKey(_settings["notification"]);
        }

        /// <summary>
        /// A missing or invalid value, or a value outside 0..1, gives DEFAULT_VOLUME.
        /// </summary>
        private float GetNotificationVolume()
        {
            // float.TryParse uses the current culture, the same culture the NotificationVolume
            // setter uses with ToString, so stored values read back on the same machine.
            string volume = _settings.Get("notification_volume");
            float volumeLevel;
            if (!float.TryParse(volume, out volumeLevel) || volumeLevel > 1.0F || volumeLevel < 0.0F)
            {
                volumeLevel = RingtonePlayer.DEFAULT_VOLUME; // Default volume
            }
            return volumeLevel;
        }

        /// <summary>
        /// Same rules as GetNotificationVolume: unparsable text and values out of range give
        /// DEFAULT_VOLUME.
        /// </summary>
        private float GetRingtoneVolume()
        {
            string volume = _settings.Get("ringtone_volume");
            float volumeLevel;
            if (!float.TryParse(volume, out volumeLevel) || volumeLevel > 1.0F || volumeLevel < 0.0F)
            {
                volumeLevel = RingtonePlayer.DEFAULT_VOLUME; // Default volume
            }
            return volumeLevel;
        }

        #region notification related methods

        /// <summary>
        /// Raised by the player when a preview ends on its own, so the toggle returns to its play
        /// state.
        /// </summary>
        private void _soundPlayer_PlaybackStopped(object sender, EventArgs e)
        {
            IsPlayingNotification = false;
        }

        private void _ringtonePlayer_PlaybackStopped(object sender, EventArgs e)
        {
            IsPlayingRingtone = false;
        }

        public void PlayNotification()
        {
            // Dispatcher.Invoke runs the toggle synchronously on the UI thread. A running preview
            // is stopped; otherwise the selected sound plays at the current volume unless it is
            // Mute. Failures are logged rather than thrown.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (IsPlayingNotification)
                {
                    _soundPlayer.Stop();
                    IsPlayingNotification = false;
                }
                else
                {
                    try
                    {
                        if (SelectedNotification != null && !SelectedNotification.Key.Equals(NotificationKey.Mute))
                        {
                            _soundPlayer.SetVolume(NotificationVolume);
                            _soundPlayer.Play();

                            IsPlayingNotification = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Instance.WriteLog("Failed to play notification");
                        Log.Instance.logException(e);
                    }
                }
            }));
        }

        public void PlayRingtone()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (IsPlayingRingtone)
                {
                    _ringtonePlayer.Stop();
                    IsPlayingRingtone = false;
                }
                else
                {
                    try
                    {
                        if (SelectedRingtone != null && !SelectedRingtone.Key.Equals(AudioKey.Mute))
                        {
                            // Before each preview the ringtone player is disposed and given the
                            // audio again, with the current volume copied onto the AudioFile
                            // first. This way, volume and ringtone changes take effect on the next
                            // play.
                            _ringtonePlayer.Dispose();
                            SelectedRingtone.Volume = RingtoneVolume;
                            _ringtonePlayer.SetAudio(SelectedRingtone);
                            _ringtonePlayer.PlayOnce();

                            IsPlayingRingtone = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Instance.WriteLog("Failed to play ringtone");
                        Log.Instance.logException(e);
                    }
                }
            }));
        }

        /// <summary>
        /// A missing or non-numeric ringtone setting gives Mute. A number is cast to AudioKey
        /// without a range check, so "2" becomes (AudioKey)2.
        /// </summary>
        public AudioKey GetSelectedRingToneKey()
        {
            string ringtoneKey = _settings["ringtone"];

            
            AudioKey key = AudioKey.Mute;


            int keyAsInt;
            if(Int32.TryParse(ringtoneKey, out keyAsInt))
            {
                key = (AudioKey) keyAsInt;
            }

            return key;

        }

        /// <summary>
        /// Shows a file dialog for .wav or .mp3 files and returns the chosen path, or null when
        /// cancelled. After a choice, the Custom entry gets the path and a name from AudioResource
        /// and is selected, which saves both the path and the ringtone key.
        /// </summary>
        public String OpenAudioDialog()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Audio Files |*.wav;*.mp3";

            string filename = null;
            if (dialog.ShowDialog() == true)
            {
                filename = dialog.FileName;
            }

            if (filename != null)
            {
                AudioFile customRingtone = Ringtones.FirstOrDefault(x => x.Key.Equals(AudioKey.Custom));
                if (customRingtone != null)
                {
                    // Removing and re-adding the same object raises collection change events for
                    // it, and the entry ends up last in the list.
                    Ringtones.Remove(customRingtone);
                    customRingtone.StringPath = filename;
                    customRingtone.Name = AudioResource.GetCustomFileName(filename);
                    Ringtones.Add(customRingtone);

                    SelectedRingtone = customRingtone;

                    OnPropertyChanged("Ringtones");
                }
            }
            return filename;
        }

        #endregion

        #region testEquipment

        /// <summary>
        /// Starts a microphone capture on the selected input device, or device 0 when none is
        /// selected, writing 8 kHz 16-bit mono PCM to testAudioFilename. NAudio's WaveFormat(rate,
        /// channels) constructor is 16-bit, so the capture and file formats match. An MmException
        /// from StartRecording is logged and an input error dialog is shown; RunTest still marks
        /// recording as started.
        /// </summary>
        public void TestSound()
        {
            waveFileWriter = new WaveFileWriter(testAudioFilename, new WaveFormat(8000, 16, 1));
            waveIn = new WaveIn();
            waveIn.DeviceNumber = (SelectedInDevice != null) ? SelectedInDevice.DeviceNumber : 0;
            waveIn.DataAvailable += waveIn_DataAvailable;
            int sampleRate = 8000; // 8 kHz
            int channels = 1; // mono
            waveIn.WaveFormat = new WaveFormat(sampleRate, channels);
            try
            {
                waveIn.StartRecording();
            }
            catch (NAudio.MmException ex)
            {
                Log.Instance.logException(ex);
                _service.OpenAsDialog(ZENTATROWindow.DEVICE_INPUT_ERROR);
            }

        }
        /// <summary>
        /// Handles each captured buffer: it decodes 16-bit little-endian samples, feeds every 800th
        /// sample to ProcessSample and appends the raw bytes to the file. At 8000 samples per
        /// second, that is ten meter updates a second.
        /// </summary>
        public void waveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            for (int i = 0; i < e.BytesRecorded; i += 2)
            {
                // Low byte first: bytes 0x00, 0x40 give 0x4000 = 16384, which scales to 0.5; bytes
                // 0x00, 0xC0 give -16384, which scales to -0.5.
                short sample = (short)((e.Buffer[i + 1] << 8) | e.Buffer[i + 0]);
                float sample32 = sample / 32768f;
                counter++;
                if (counter == 800)
                {
                    counter = 0;
                    ProcessSample(sample32);
                }
            }
            waveFileWriter.Write(e.Buffer, 0, e.BytesRecorded);

        }


        /// <summary>
        /// max and min start at 0 on each call, so lastPeak is the absolute value of the one sample
        /// passed in. For example, -0.5 gives 0.5 and ProcessedValue 500.
        /// </summary>
        private void ProcessSample(float sample32)
        {
            float max = 0;
            float min = 0;
            max = Math.Max(max, sample32);
            min = Math.Min(min, sample32);
            lastPeak = Math.Max(max, Math.Abs(min));
            ProcessedValue = lastPeak * 1000;
        }


        /// <summary>
        /// Toggles the microphone test. Starting disables playback. Stopping resets the meter,
        /// detaches and disposes the capture, closes the WAV file, and enables playback only when
        /// the file exists.
        /// </summary>
        public void RunTest()
        {
            if (!Recording)
            {
                TestSound();
                this.Recording = true;
                this.TestRecordingButtonEnabled = true;
                this.PlayRecordingButtonEnabled = false;
            }
            else
            {
                ProcessedValue = 0;
                this.Recording = false;
                if (waveIn != null)
                {
                    // Detaching first means buffers delivered during StopRecording no longer reach
                    // waveIn_DataAvailable, which writes to waveFileWriter.
                    waveIn.DataAvailable -= waveIn_DataAvailable;
                    waveIn.StopRecording();
                    waveIn.Dispose();
                    waveIn = null;
                }
                if (waveFileWriter != null)
                {
                    // Closing the writer completes the WAV header, so PlayTest can open the file
                    // with WaveFileReader.
                    waveFileWriter.Close();
                    waveFileWriter.Dispose();
                    waveFileWriter = null;
                }

                if (File.Exists(testAudioFilename))
                {
                    this.TestRecordingButtonEnabled = true;
                    this.PlayRecordingButtonEnabled = true;
                }
            }
        }
        /// <summary>
        /// Toggles playback of the test recording. Starting reopens the file in a fresh reader,
        /// builds a new player on the selected output device and disables recording until playback
        /// stops. Stopping releases both through StopMediaPlayer.
        /// </summary>
        public void PlayTest()
        {
            if (!Playing)
            {
                // Create new stream
                if (waveFileReader != null)
                {
                    waveFileReader.Dispose();
                }
                waveFileReader = new WaveFileReader(testAudioFilename);

                InitPlayer(waveFileReader);

                // Start playing
                this.Playing = true;
                player.Play();
                this.TestRecordingButtonEnabled = false;
                this.PlayRecordingButtonEnabled = true;
            }
            else
            {
                this.Playing = false;
                StopMediaPlayer();
                this.TestRecordingButtonEnabled = true;
                this.PlayRecordingButtonEnabled = true;
            }
        }

        /// <summary>
        /// Replaces any previous player with a WaveOut on the selected output device, -1 when none
        /// is selected, with 250 ms latency. Init reads from the waveFileReader field, which
        /// PlayTest has just set to source. Exceptions are logged and not rethrown.
        /// </summary>
        private void InitPlayer(WaveFileReader source)
        {
            try
            {
                if (player != null)
                {
                    player.Dispose();
                }
                player = new WaveOut();
                player.DeviceNumber = (SelectedOutDevice != null) ? SelectedOutDevice.DeviceNumber : -1;
                player.DesiredLatency = 250;
                // When playback reaches the end, PlaybackStopped calls StopMediaPlayer, which
                // resets Playing and re-enables the record button.
                player.PlaybackStopped += (_source, _a) =>
                {
                    StopMediaPlayer();
                };
                player.Init(waveFileReader);
            }
            catch (Exception ex)
            {
                Log.Instance.logException(ex);
            }
        }

        /// <summary>
        /// Does nothing unless a player exists. Otherwise it disposes the reader, stops and
        /// disposes the player, and resets the playback state; exceptions are logged.
        /// </summary>
        public void StopMediaPlayer()
        {
            try
            {
                if (player != null)
                {
                    if (waveFileReader != null)
                    {
                        waveFileReader.Dispose();
                        waveFileReader = null;
                    }
                    if (player != null)
                    {
                        player.Stop();
                        player.Dispose();
                        player = null;
                    }
                    this.Playing = false;
                    this.TestRecordingButtonEnabled = true;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.logException(ex);
            }
        }

        #endregion

        /// <summary>
        /// CallingEchoTest takes the result of CallEchoTest, so a call that does not start leaves
        /// the toggle idle.
        /// </summary>
        private void CallEchoTest()
        {
            VoIPPhone voip = (VoIPPhone)App.Phone;
            CallingEchoTest = voip.CallEchoTest();
        }

        /// <summary>
        /// Calls HangUp on the VoIP phone and clears the flag. CleanUp also uses it when the window
        /// goes away during a test.
        /// </summary>
        private void StopEchoTest()
        {
            VoIPPhone voip = (VoIPPhone)App.Phone;
            voip.HangUp();
            CallingEchoTest = false;
        }

        /// <summary>
        /// Single write path for all setters and commands: values go straight into the _settings
        /// indexer, so each edit is stored in that instance immediately.
        /// </summary>
        private void SetSetting(String key, String value)
        {
            _settings[key] = value;
        }

        /// <summary>
        /// Releases the test recording objects and the notification player, deletes the test WAV
        /// file and closes the settings window. It saves nothing; SaveAll calls it after publishing
        /// the settings. File.Delete does not throw when the file is absent.
        /// </summary>
        private void Close()
        {
            // Dispose all resources
            if (waveFileWriter != null)
            {
                waveFileWriter.Close();
                waveFileWriter.Dispose();
            }
            if (waveFileReader != null)
            {
                waveFileReader.Close();
                waveFileReader.Dispose();
            }
            if (player != null)
            {
                player.Stop();
                player.Dispose();
            }
            if(_soundPlayer != null)
            {
                _soundPlayer.DisposeResources();
            }
            
            File.Delete(testAudioFilename);
            App.DialogService.CloseWindow(ZENTATROWindow.SETTINGS_WINDOW);
        }

        /// <summary>
        /// Call forwarding is saved only once the modem has been queried in this window; otherwise
        /// the settings are saved directly.
        /// </summary>
        private void SaveHandler()
        {
            if (FirstQueryDone)
            {
                SaveCallForwardSettings();
            }
            else
            {
                SaveAll();
            }
        }

        private void SaveAll()
        {
            // Runs on the UI thread through Dispatcher.Invoke, since it can be reached from the
            // call-forward helper callback. The order matters: the settings are published and
            // cached before CleanUp, the window closes, and only then are mediator messages sent
            // to the rest of the application.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                _soundPlayer.DisposeResources();
                App.DialogService.ChangeLanguage(this.SelectedLanguage.Key);

                // The mediator message carries the selected language key, and the two
                // notifications that follow refresh the language bindings.
                this.Mediator.NotifyColleagues("Käyttäjä on vaihtanut sovelluksen kielen asetusikkunasta", this.SelectedLanguage.Key);
                this.OnPropertyChanged("Languages");
                this.OnPropertyChanged("SelectedLanguage");

                // _settings becomes the application's settings object and is passed to AddToCache
                // with the database and the API key.
                App.Settings = _settings;
                App.Settings.AddToCache(App.Database, App.API.Key);
                
                // This needs to be after cache save!
                CleanUp();

                this.Close();

                // Public call request fetching is applied directly through the dialog service with
                // the final toggle value, whatever _fetchRedialTasksOnClose holds.
                App.DialogService.SetFetchPublicCallRequests(this.ShowPublicInCampaignRedialList);

                if(_fetchRedialTasksOnClose)
                {
                    this.Mediator.NotifyColleagues("Halutaan päivittää tehtävälista uudelleen.", "redial");
                }

                // System mode and transport protocol are always broadcast; the call request
                // interval is broadcast only when it differs from the value read at construction.
                this.Mediator.NotifyColleagues("Käyttäjä on vaihtanut Verkon tilan asetusta", CurrentSystemMode);

                if(_origCallRequestInterval != CurrentCallRequestInterval)
                {
                    this.Mediator.NotifyColleagues("Käyttäjä on vaihtanut soittopyyntöjen päivitysvälin", CurrentCallRequestInterval);
                }
                this.Mediator.NotifyColleagues("Käyttäjä on vaihtanut Kuljetusprotokollan", CurrentTransportProtocol);
                // A device change is broadcast only when the device number differs from the one
                // captured in InitializeDeviceLists; a null selection sends nothing.
                if (SelectedOutDevice != null && !SelectedOutDevice.DeviceNumber.Equals(origOutDevice))
                {
                    this.Mediator.NotifyColleagues("Käyttäjä on vaihtanut toistolaitetta", SelectedOutDevice);
                }
                if (SelectedRingtoneDevice != null && !SelectedRingtoneDevice.DeviceNumber.Equals(origRingtoneDevice))
                {
                    this.Mediator.NotifyColleagues("Käyttäjä on vaihtanut soittoäänen toistolaitetta", SelectedRingtoneDevice);
                }
                if (SelectedInDevice != null && !SelectedInDevice.DeviceNumber.Equals(origInDevice))
                {
                    this.Mediator.NotifyColleagues("Käyttäjä on vaihtanut nauhoituslaitetta", SelectedInDevice);
                }

                // The volumes are copied onto the selected ringtone and notification objects, so
                // each receiver gets the sound and its volume in one message.
                SelectedRingtone.Volume = this.RingtoneVolume;
                this.Mediator.NotifyColleagues("Käyttäjä on vaihtanut soittoääntä", SelectedRingtone);

                SelectedNotification.Volume = this.NotificationVolume;
                this.Mediator.NotifyColleagues("Käyttäjä on vaihtanut äänimerkkiä", SelectedNotification);

                this.Mediator.NotifyColleagues("Sms viestien näyttäminen", this.UsingShowSmsMessages);
            }));
        }

        /// <summary>
        /// Disposes the ringtone and notification players, stops any running capture and hangs up a
        /// running echo test before the base cleanup. Each resource is checked for null first, and
        /// SaveAll calls this before Close.
        /// </summary>
        public override void CleanUp()
        {
            if (_ringtonePlayer != null) _ringtonePlayer.Dispose();
            if (_soundPlayer != null) _soundPlayer.DisposeResources();
            if (waveIn != null)
            {
                waveIn.DataAvailable -= waveIn_DataAvailable;
                waveIn.StopRecording();
                waveIn.Dispose();
                waveIn = null;
            }
            if (CallingEchoTest)
            {
                StopEchoTest();
            }
            base.CleanUp();
        }
    }
}
