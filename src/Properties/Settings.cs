namespace MSeriesControllerGUI.Properties
{
    /// <summary>
    /// The user's saved settings: autoLaunch is read by MainWindow's constructor and written by
    /// AutoOpen_Checked.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool autoLaunch
        {
            get { return ((bool)(this["autoLaunch"])); }
            set { this["autoLaunch"] = value; }
        }
    }
}
