/*
 * User-scoped settings reached through one synchronised shared instance. They hold the local
 * server's port, which defaults to 8765, and the data folder, which falls back to a per-user
 * folder when blank.
 */
using System;
using System.Configuration;
using System.IO;

namespace OfflineTallyConnector.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default { get { return defaultInstance; } }

        [UserScopedSetting, DefaultSettingValue("8765")]
        public int ServerPort
        {
            get { return (int)this["ServerPort"]; }
            set { this["ServerPort"] = value; }
        }

        // Empty means %LOCALAPPDATA%\OfflineTallyConnector.
        [UserScopedSetting, DefaultSettingValue("")]
        public string DataFolder
        {
            get
            {
                string folder = (string)this["DataFolder"];
                // Whitespace counts as blank too. The setter stores the raw value, so this getter
                // never returns an empty path.
                return string.IsNullOrWhiteSpace(folder) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OfflineTallyConnector") : folder;
            }
            set { this["DataFolder"] = value; }
        }
    }
}
