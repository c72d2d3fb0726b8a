using System;

namespace Com.Ixrevio.Iluton.Helpers
{
    public static class ConfigurationHelper
    {
        /// <summary>
        /// The warning setting the monitor writes ("Disable" turns the configuration warning off).
        /// </summary>
        public static string FileConfigDiaglog
        {
            get => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ILUTon\\config_warning.config";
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
