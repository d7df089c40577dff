namespace _BELDETEC.Properties
{
    /// <summary>
    /// The program's settings, application-scoped and read from the program's .config file.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// true writes the connection log from the start.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool debugOutput
        {
            get { return ((bool)(this["debugOutput"])); }
        }

        /// <summary>
        /// where Check for New Version reads the newest version.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:8080/version.xml")]
        public string versionUrl
        {
            get { return ((string)(this["versionUrl"])); }
        }
    }
}
