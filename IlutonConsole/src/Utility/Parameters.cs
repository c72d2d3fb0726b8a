/*
 * A plain settable property bag that carries device status, message box text and button
 * visibility, and the main window and lock controller in one object; the user controls and
 * wdMessageBox each read the parts they need.
 */
using System;
using System.Windows;

namespace Com.Ixrevio.Iluton.IlutonConsole.Utility
{
    public class Parameters
    {
        public bool NamedPipeConnection { get; set; }
        public bool IsUnlockByIluton { get; set; }
        public bool DongleIsConnection { get; set; }
        public bool PasswordIsOk { get; set; }
        public bool AutoLoginIsOk { get; set; }
        public bool CardIsOnline { get; set; }
        /// <summary>
        /// Being a byte, this holds 0 to 255; both user controls pass it with Voltage and
        /// WorkStationState to HandleRSSIReceived.
        /// </summary>
        public Byte RSSI { get; set; }
        public int Voltage { get; set; }
        public byte WorkStationState { get; set; }
        public int Distance { get; set; }
        public int DelayIndex { get; set; }
        public string MessageCaption { get; set; }
        public string MessageText { get; set; }
        public Visibility ShowAgainVisible { get; set; }
        public string ActionConfirmText { get; set; }
        public Visibility ActionConfirmVisible { get; set; }
        public string ActionCancelText { get; set; }
        public Visibility ActionCancelVisible { get; set; }
        public string Loai { get; set; }
        public Window MainWindow { get; set; }
        public IlutonLockController LockController { get; set; }
        public string MessageType { get; set; }
        public string DonotShowAgainText { get; set; }
    }
}
