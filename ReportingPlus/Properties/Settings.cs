using System.Configuration;

namespace ReportingPlus.Properties
{
    /// <summary>
    /// Application settings read from ReportingPlus.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        internal static Settings Default { get { return defaultInstance; } }

        /// <summary>
        /// The folder of RDL templates added to every opened document.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue(@".\RDLTemplates")]
        public string RDLTemplate { get { return (string)this["RDLTemplate"]; } }
    }
}
