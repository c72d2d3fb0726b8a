/*
 * Declares the abstract contract for a radio receiver device. Each configuration and control call
 * returns a Boolean outcome, and connection is handled through Connect, Disconnect and
 * IsConnectedDevice. Incoming data and connection changes reach callers through events rather than
 * return values, so subclasses decide how the device is reached and when those events fire.
 */
using System;

namespace Com.Ixrevio.Iluton
{
    public abstract class IlutonReceiver
    {
        public abstract Boolean SetBaseAddress0(UInt32 address);
        public abstract Boolean SetBaseAddress1(UInt32 adderss);
        public abstract Boolean SetPrefixAddress0(UInt32 address);
        public abstract Boolean SetPrefixAddress1(UInt32 address);
        public abstract Boolean SetRxAddress(UInt32 value);
        public abstract Boolean SetTxAddress(UInt32 value);
        public abstract Boolean SetFrequency(UInt32 value);
        public abstract Boolean SetTxPower(IlutonReceiverConfiguare.TxPower power);
        public abstract Boolean SetMode(IlutonReceiverConfiguare.DataRate mode);
        public abstract Boolean SetPacketLength(UInt32 value);
        public abstract Boolean StartRx();
        public abstract Boolean Reset();
        public abstract Boolean SendHeartBeat();
        public abstract void ReleaseDevice();
        public abstract void Release();
        public abstract Boolean IsConnectedDevice { get; }

        public abstract void Connect();
        public abstract void Disconnect();

        /// <summary>
        /// Raised with each decoded packet from the device; subscribers get an
        /// IlutonReceiverPacket, not raw bytes.
        /// </summary>
        public abstract event Action<IlutonReceiverPacket> ReceiverPacketReceived;
        /// <summary>
        /// Carries the new connection state, true when connected, so one handler covers both
        /// connect and loss.
        /// </summary>
        public abstract event Action<Boolean> DeviceConnectionChanged;
    }
}
