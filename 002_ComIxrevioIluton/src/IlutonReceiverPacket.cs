using System;

namespace Com.Ixrevio.Iluton
{
    public struct IlutonReceiverPacket
    {
        public const Int32 PACKET_LENGTH_MIN = 4;


        public IlutonReceiverCommand CommandType { get; }
        public UInt16 PID { get; }
        public byte[] Data { get; }


        /// <summary>
        /// Analize packet received
        /// </summary>
        /// <param name="packet">By defenition packet is: command + pid + data </param>
        public IlutonReceiverPacket(byte[] packet)
        {
            if (packet == null || packet.Length < PACKET_LENGTH_MIN)
                throw new ArgumentException("Packet decode null or not enough length");

            // Command is read big-endian from the first two bytes, so 0x01 0x02 gives 258.
            UInt16 byteValue = (UInt16)(packet[0] * 256 + packet[1]);
            if (Enum.IsDefined(typeof(IlutonReceiverCommand), byteValue) == false)
                throw new ArgumentException("Command not define");

            this.CommandType = (IlutonReceiverCommand)byteValue;
            // Unlike the command, PID uses the machine's byte order via BitConverter.
            this.PID = BitConverter.ToUInt16(packet, 2);

            // A packet of exactly four bytes yields an empty, non-null Data array.
            this.Data = new byte[packet.Length - PACKET_LENGTH_MIN];
            Array.Copy(packet, 4, this.Data, 0, this.Data.Length);
        }
        /// <summary>
        /// Creates packet for serialport, command must first bytes
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="data"></param>
        /// <param name="pid"></param>
        public IlutonReceiverPacket(IlutonReceiverCommand cmd, byte[] data = null, UInt16 pid = 0)
        {
            this.CommandType = cmd;
            this.PID = pid;
            if (data != null)
            {
                // Copied so later changes to the caller's array don't alter this packet.
                this.Data = (byte[])data.Clone();
            } 
            else
            {
                // Here, unlike a decoded packet, no payload leaves Data null.
                this.Data = null;
            }
        }

    }
}
