using System.Windows;
using Com.Ixrevio.Iluton.IlutonConsole.Utility;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// View model of MonitorWindow: the row heights that show either the monitor or the scan pane.
    /// </summary>
    public class MonitorModel : NotifyPropertyChanged
    {
        private string monitorHeight = "*";
        private string scanHeight = "0";

        public MonitorModel() : base(Application.Current)
        {
        }

        public string MonitorHeight
        {
            get => monitorHeight;
            set { monitorHeight = value; OnPropertyChanged(nameof(MonitorHeight)); }
        }

        public string ScanHeight
        {
            get => scanHeight;
            set { scanHeight = value; OnPropertyChanged(nameof(ScanHeight)); }
        }

        public void ChangeLanguage()
        {
            UpdateLanguage(this);
        }
    }
}
