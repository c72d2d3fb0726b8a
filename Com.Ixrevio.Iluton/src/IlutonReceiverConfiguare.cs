/*
 * Groups the enumerations that SetMode and SetTxPower accept; each member's UInt32 value is the
 * number carried for that setting.
 */
using System;

namespace Com.Ixrevio.Iluton {
    public class IlutonReceiverConfiguare {
        public enum DataRate : UInt32 {
            Nrf_1Mbit = 0,
            Nrf_2Mbit = 1,
            Nrf_250Kbit = 2,
            Ble_1Mbit = 3
        }

        public enum TxPower : UInt32 {
            Pos4dBm = 4,
            Pos0dBm = 0,
            Neg4dBm = 252,
            Neg8dBm = 248,
            Neg12dBm = 244,
            Neg16dBm = 240,
            Neg20dBm = 236,
            Neg30dBm = 216
        }
    }
}
