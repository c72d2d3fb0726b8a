/*
 * Declares two enums: one for two kinds of monitor request (0 and 1), and one for scan states,
 * where check steps use 0x1 to 0x7 and values from 0x80 up mark completion, errors and overall
 * success.
 */
using Com.Ixrevio.Iluton.IlutonConsole.Utility;
using MaterialDesignThemes.Wpf;
using System.Management;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Com.Ixrevio.Iluton.IlutonConsole.Utility
{
    public enum MonitorRequestType
    {
        MONITOR_REQUEST_GET_PASSWORD = 0,
        MONITOR_REQUEST_SHOW_MAIN    = 1,
    }

    public enum ScanAllElementsState
    {
        IDLE_SCAN_SATE        = 0x0,
        
        CHECK_SERVICE_RUNNING = 0x1,
        CHECK_SERIAL_DRIVER   = 0x2,
        CHECK_USB_DONGLE      = 0x3,
        CHECK_ILUTON_CARD     = 0x4,
        /// <summary>
        /// This entry is declared ahead of 0x5 and 0x6, so the order in the source is not the
        /// numeric order.
        /// </summary>
        CHECK_AUTO_LOGIN      = 0x7,
        CHECK_PASSWORD_CHANGED     = 0x5,
        CHECK_UNLOCK_BY_ILUTON       = 0x6,

        CHECK_ALL_DONE          = 0x80,

        /// <summary>
        /// Each error value is its check value with bit 0x80 set. For example, CHECK_USB_DONGLE 0x3
        /// gives ERROR_USB_DONGLE 0x83.
        /// </summary>
        ERROR_START_SERVICE     = 0x81,
        ERROR_SERIAL_DRIVER     = 0x82,
        ERROR_USB_DONGLE        = 0x83,
        ERROR_ILUTON_CARD       = 0x84,
        ERROR_AUTO_LOGIN        = 0x87,
        ERROR_PASSWORD_CHANGED     = 0x85,
        ERROR_UNLOCK_BY_ILUTON     = 0x86,
        
        
        ALL_ELEMENTS_OK         = 0xff
    }
}
