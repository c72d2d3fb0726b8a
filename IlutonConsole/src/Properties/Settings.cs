using System.Configuration;

namespace Com.Ixrevio.Iluton.IlutonConsole.Properties
{
    /// <summary>
    /// The console's user settings, saved per Windows user.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// "en" or "jp".
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("en")]
        public string Language
        {
            get => (string)this[nameof(Language)];
            set => this[nameof(Language)] = value;
        }

        /// <summary>
        /// Folder of the last system log export.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string FolderSystemLog
        {
            get => (string)this[nameof(FolderSystemLog)];
            set => this[nameof(FolderSystemLog)] = value;
        }

        /// <summary>
        /// Folder of the last working time log export.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string FolderTimeLog
        {
            get => (string)this[nameof(FolderTimeLog)];
            set => this[nameof(FolderTimeLog)] = value;
        }
    }
}
