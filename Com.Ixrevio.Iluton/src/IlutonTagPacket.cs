/*
 * Decodes a tag report from raw bytes at fixed offsets, using the platform byte order. It pulls
 * out counters, a battery reading, the device ID and the address fields. PacketID combines the two
 * counters into a single 64-bit value.
 */
using System;

namespace Com.Ixrevio.Iluton {
    public struct IlutonTagPacket {
        public UInt32 SequencePacket { get; }
        public UInt32 ResetPacket { get; }
        public UInt16 BatteryConvert { get; }
        public Int64 DeviceID { get; }
        public UInt32 BaseAddress { get; }
        public byte PrefixAddress { get; }

        public Int64 PacketID {
            // The reset count fills the high 32 bits and the sequence fills the low 32:
            // ResetPacket 1 and SequencePacket 5 give 4294967301.
            get => ((Int64)this.ResetPacket << 32) + this.SequencePacket;
        }

        public IlutonTagPacket(byte[] data) {
            // Only null or zero-length input is rejected here; input shorter than 29 bytes fails
            // later in BitConverter or in the index of data[28].
            if ((data?.Length ?? 0) == 0) throw new ArgumentException("Data is empty or is not byte[32]");
            this.SequencePacket = BitConverter.ToUInt32(data, 0);
            this.ResetPacket = BitConverter.ToUInt32(data, 4);
            this.BatteryConvert = BitConverter.ToUInt16(data, 8);
            // Bytes 10 to 15 are skipped; the device ID starts at offset 16.
            this.DeviceID = BitConverter.ToInt64(data, 16);
            this.BaseAddress = BitConverter.ToUInt32(data, 24);
            this.PrefixAddress = data[28];
        }
    }
}
