/*
 * Per-user settings in one synchronized shared instance: the chosen culture, empty by default, and
 * whether upgrades run automatically, true by default.
 */
using System.Configuration;

namespace Mirorel.KC501.Studio.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Culture
        {
            get { return (string)this["Culture"]; }
            set { this["Culture"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsUpgradeAutomatically
        {
            get { return (bool)this["IsUpgradeAutomatically"]; }
            set { this["IsUpgradeAutomatically"] = value; }
        }
    }
}
