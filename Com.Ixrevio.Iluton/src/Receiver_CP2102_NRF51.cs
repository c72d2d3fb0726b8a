/*
 * Specialises the serial-port receiver so that it only offers COM ports that belong to a CP2102
 * bridge with a specific hardware ID. WMI is queried twice: once to map each serial port's
 * PNPDeviceID to its DeviceID, and once to find the matching Silicon Labs entities. The results
 * are joined on PNPDeviceID. A WMI event watcher, started in the constructor, reports removed
 * serial ports to the base class through SerialPortDeleted until StopWatcherDeletion tears it
 * down.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Interop;

namespace Com.Ixrevio.Iluton {
    public class Receiver_CP2102_NRF51 : Receiver_SerialPort_NRF51 {
        private static IlutonLogger logger = IlutonLogger.GetLogger(nameof(Receiver_CP2102_NRF51));
        private const string PnPEntityCondition = "Manufacturer = 'Silicon Labs'";
        private ManagementEventWatcher watcherInstanceDeletion;

        public Receiver_CP2102_NRF51() : base(512, 512) {  // default length
          
            // The watcher starts as soon as the object is built, so removal notifications can
            // arrive before any port is opened.
            watcherInstanceDeletion = new ManagementEventWatcher();
            // WITHIN 2 makes WMI poll for deletions every 2 seconds, so a removed port may be
            // reported up to about that long after it disappears.
            watcherInstanceDeletion.Query = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_SerialPort'");
            watcherInstanceDeletion.EventArrived += new EventArrivedEventHandler(WatcherInstanceDelete_EventArrived);
            watcherInstanceDeletion.Start();

        }

        protected override string[] GetPortNames() {
            List<string> result = new List<string>();
            Dictionary<string, string> deviceIDPNPDeviceID = new Dictionary<string, string>();
            // The scope points at the local machine's CIMV2 namespace, which holds both
            // Win32_SerialPort and Win32_PnPEntity.
            ManagementScope scope = new ManagementScope("\\\\" + Environment.MachineName + "\\root\\CIMV2");
            SelectQuery query = new SelectQuery(
                "Win32_SerialPort", 
                "", 
                new string[] { "PNPDeviceID", "DeviceID" });
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            using ManagementObjectCollection devices = searcher.Get();

            // Builds a map from PNPDeviceID to DeviceID, the port name. If a PNPDeviceID appears
            // twice, Add throws, the exception is swallowed and the first entry is kept.
            foreach (ManagementObject device in devices) {
                try {
                    string deviceID = device["DeviceID"] as string;
                    string pnpDeviceID = device["PNPDeviceID"] as string;
                    if (!string.IsNullOrEmpty(deviceID) && !string.IsNullOrEmpty(pnpDeviceID))
                        deviceIDPNPDeviceID.Add(pnpDeviceID, deviceID);
                }
                catch (Exception) {
                }
            }

            // This CP2102 device has walk aroud
            // Win32_SerialPort and Win32_PnPEntity cannot get PNPDeviceID = DeviceId
            // To access Win32_PnPEntity we need to check Service = silabser
            // So we cannot map directly
            SelectQuery expectQuery = new SelectQuery(
                "Win32_PnPEntity",
                PnPEntityCondition + " AND Service = 'silabser'",
                new string[] { "HardwareID", "PNPDeviceID" });
            using ManagementObjectSearcher expectSearcher = new ManagementObjectSearcher(scope, expectQuery);
            using ManagementObjectCollection expectDevices = expectSearcher.Get();
            // Each Silicon Labs entity served by silabser is kept only if both listed hardware IDs
            // are present and its PNPDeviceID matches a serial port from the first query.
            foreach (ManagementObject device in expectDevices) {
                try {
                    string[] hardwareIDs = device["HardwareID"] as string[];
                    string pnpDeviceID = device["PNPDeviceID"] as string;
                    // VID_10C4 & PID_EA60 & REV_0100
                    if (hardwareIDs != null && hardwareIDs.Length >= 2
                        && hardwareIDs.Contains("USB\\VID_10C4&PID_EA60")
                        && hardwareIDs.Contains("USB\\VID_10C4&PID_EA60&REV_0100")) {
                        // Search Port with this PNPDeviceID
                        if (deviceIDPNPDeviceID.ContainsKey(pnpDeviceID)) {
                            // This adds the port's DeviceID, such as a COM name, not the PnP ID,
                            // because the base class opens ports by that name.
                            result.Add(deviceIDPNPDeviceID[pnpDeviceID]);
                        }
                    }
                }
                catch (Exception) {
                }
            }

            // If no device matches, the result is an empty array rather than null.
            return result.ToArray();
        }

        /// <summary>
        /// WMI raises this on its own thread, so SerialPortDeleted runs off the caller's thread.
        /// </summary>
        private void WatcherInstanceDelete_EventArrived(object sender, EventArrivedEventArgs e) {
            var targetInstance = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            string deviceID = targetInstance["DeviceID"] as string;
            if (!string.IsNullOrEmpty(deviceID))
                SerialPortDeleted(deviceID);
        }

        /// <summary>
        /// The null check makes repeated calls harmless, because the first call clears the field.
        /// </summary>
        protected override void StopWatcherDeletion() {
            if (watcherInstanceDeletion == null) return;
            // Unsubscribing with a new delegate still works, since delegates compare equal by
            // target and method.
            watcherInstanceDeletion.EventArrived -= new EventArrivedEventHandler(WatcherInstanceDelete_EventArrived);
            watcherInstanceDeletion.Stop();
            watcherInstanceDeletion.Dispose();
            watcherInstanceDeletion = null;
        }

    }
}
