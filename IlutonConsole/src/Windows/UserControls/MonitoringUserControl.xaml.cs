/*
 * Hosts a monitoring view bound to its own MonitoringUserModel; GetParamValue passes only the
 * RSSI, voltage and workstation state from a Parameters object into that model.
 */
using System.Windows.Controls;

namespace Com.Ixrevio.Iluton.IlutonConsole.Windows.UserControls
{
    /// <summary>
    /// Interaction logic for MonitoringUserControl.xaml
    /// </summary>
    public partial class MonitoringUserControl : UserControl
    {
        MonitoringUserModel model;
        public MonitoringUserControl()
        {
            InitializeComponent();

            model = new MonitoringUserModel();
            this.DataContext = model;
        }

        public void GetParamValue(Utility.Parameters param)
        {
            model.HandleRSSIReceived(param.RSSI, param.Voltage, param.WorkStationState);
        }
    }
}
