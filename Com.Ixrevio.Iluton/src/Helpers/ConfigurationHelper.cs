using System;

namespace Com.Ixrevio.Iluton.Helpers
{
    public static class ConfigurationHelper
    {
        /// <summary>
        /// The console message box's "do not show again" answer ("yes" stops the automatic
        /// configuration warning); the installer deletes it.
        /// </summary>
        public static string FileConfigDiaglog
        {
            get => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ILUTon\\config_dialog.config";
        }

        /// <summary>
        /// Connection string of the library's database, the file SQLiteController uses by default.
        /// </summary>
        public static string DbPath()
        {
            return "Data Source=" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Iluton\data.db;Version=3;";
        }
    }
}
