using System;

namespace Com.Ixrevio.Iluton
{
    [Serializable]
    public class IlutonTagLicense
    {
        public long TagID { get; set; }

        public byte[] Address { get; set; }

        public byte[] Key { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Note { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public UInt16 BatteryConvert { get; set; }

        public uint SequencePacket { get; set; }

        public uint ResetPacket { get; set; }

        internal long PacketID { get { return ((long)ResetPacket << 32) + (long)SequencePacket; } set { SequencePacket = (uint)(value & 0x00000000ffffffff); ResetPacket = (uint)((ulong)value >> 32); } }
    }
}
