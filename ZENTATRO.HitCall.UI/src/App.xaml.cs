using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.Database;
using ZENTATRO.HitCall.Mvvm;
using ZENTATRO.HitCall.Net;
using ZENTATRO.HitCall.Telephony;
using ZENTATRO.HitCall.UI.Interfaces;
using ZENTATRO.HitCall.UI.Services;

namespace ZENTATRO.HitCall.UI
{
    /// <summary>
    /// The program's start and what all windows share: the log, the local database, the
    /// settings, the server's client, the phone and the dialog service. The first window is the
    /// login window, opened through the dialog service.
    /// </summary>
    public partial class App : Application
    {
        public enum PhoneType { None, GSM, VoIP }

        // Held for the program's lifetime: a second start finds it taken and ends.
        private static Mutex _singleInstance;

        public static Log Log { get; set; }
        public static SQLiteDatabase Database { get; set; }
        public static Settings Settings { get; set; }
        public static API API { get; set; }
        public static CacheControl Cache { get; set; }
        public static Phone Phone { get; set; }
        public static PhoneType CurrentPhoneType { get; set; }
        public static IGuidesService GuidesService { get; set; }
        public static IDialogService DialogService { get; set; }

        /// <summary>
        /// -debug: the login window lets the agent choose the server, and no update check runs.
        /// </summary>
        public static bool IsDebugFlagSet { get; set; }

        /// <summary>
        /// -offline: the modem is not connected.
        /// </summary>
        public static bool IsOfflineFlagSet { get; set; }

        public static bool IsGSMPhone()
        {
            return CurrentPhoneType == PhoneType.GSM && Phone is GSMPhone;
        }

        /// <summary>
        /// The assembly version: major.minor.build, or all four parts when full.
        /// </summary>
        public static string GetVersion(bool full)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return full ? version.ToString() : version.ToString(3);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool firstInstance;
            _singleInstance = new Mutex(true, "ZENTATRO.HitCall.UI", out firstInstance);
            if (!firstInstance)
            {
                Shutdown();
                return;
            }

            IsDebugFlagSet = e.Args.Contains("-debug", StringComparer.OrdinalIgnoreCase);
            IsOfflineFlagSet = e.Args.Contains("-offline", StringComparer.OrdinalIgnoreCase);

            Log = Log.Instance;
            Database = new SQLiteDatabase();
            // Defaults until the signed-in user's own settings are read from the cache.
            Settings = Settings.Default();
            API = new API(Database);
            GuidesService = new GuidesService(API);
            // Loads the language dictionary, so it needs the running Application.
            DialogService = new DialogService();
            DialogService.OpenAsWindow(ZENTATROWindow.MainWindow);
        }
    }
}
