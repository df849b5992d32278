namespace MSeriesControllerGUI.Properties
{
    /// <summary>
    /// Art built into the assembly as embedded resources (see the build file).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The tray icon, a blank placeholder.
        /// </summary>
        internal static System.Drawing.Icon m_series_logo_icon
        {
            get { return new System.Drawing.Icon(typeof(Resources).Assembly.GetManifestResourceStream("m_series_logo_icon.ico")); }
        }
    }
}
