/*
 * Shared byte codes for workstation lock states plus a scan timeout; the fields are static and
 * writable rather than const.
 */
namespace Com.Ixrevio.Iluton.IlutonConsole.Utility
{
    public class CONSTANTS
    {

        public CONSTANTS()
        {

        }

        public static byte ENUM_WORKSTATION_LOCKED = 0x00;
        public static byte ENUM_WORKSTATION_UNLOCKED = 0x01;
        public static byte ENUM_WORDSTATION_NOT_UNLOCK_BY_ILUTON = 0x02;
        public static int TIMEOUT_SCAN_ELEMENTS_S = 30;
    }
}
