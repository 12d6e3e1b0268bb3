/*
 * Sends an application log with a user-written problem description on a worker thread, and reports
 * the outcome through the Status property. The Status setter moves onto the UI dispatcher, updates
 * CanSend and opens a result window through the dialog service passed to the constructor. CanSend
 * gates the send command and is recomputed from the description text and the database option. When
 * the phone is a GSMPhone, the log carries its modem model and IMEI along with the client version.
 * It also carries a block of network-mode and audio-device settings read from App.Settings.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.Telephony;
using Application = System.Windows.Application;
using System.Threading;

namespace ZENTATRO.HitCall.UI.ViewModels
{
    internal class SendLogWindowViewModel : ViewModelBase
    {

        #region Fields

        private IDialogService _service;
        private Result _status;
        private RelayCommand _closeLogWindow;
        private RelayCommand _sendApplicationLog;
        private bool _canSend;
        private string _descriptionContent;
        private bool _includeDatabase;
        private bool isFromStartupPopUp;
        #endregion

        #region Properties

        /// <summary>
        /// The field is stored at once, but the reaction is queued on the UI dispatcher, because
        /// the send callback sets Status from a non-UI thread. Each handled result opens the same
        /// window and passes the current Status. Only Failed re-enables sending so the user can
        /// retry; Default falls through the switch and causes no action.
        /// </summary>
        public Result Status
        {
            get { return _status; }
            set
            {
                _status = value;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    switch (_status)
                    {
                        case Result.DescriptionMissing:
                            CanSend = false;
                            _service.OpenAsWindow(ZENTATROWindow.AddingProblemDescription, Status);
                            break;
                        case Result.Failed:
                            CanSend = true;
                            _service.OpenAsWindow(ZENTATROWindow.AddingProblemDescription, Status);
                            break;
                        case Result.Success:
                            CanSend = false;
                            _service.OpenAsWindow(ZENTATROWindow.AddingProblemDescription, Status);
                            break;
                        case Result.InvalidDatabase:
                            CanSend = false;
                            _service.OpenAsWindow(ZENTATROWindow.AddingProblemDescription, Status);
                            break;
                    }
                }));
            }
        }

        public ICommand CloseLogWindow
        {
            get
            {
                if (_closeLogWindow == null)
                {
                    // Closes the window through App.DialogService, not the service held in
                    // _service.
                    _closeLogWindow = new RelayCommand(param => { App.DialogService.CloseWindow(ZENTATROWindow.SupportMain); });
                }
                return _closeLogWindow;
            }
        }

        public ICommand SendApplicationLog
        {
            get
            {
                // The command parameter is expected to be the description TextBox, and its Text is
                // sent. Can-execute mirrors CanSend, so the button follows every change to
                // CanSend.
                if (_sendApplicationLog == null)
                    _sendApplicationLog = new RelayCommand(param => { SendLog((param as TextBox).Text); },
                        param => { return CanSend; });
                return _sendApplicationLog;
            }
        }

        public bool CanSend
        {
            get
            {
                return _canSend;
            }
            set
            {
                _canSend = value;
                OnPropertyChanged("CanSend");
            }
        }

        public string DescriptionContent
        {
            get { return _descriptionContent; }
            set
            {
                _descriptionContent = value;
                // An empty description disables sending. Any other text, even whitespace only,
                // enables it.
                CanSend = value.Equals(string.Empty) ? false : true;
                OnPropertyChanged("DescriptionContent");
            }
        }
        
        public bool IncludeDatabase
        {
            get { return _includeDatabase; }
            set
            {
                _includeDatabase = value;
               // Turning database inclusion off restores sending when a description exists but
               // sending was disabled, for example after an InvalidDatabase result.
               if (!_includeDatabase && !string.IsNullOrEmpty(DescriptionContent) && !CanSend)
                {
                    CanSend = true;
                }
            }
        }

        public bool IsFromStartupPopUp
        {
            get { return isFromStartupPopUp; }
            set { isFromStartupPopUp = value; }
        }
        #endregion

        #region ctor

        public SendLogWindowViewModel(IDialogService service)
        {
            _service = service;
        }

        #endregion

        #region Methods

        public void SendLog(string problemDescription)
        {
            if (!problemDescription.Equals(string.Empty))
            {
                // Cleared before the thread starts so the command cannot begin a second send while
                // one is running. It comes back only through Status, and only on Failed.
                CanSend = false;
                // The version and phone details are read on the calling thread, before the worker
                // starts. The modem model and IMEI stay empty for a phone that is not a GSMPhone.
                string clientVersion = App.GetVersion(true);
                string modemModel = App.IsGSMPhone() ? ((GSMPhone)App.Phone).ModemModel : string.Empty;
                string imei = App.IsGSMPhone() ? ((GSMPhone)App.Phone).Imei : string.Empty;

                ThreadStart sendApplicationLog = () =>
                {
                    string settings = GetUserSettingsForLog();
                    //send logs
                    API.SendApplicationLogCallback callback = success => { Status = success ? Result.Success : Result.Failed; };
                    App.API.SendApplicationLog(problemDescription, IncludeDatabase, clientVersion, modemModel, settings, imei, this.isFromStartupPopUp, callback);
                };

                var thread = new Thread(sendApplicationLog) { Name = "sendLogThread" };
                thread.Start();
            }
            else
            {
                // An empty description sends nothing. It reports DescriptionMissing and keeps
                // sending disabled.
                Status = Result.DescriptionMissing;
                CanSend = false;
            }
        }

        /// <summary>
        /// Builds one tab-aligned line per setting, each ending in Environment.NewLine, in a fixed
        /// order: network mode, then output, input and ringtone devices.
        /// </summary>
        private string GetUserSettingsForLog()
        {

            string logMessage = string.Empty;
            logMessage += string.Format("Verkko:\t\t\t{0}", GetSystemMode()) + Environment.NewLine;
            logMessage += string.Format("Toistolaite:\t\t{0}", GetOutDeviceName()) + Environment.NewLine;
            logMessage += string.Format("Nauhoituslaite:\t\t{0}", GetInDeviceName()) + Environment.NewLine;
            logMessage += string.Format("Soittoäänen laite:\t{0}", GetRingToneDeviceName()) + Environment.NewLine;

            return logMessage;
        }

        private string GetRingToneDeviceName()
        {
            string ringToneOutDeviceId = App.Settings.Get("selected_ringtone_device_name");
            return CheckForDefaultDevice(ringToneOutDeviceId);
        }

        private string GetInDeviceName()
        {
            string inDeviceId = App.Settings.Get("selected_in_device_name");
            return CheckForDefaultDevice(inDeviceId);
        }

        private string GetOutDeviceName()
        {
            string outDeviceId = App.Settings.Get("selected_out_device_name");
            return CheckForDefaultDevice(outDeviceId);
        }

        /// <summary>
        /// A null, empty or "-1" device value is replaced by the fixed fallback name, so "-1"
        /// becomes "Oletuslaite". Any other value is returned unchanged.
        /// </summary>
        private string CheckForDefaultDevice(string device)
        {
            if (string.IsNullOrEmpty(device) || device.Equals("-1"))
            {
                device = "Oletuslaite";
            }
            return device;
        }

        /// <summary>
        /// A stored value that parses as an integer is mapped to a label, so the value of
        /// SystemMode.UMTSOnly becomes "3G" and an unmatched number becomes "Unkown". A non-numeric
        /// or null setting is returned as it was read.
        /// </summary>
        private string GetSystemMode()
        {
            string systemMode = App.Settings.Get("system_mode");

            int temp;

            if (Int32.TryParse(systemMode, out temp))
            {
                switch((SystemMode)temp)
                {
                    case SystemMode.GSMOnly:
                        systemMode = "2G";
                        break;
                    case SystemMode.UMTSOnly:
                        systemMode = "3G";
                        break;
                    case SystemMode.GSMPreferred:
                        systemMode = "2G Pref";
                        break;
                    case SystemMode.UMTSPreferred:
                        systemMode = "3G Pref";
                        break;
                    default:
                        systemMode = "Unkown";
                        break;
                }
            }

            return systemMode;
        }

        #endregion

        #region Enums
        /// <summary>
        /// Default is the field's initial value and is not handled by the Status setter.
        /// </summary>
        public enum Result
        {
            Default, DescriptionMissing, Success, Failed, InvalidDatabase
        }
        #endregion
    }
}
