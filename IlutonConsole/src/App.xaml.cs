using System.Windows;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// The console's start: it opens SettingForm, which puts the console in the tray.
    /// </summary>
    public partial class App : Application
    {
    }
}
