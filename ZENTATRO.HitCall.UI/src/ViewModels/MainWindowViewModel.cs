/*
 * Drives the login/splash window: it prepares the phone, lists the API servers, watches the modem
 * and runs the login sequence. Initalize picks a GSM phone if none is set and fills Servers. It
 * then either starts a one-second modem poller or shows offline status, and in non-debug mode
 * checks the client version. The poller connects the modem and subscribes phone_DataReceived,
 * whose READY, SIM PIN and SIM failure handling enables login or prompts the user. TryLogin calls
 * the API, loads cached settings, optionally fetches a token, and ends in OnLogin. OnLogin picks
 * GSM, VoIP or offline mode, then swaps the splash for the main window. The effective CanLogin
 * stays false until the first modem search has finished.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZENTATRO.HitCall.Data;
using System.Windows.Resources;
using ZENTATRO.HitCall.Mvvm;
using System.Timers;
using System.Threading;
using ZENTATRO.HitCall.Net;
using Timer = System.Timers.Timer;

namespace ZENTATRO.HitCall.UI.ViewModels
{
	public class MainWindowViewModel : ViewModelBase
	{
		/// <summary>
		/// Supplies localized strings through Lang, and opens dialogs and windows.
		/// </summary>
		private IDialogService _service;
		/// <summary>
		/// The modem poller. It stays null when the start is offline or the phone is not GSM, so
		/// each user checks for null before stopping it.
		/// </summary>
		private Timer timer;
		/// <summary>
		/// Starts true and is then overwritten by the version check; while false, READY responses
		/// no longer enable login.
		/// </summary>
		bool _clientHasValidDate;
        /// <summary>
        /// Path of the downloaded installer; null means InstallUpdate does nothing.
        /// </summary>
        string _pathToUpdater;
        /// <summary>
        /// Set only when the modem reports READY; OnLogin uses it to prefer the GSM path over VoIP.
        /// </summary>
        public bool ModemIsOnline;
        private ObservableCollection<APIServer> _servers = new ObservableCollection<APIServer>();
        /// <summary>
        /// Index into Servers; its property setter also makes that entry the current App.API
        /// server.
        /// </summary>
        private int _selectedServer = 0;
        private RelayCommand _login;
        private RelayCommand _close;
        private RelayCommand _forgottenPassword;
        private RelayCommand _installUpdate;

        /// <summary>
        /// Created on first read; the parameter is cast with as to PasswordBox and its Password is
        /// read directly, and CanExecute mirrors CanLogin.
        /// </summary>
        public ICommand Login
        {
            get
            {
                if (_login == null)
                {
                    _login = new RelayCommand((param) =>
                    {
                        TryLogin((param as PasswordBox).Password);
                    },
                    (param) =>
                    {
                        return CanLogin;
                    });
                }

                return _login;
            }
        }

        public ICommand Close
        {
            get
            {
                if (_close == null)
                {
                    _close = new RelayCommand((param) =>
                    {
                        Shutdown();
                    },
                    (param) =>
                    {
                        return true;
                    }
                    );
                }

                return _close;
            }
        }

        /// <summary>
        /// Expects a Uri as the command parameter.
        /// </summary>
        public ICommand ForgottenPassword
        {
            get
            {
                if (_forgottenPassword == null)
                {
                    _forgottenPassword = new RelayCommand((param) =>
                    {
                        Utils.OpenWebBrowserToUrl((param as System.Uri));
                    });
                }

                return _forgottenPassword;
            }
        }

        /// <summary>
        /// Stays inert until the download callback in CheckForUpdate has set _pathToUpdater.
        /// </summary>
        public ICommand InstallUpdate
        {
            get
            {
                if (_installUpdate == null)
                {
                    _installUpdate = new RelayCommand((param) =>
                    {
                        if (_pathToUpdater != null)
                        {
                            Utils.RunApplicationUpdater(_pathToUpdater);
                        }
                    });
                }

                return _installUpdate;
            }
        }
        bool _isUpdateAvailable;
        public bool IsUpdateAvailable
        {
            get
            {
                return _isUpdateAvailable;
            }
            set
            {
                _isUpdateAvailable = value;
                OnPropertyChanged("IsUpdateAvailable");
            }
        }

        private string _statusMessageText;
        public string StatusMessageText
        {
            get
            {
                return _statusMessageText;
            }
            set
            {
                _statusMessageText = value;
                OnPropertyChanged("StatusMessageText");
            }
        }

        private string _statusMessageIcon;
        public string StatusMessageIcon
        {
            get
            {
                return _statusMessageIcon;
            }
            set
            {
                _statusMessageIcon = value;
                OnPropertyChanged("StatusMessageIcon");
            }
        }

        string _checkForUpdatesUrl;
        public string CheckForUpdatesUrl
        {
            get
            {
                // The value is rebuilt from the current version on every read; the field only
                // keeps the last result.
                return _checkForUpdatesUrl = "http://www.updates.example/fi/update/" + App.GetVersion(false) + "/";
            }
        }

        string _userName;
		public string UserName
		{
			get
			{
				return _userName;
			}
			set
			{
				_userName = value;
				OnPropertyChanged("UserName");
			}
		}

        public ObservableCollection<APIServer> Servers
        {
            get
            {
                return _servers;
            }
            set
            {
                _servers = value;
                OnPropertyChanged("Servers");
            }
        }

        public int SelectedServerIndex
        {
            get
            {
                return _selectedServer;
            }
            set
            {
                // The value must be a valid index into Servers (0 to Count-1), because the next
                // step indexes the collection.
                _selectedServer = value;

                //set selected server as current
                App.API.APIServer = Servers[_selectedServer];

                OnPropertyChanged("SelectedServerIndex");
            }
        }
		private bool _canLogin;
		public bool CanLogin
		{
			get
			{
				// Combines the stored flag with the modem search, e.g. _canLogin true while
				// FirstSearchInProgress is true still yields false.
				return _canLogin && !FirstSearchInProgress;
			}
			set
			{
				_canLogin = value;

				OnPropertyChanged("CanLogin");
			}
		}

        private Visibility _showServerChoice;
        public Visibility ShowServerChoice
        {
            get
            {
                return _showServerChoice;
            }
            set
            {
                // Skips the change notification when the value is unchanged.
                if (_showServerChoice.Equals(value))
                    return;
                _showServerChoice = value;
                OnPropertyChanged("ShowServerChoice");
            }
        }

        /// <summary>
        /// True for four seconds after a failed login; while set, ShowStatusError leaves the login
        /// error text in place.
        /// </summary>
        public bool LoginError;

        bool _firstSearchInProgress;
        private Object _lockTimer = new Object();
		public bool FirstSearchInProgress
		{
			get
			{
				return _firstSearchInProgress;

			}
			set
			{
				// Raises changes for SearchVisibility and CanLogin, the two properties computed
				// from this flag.
				_firstSearchInProgress = value;
				OnPropertyChanged("SearchVisibility");
				OnPropertyChanged("CanLogin");
			}
		}

		public Visibility SearchVisibility
		{
			get
			{
				if (FirstSearchInProgress)
				{
					return Visibility.Visible;
				}
				else
				{
					return Visibility.Collapsed;
				}
			}

		}

		/// <summary>
		/// Runs the whole start-up sequence synchronously; the client date counts as valid until
		/// the version check reports otherwise.
		/// </summary>
		public MainWindowViewModel(IDialogService service)
		{
			_service = service;
			_clientHasValidDate = true;
			Initalize();
		}

		/// <summary>
		/// Finalizer: removes the modem handler and swallows every exception, since an exception
		/// escaping a finalizer would end the process.
		/// </summary>
		~MainWindowViewModel()
		{
			//Failsafe in case we get destructed before going through other code paths (Shutdown).
			try
			{
				if(App.IsGSMPhone())
				{
					((Telephony.GSMPhone)App.Phone).DataReceived -= new Telephony.PhoneEventHandler(phone_DataReceived);
				}
			}
			catch
			{
			}
		}

		private void ShowOfflineStatus()
		{
			// With no modem connection, login is enabled right away.
			CanLogin = true;
			StatusMessageIcon = "OK";
			StatusMessageText = _service.Lang("lng_offlinemode");
		}

		/// <summary>
		/// Used when login succeeds without VoIP details; it marks the phone offline and, for GSM,
		/// calls ConnectOffline.
		/// </summary>
		private void StartInOfflineMode()
		{
			App.Phone.IsOnline = false;
			if (App.IsGSMPhone())
			{
				(App.Phone as Telephony.GSMPhone).ConnectOffline();
			}
		}

		private void Initalize()
		{
			// Defaults to a GSM phone only when no phone type has been chosen yet.
			if(App.CurrentPhoneType == App.PhoneType.None)
			{
				App.Phone = new Telephony.GSMPhone();
				App.CurrentPhoneType = App.PhoneType.GSM;
			}
			
			StatusMessageIcon = "Hide";

			// The debug flag decides which server list the API returns.
			List<APIServer> servers = API.GetAPIServers(App.IsDebugFlagSet);
            _servers = new ObservableCollection<APIServer>();
			foreach (APIServer server in servers)
			{
				_servers.Add(server);
			}
			// Reassigned through the property so that bindings receive a Servers change
			// notification.
			Servers = _servers;

			// The modem is polled only for a GSM phone when offline mode is not requested.
			if (!App.IsOfflineFlagSet && App.IsGSMPhone())
			{
                //start connecting
                startModemStatusPoller();
			}
			else
			{
				// do not connect, show ready to log in message
				ShowOfflineStatus();
			}

            // Setting index 0 also assigns App.API.APIServer, which happens before CheckForUpdate
            // makes its API call.
            SelectedServerIndex = 0;

            //for debugging purposes, show the ability to select server
            if (!App.IsDebugFlagSet)
            {
                // Outside debug mode, login is enabled later by the version check or by a READY
                // response; in debug mode it is enabled at once and no version check runs.
                ShowServerChoice = Visibility.Collapsed;
                CheckForUpdate();
            }
            else
            {
                ShowServerChoice = Visibility.Visible;
                CanLogin = true;
            }
        }

        private void startModemStatusPoller()
        {
            // Set first so the search indicator shows and CanLogin reads false until timerHandler
            // clears it.
            FirstSearchInProgress = true;
            timer = new Timer();
            timer.Elapsed += new ElapsedEventHandler(timerHandler);
            // System.Timers.Timer raises Elapsed on a thread-pool thread every 1000 ms;
            // timerHandler stops the timer on each tick and restarts it only if needed.
            timer.Interval = 1000;
            timer.Start();
        }
		private void CheckForUpdate()
		{
			// The callback delivers four values: whether a newer version exists, its number, the
			// installer path, and whether the client date is valid.
			App.API.CheckClientVersion(App.GetVersion(false), (has_new_version, new_version_number, installer_path, validDateTime) =>
			{
				_clientHasValidDate = validDateTime;
				// An invalid date stops modem polling, disables login and shows the API's error
				// text, and skips the update handling.
				if (!_clientHasValidDate)
				{
					if (timer != null)
					{
						timer.Stop();
						timer.Dispose();
					}

					CanLogin = false;
					StatusMessageIcon = "Error";
					StatusMessageText = _service.Lang(App.API.ErrorMessage);
					return;
				}

				if (has_new_version)
				{
					// When the download completes, the installer path is stored and the update
					// button appears; CanLogin is not changed on this branch.
					App.API.DownloadNewestVersion(installer_path, new_version_number, (data) =>
					{
                        _pathToUpdater = data;
                        IsUpdateAvailable = true;
					});
				}
				else
				{
					_pathToUpdater = null;
					IsUpdateAvailable = false;
					CanLogin = true;
				}
			});
		}

		/// <summary>
		/// Handles every text response from the GSM modem; the dialogs it needs are posted to the
		/// UI dispatcher.
		/// </summary>
		void phone_DataReceived(object sender, Telephony.PhoneEventArgs e)
		{
            // Logging is on only during the three-second window that timerHandler opens.
            if(logAtResponse)
            {
                Log.Instance.WriteLog(e.Data);
            }
			
            if (_clientHasValidDate)
            {
                // Matches READY anywhere in the text; login is enabled and the phone is marked
                // online.
                if (e.Data.Contains("READY"))
                {
                    App.Log.WriteLog("DEVICE READY");
                    (App.Phone as Telephony.GSMPhone).SetCommandsAfterPinReady();
                    StatusMessageIcon = "OK";
                    StatusMessageText = _service.Lang("lng_deviceready");

                    CanLogin = true;
                    ModemIsOnline = true;
                    App.Phone.IsOnline = true;
                }
            }

			if (e.Data.Contains("SIM PIN"))
			{
				App.Log.WriteLog("PIN CODE MISSING");
				// The second comma-separated field is read as the remaining attempt count, e.g.
				// "SIM PIN,1" gives "1" and the one-attempt message. A value such as " 1" with a
				// space matches neither case and gives an empty message, and text without a comma
				// leaves message null.
				string[] st = e.Data.Split(',');
				string message = null;
				string pinCode = null;

				if (st.Length > 1)
				{
					string attempts = st[1].ToString();
					if (attempts == "1")
					{
						message = _service.Lang("lng_oneattemptremaining");
					}
					else if (attempts == "2")
					{
						message = attempts + " " + _service.Lang("lng_attemptsremaining");
					}
					else
					{
						message = "";
					}
				}
				// The PIN is sent only if it is non-empty and all digits. After a 2-second pause
				// on the dispatcher thread, AT^CPIN? is queried again even when nothing was sent.
				// Its reply comes back through this handler, so a wrong or skipped PIN prompts
				// again.
				System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
				{//BeginInvoke
					object result = _service.OpenAsDialog(ZENTATROWindow.SecurityCode, message);
					if (result != null)
					{
						pinCode = result.ToString();
						if (!pinCode.Equals(string.Empty) && pinCode.All(char.IsDigit))
							(App.Phone as Telephony.GSMPhone).Command("AT+CPIN=\"" + pinCode + "\"");
						System.Threading.Thread.Sleep(2000);
						(App.Phone as Telephony.GSMPhone).Command("AT^CPIN?");
					}
				}));
			}

            if (e.Data.Contains("SIM failure"))
            {
                App.Log.WriteLog("SIM FAILURE!");
         
                // Shows the no-SIM dialog asynchronously on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    _service.OpenAsDialog(ZENTATROWindow.NoSim);
                }));
            }
		}

		/// <summary>
		/// Any phone type other than VoIP is treated as a GSMPhone here, releases its resources and
		/// is replaced by a new VoIPPhone.
		/// </summary>
		private void StartVoip(User user)
		{
			//If we were using a GSM phone we need to release it for VoIPPhone
			//before connecting.
			if(App.CurrentPhoneType != App.PhoneType.VoIP)
			{
				(App.Phone as Telephony.GSMPhone).ReleaseResourcesBeforeVoIP();
				App.Phone = new Telephony.VoIPPhone();
				App.CurrentPhoneType = App.PhoneType.VoIP;
			}
			Telephony.VoIPPhone voIPPhone = (Telephony.VoIPPhone)App.Phone;
            
			// When the connection fails, the error is shown and no configuration is attempted.
			if(!voIPPhone.Connect())
			{
				ShowStatusError();
				return;
			}
            //InitWaveOut will destroy existing WaveOut.
            //GSMPhone.ReleaseResourcesBeforeVoIP() should've have taken care of this,
            //but do a sanity check anyway.
			voIPPhone.InitWaveOut();
			int transport = 0;
			// A missing or non-numeric setting leaves transport at 0, and that value is cast to
			// TransportProtocol.
			int.TryParse(App.Settings.Get("transport_protocol"), out transport);
			// Configuration runs on its own thread so that the dispatcher, on which OnLogin calls
			// this, is not blocked.
			Thread t = new Thread(() => voIPPhone.VoipPhoneConfiguration(user, (TransportProtocol)transport, App.GetVersion(true)));
			t.Start();
		}

		private void OnLogin(bool status, User u)
		{

			// Runs synchronously on the UI thread, because the API callbacks that lead here may
			// run on other threads.
			Application.Current.Dispatcher.Invoke(
			(Action)(() =>
			{
				// Called for failures too, in which case u is null.
				ApplicationActivity.InitializeApplicationActivity(u);
                
                if (status)
                {
                    // A ready modem wins over VoIP: the splash handler is unsubscribed so the main
                    // window gets modem data, and the call list and radio are started.
                    if (ModemIsOnline)
                    {
                        (App.Phone as Telephony.GSMPhone).DataReceived -= new Telephony.PhoneEventHandler(phone_DataReceived);
                        (App.Phone as Telephony.GSMPhone).UpdateCallList();
                        (App.Phone as Telephony.GSMPhone).setRadioEnabled(true);
                    }
                    else if(u.VoIPUserInfo != null)
                    {
                        StartVoip(u);
                    }
                    else
                    {
                    	//If login is successful but no voip login info found,
                    	//then start in offline mode
                    	StartInOfflineMode();
                    	(App.Phone as Telephony.GSMPhone).DataReceived -= new Telephony.PhoneEventHandler(phone_DataReceived);
                    	(App.Phone as Telephony.GSMPhone).UpdateCallList();
                    }

                    // The main window is opened before the splash is closed.
                    _service.OpenAsWindow(ZENTATROWindow.Main, u);
                    _service.CloseWindow(ZENTATROWindow.Splash);
				}
                else
                {
                    LoginError = true;
                    StatusMessageIcon = "Error";
                    StatusMessageText = _service.Lang(App.API.ErrorMessage);

					//Hide error message after 4 seconds
					Timer loginErrorDisplay = new Timer(4000);
					loginErrorDisplay.Elapsed += (obj, args) =>
					{
						LoginError = false;
						loginErrorDisplay.Stop();
						loginErrorDisplay.Dispose();
					};
					loginErrorDisplay.Start();
                }
                // Login is re-enabled whether the attempt succeeded or failed.
                CanLogin = true;
            }));
		}

		public void TryLogin(string pwd)
		{
            // Disabled first, so the Login command cannot run again until OnLogin re-enables it.
            CanLogin = false;
            App.API.LogoutInitiated = false;
            string clientVersion = App.GetVersion(false);
            string computerName = string.Empty;

            // If the machine name cannot be read, the failure is logged and an empty name is sent
            // instead.
            try
            {
                computerName = System.Environment.MachineName;
                Log.Instance.WriteLog("COMPUTER NAME: " + computerName);
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLog("Couldn't get computer name");
                Log.Instance.logException(ex);
            }
         
			App.Log.WriteLog("LOGIN USER " + _userName + " [client v." + clientVersion + "]");
			
			// An empty IMEI is sent when the phone is not GSM.
			string imei = (App.IsGSMPhone()) ? (App.Phone as Telephony.GSMPhone).Imei : string.Empty;
			
			App.API.Login(_userName, pwd, clientVersion, computerName, imei, (user) =>
			{
				// A null user is the API's only failure signal here.
				if (user == null)
				{
					//Login unsuccesful
					OnLogin(false, user);
					return;
				}
				//Login succesful
				App.API.Key = user.ApiKey;
				App.API.createQueues();
				// Starts from the default settings and overlays each cached key/value row stored
				// under this user's API key.
				Settings settings = Settings.Default();
				System.Data.DataTable settingsInDB = settings.LoadFromCache(App.Database, user.ApiKey);
				if (settingsInDB != null && settingsInDB.Rows != null && settingsInDB.Rows.Count > 0)
				{
					foreach (System.Data.DataRow item in settingsInDB.Rows)
						settings.Set(item["key"].ToString(), item["value"].ToString());
				}

				App.Settings = settings;

				// The language switch happens before any window of the logged-in session opens.
				App.DialogService.ChangeLanguage(settings["lang"]);
				// Users with a Domain must also obtain an access token before OnLogin runs.
				if(user.Domain != null) {
					HandleVektoriLogin(user, pwd, clientVersion);
				}
				else {
					OnLogin(true, user);
				}
			});
		}
		
		/// <summary>
		/// With a non-empty token the login completes at once. Otherwise the Vektori dialog opens
		/// on the UI thread, and only a true result completes the login. Any other result logs out
		/// and then shuts down.
		/// </summary>
		private void HandleVektoriLogin(User user, string password, string clientVersion) {
			App.API.GetToken(user.Domain, user.Email, password, clientVersion, (accessToken) => {
				user.AccessToken = accessToken;
				if(!String.IsNullOrEmpty(accessToken)) {
					OnLogin(true, user);
				}
				else {
					System.Windows.Application.Current.Dispatcher.Invoke(
					(Action)(() =>
							{
								object vektoriVen = _service.OpenAsDialog(ZENTATROWindow.Vektori);
								if(vektoriVen != null && (bool) vektoriVen) {
									OnLogin(true, user);
								}
								else {
									//User closed login window => login unsuccesful
									App.API.Logout(()=>{Shutdown();});
								}
							})
					);
				}
			});
		}
		
        /// <summary>
        /// Runs on a timer thread, and stops the timer first so that no further tick fires while a
        /// connection attempt is in progress.
        /// </summary>
        private void timerHandler(object sender, EventArgs e)
        {
            timer.Stop();

            if (!App.IsGSMPhone())
                return;

            bool startTimer = true;
            Telephony.GSMPhone phone = App.Phone as Telephony.GSMPhone;
			lock (_lockTimer)
			{
                //determines can we establish connection between the computer and mobile device
                bool connectionPossible = App.Phone.Status == Telephony.Phone.PhoneStatus.Unknown ? phone.IsConnectionPossible() : true;

			    if(Application.Current != null)
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,(Action)(() =>
					{
						if (connectionPossible)
						{
							// Once a connection is possible, the poller is disposed for good and
							// is not restarted.
							timer.Stop();
							timer.Dispose();
							startTimer = false;
							if (App.Phone.Status == Telephony.Phone.PhoneStatus.Unknown)
							{
								//determinates is there proper status of mobile device to establish connection
								if (!phone.Connect())
								{
									ShowStatusError();
								}
								//Send a AT command to check if the device is PIN code protected and get a response event
								else
								{
									phone.DataReceived += new Telephony.PhoneEventHandler(phone_DataReceived);
									// Subscribes before sending, then waits 2 s before AT^CPIN?,
									// whose reply reaches phone_DataReceived and starts the
									// READY/PIN handling.
									System.Threading.Thread.Sleep(2000);
									phone.Command("AT^CPIN?");
									Log.Instance.WriteLog("OS INFORMATION: " + System.Environment.OSVersion.VersionString);
									Log.Instance.WriteLog(".NET VERSION: " + System.Environment.Version.ToString());
									this.logAtResponse = true;
									phone.Command("ATI");
									Log.Instance.WriteLog("QUERY MODEM VERSION - ATI");
									phone.Command("AT^U2DIAG?");
									Log.Instance.WriteLog("QUERY MODEM SD STATUS - AT^U2DIAG?");
									
									//Keep AT response logging limited to login and start-up
									Timer t = new Timer(3000);
									t.Elapsed += (obj, args) =>
									{
										this.logAtResponse = false;
										Log.Instance.WriteLog("STOP AT RESPONSE LOGGING");
										t.Stop();
										t.Dispose();
									};
									t.Start();
								}
							}
						}
						else
						{
							// Shows the error and keeps polling: startTimer is still true, so the
							// timer restarts for another 1-second tick.
							ShowStatusError();
						}
					}));
				if (startTimer)
					timer.Start();
			}

            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                        (Action)(() =>
                        {
                            // The first search counts as finished after one tick whatever the
                            // outcome; InvalidateRequerySuggested makes WPF ask the Login
                            // command's CanExecute again.
                            FirstSearchInProgress = false;
                            CommandManager.InvalidateRequerySuggested();
                        }));
            }
            else
            {
                FirstSearchInProgress = false;
            }
        }

        private bool logAtResponse;

        /// <summary>
        /// Does nothing while LoginError is set; a non-empty ConnectionError is localized, and a
        /// null or empty one is shown as it is.
        /// </summary>
        private void ShowStatusError()
        {
            if (!LoginError)
            {
                StatusMessageIcon = "Error";
                StatusMessageText = !String.IsNullOrEmpty(App.Phone.ConnectionError) ? App.DialogService.Lang(App.Phone.ConnectionError) : App.Phone.ConnectionError;
            }
        }

		public void Shutdown()
		{
            // The poller is stopped synchronously, while the phone cleanup below is only queued on
            // the dispatcher and not awaited.
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }
			App.Log.WriteLog("CLOSING APPLICATION");
			System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,(Action)(()=>
			{
				if (App.Phone != null)
				{
					// Exceptions from unsubscribing or disconnecting are swallowed so that the
					// shutdown continues.
					try
					{
						if(App.IsGSMPhone())
						{
							(App.Phone as Telephony.GSMPhone).DataReceived -= new Telephony.PhoneEventHandler(phone_DataReceived);
						}
					    App.Phone.Disconnect();
					}
					catch { }
				}
			}));
			_service.Shutdown();
		}
	}
}
