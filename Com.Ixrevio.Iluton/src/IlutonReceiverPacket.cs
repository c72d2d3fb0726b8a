/*
 * Builds receiver command packets either by decoding raw bytes or from a command, payload and PID.
 * The decoding path checks the length and command, then splits the header from the payload. The
 * other path copies the caller's payload without checking it.
 */
using System;

namespace Com.Ixrevio.Iluton {
    public struct IlutonReceiverPacket {
        public const int PACKET_LENGTH_MIN = 4; // 2 bytes command type + 2 bytes PID
        public IlutonReceiverCommand CommandType { get; }
        public UInt16 PID { get; }
        public Byte[] Data { get; }

        public IlutonReceiverPacket(Byte[] packet) {
            if (packet == null || packet.Length < PACKET_LENGTH_MIN)
                throw new ArgumentException("Packet decode null or not enough length");

            // The command is read big-endian, high byte first: bytes 0x01, 0x02 give 1 * 256 + 2 =
            // 258.
            UInt16 cmd = (UInt16)(packet[0] * 256 + packet[1]);
            // Unknown command codes are rejected here, so every decoded packet holds a defined
            // IlutonReceiverCommand.
            if (!Enum.IsDefined(typeof(IlutonReceiverCommand), cmd))
                throw new ArgumentException("Command not define");

            this.CommandType = (IlutonReceiverCommand)cmd;
            // Unlike the command, the PID uses BitConverter and so follows the platform's byte
            // order for bytes 2 and 3.
            this.PID = BitConverter.ToUInt16(packet, 2);
            // Everything after the 4-byte header becomes the payload, so a packet of exactly 4
            // bytes yields an empty, non-null Data.
            this.Data = new byte[packet.Length - PACKET_LENGTH_MIN];
            Array.Copy(packet, PACKET_LENGTH_MIN, this.Data, 0, this.Data.Length);
        }

        /// <summary>
        /// Nothing is validated here, and a null data leaves Data null rather than empty.
        /// </summary>
        public IlutonReceiverPacket(IlutonReceiverCommand cmd, Byte[] data = null, UInt16 pid = 0) {
            this.CommandType = cmd;
            this.PID = pid;
            if (data != null) {
                // The payload is cloned so that later writes to the caller's array do not change
                // this packet.
                this.Data = (Byte[])data.Clone();
            }
            else {
                this.Data = data;
            }
        }
    }
}
