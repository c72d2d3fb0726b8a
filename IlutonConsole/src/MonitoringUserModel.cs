namespace Com.Ixrevio.Iluton.IlutonConsole
{
    /// <summary>
    /// Model of the monitor pane. The packets go to the monitor form, which keeps the RSSI and
    /// battery, judges the lock and shows the warning before it.
    /// </summary>
    public class MonitoringUserModel
    {
        /// <summary>
        /// Called on the UI thread, so the packet goes straight to Monitor.AddRSSI.
        /// </summary>
        public void HandleRSSIReceived(byte rssi, int voltage, byte workStationState)
        {
            Monitor.Instance.AddRSSI(rssi, voltage, workStationState);
        }
    }
}
