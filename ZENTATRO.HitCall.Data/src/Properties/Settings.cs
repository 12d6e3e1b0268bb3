namespace ZENTATRO.HitCall.Data.Properties
{
    /// <summary>
    /// The user's own settings for this program, kept by the .NET settings system in the user's
    /// user.config; Utils.GetSetting and SetSetting read and write them by name.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The language as "/xx_YY/"; empty until the user chooses one.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Language
        {
            get { return ((string)(this["Language"])); }
            set { this["Language"] = value; }
        }
    }
}
