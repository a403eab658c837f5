using System.Configuration;

namespace GBS_SSI_BT_Configurator.Properties
{
    /// <summary>
    /// The user's settings. Port is the COM port that the program opens at its start; it is
    /// saved on close and before a restart, so the chosen port outlives the program.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("COM1")]
        public string Port
        {
            get { return (string)this["Port"]; }
            set { this["Port"] = value; }
        }
    }
}
