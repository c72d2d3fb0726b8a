using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace Com.Ixrevio.Iluton {
    /// <summary>
    /// An nRF51 dongle behind a serial port. The dongle's own framing is not in the source, so a
    /// plain one is used here: every packet (2-byte big-endian command, 2-byte PID, data) travels
    /// as one length byte followed by the packet. A setting's value goes out as its 4 bytes in the
    /// machine's byte order, as the replies are read back. Subclasses find the ports and watch for
    /// their removal.
    /// </summary>
    public abstract class Receiver_SerialPort_NRF51 : IlutonReceiver {
        private static IlutonLogger logger = IlutonLogger.GetLogger(nameof(Receiver_SerialPort_NRF51));
        public const int BAUD_RATE = 115200;

        private readonly int readBufferSize;
        private readonly int writeBufferSize;
        private readonly List<byte> received = new List<byte>();
        private SerialPort serialPort;
        /// <summary>
        /// The packet ID goes up by one per sent packet across all commands. In the default
        /// unchecked context it wraps from 65535 to 0.
        /// </summary>
        private UInt16 pid = 0;

        public override event Action<IlutonReceiverPacket> ReceiverPacketReceived;
        public override event Action<bool> DeviceConnectionChanged;

        protected Receiver_SerialPort_NRF51(int readBufferSize, int writeBufferSize) {
            this.readBufferSize = readBufferSize;
            this.writeBufferSize = writeBufferSize;
        }

        /// <summary>
        /// The receiver the controller uses.
        /// </summary>
        public static IlutonReceiver GetReceiver() {
            return new Receiver_CP2102_NRF51();
        }

        protected virtual string[] GetPortNames() {
            return SerialPort.GetPortNames();
        }

        protected virtual void StopWatcherDeletion() {
        }

        /// <summary>
        /// A null port counts as not connected.
        /// </summary>
        public override bool IsConnectedDevice => serialPort?.IsOpen == true;

        public override void Connect() {
            if (IsConnectedDevice) return;
            // The first port that opens is kept, and the remaining names are not tried.
            foreach (string name in GetPortNames()) {
                var port = new SerialPort(name, BAUD_RATE, Parity.None, 8, StopBits.One) {
                    ReadBufferSize = readBufferSize,
                    WriteBufferSize = writeBufferSize
                };
                try {
                    // Open fails when, for example, another process holds the port; the loop then
                    // moves on to the next name.
                    port.Open();
                }
                catch (Exception ex) {
                    logger.Warn(name + ": " + ex.Message);
                    port.Dispose();
                    continue;
                }
                // Any partial frame left from an earlier port is dropped before the handler is
                // attached, so it cannot prefix the first new frame.
                lock (received) received.Clear();
                port.DataReceived += SerialPort_DataReceived;
                serialPort = port;
                logger.Info("Connected " + name);
                // This is raised only when a port opened. If none did, no event fires and
                // IsConnectedDevice stays false.
                DeviceConnectionChanged?.Invoke(true);
                return;
            }
        }

        public override void Disconnect() {
            // This is read before ReleaseDevice, because that clears the port.
            bool wasConnected = IsConnectedDevice;
            ReleaseDevice();
            if (wasConnected) DeviceConnectionChanged?.Invoke(false);
        }

        public override void ReleaseDevice() {
            var port = serialPort;
            // The field is cleared first so Send and IsConnectedDevice see no port while it is
            // closing.
            serialPort = null;
            if (port == null) return;
            port.DataReceived -= SerialPort_DataReceived;
            try {
                port.Close();
            }
            catch (Exception ex) {
                logger.Error(ex.ToString());
            }
            // The port is disposed even when Close throws.
            port.Dispose();
        }

        public override void Release() {
            ReleaseDevice();
            StopWatcherDeletion();
        }

        /// <summary>
        /// Called by a subclass when a serial port is removed from the machine.
        /// </summary>
        protected void SerialPortDeleted(string portName) {
            // Names are compared ignoring case, so "com3" matches "COM3".
            if (serialPort != null && string.Equals(serialPort.PortName, portName, StringComparison.OrdinalIgnoreCase)) {
                logger.Info("Removed " + portName);
                // This runs on the WMI thread, so DeviceConnectionChanged(false) is raised there.
                Disconnect();
            }
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            var port = sender as SerialPort;
            try {
                byte[] buffer = new byte[port.BytesToRead];
                // Only the bytes actually read are passed on, and a read of zero bytes passes
                // nothing.
                int count = port.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < count; i++) Received(buffer[i]);
            }
            catch (Exception ex) {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Collects the bytes of one frame and raises the packet when it is complete.
        /// </summary>
        protected void Received(byte value) {
            byte[] frame = null;
            lock (received) {
                received.Add(value);
                // received[0] is the length byte, so a frame is complete at length plus one bytes.
                // For example, a length of 5 completes on the 6th byte, and a length of 0
                // completes at once with an empty payload.
                if (received.Count > received[0]) {
                    frame = received.GetRange(1, received[0]).ToArray();
                    received.Clear();
                }
            }
            // The event is raised outside the lock, so handlers run without holding it.
            if (frame == null) return;
            try {
                // Other exceptions from handlers reach SerialPort_DataReceived, which logs them
                // and leaves the rest of that read unprocessed.
                ReceiverPacketReceived?.Invoke(new IlutonReceiverPacket(frame));
            }
            catch (ArgumentException ex) {
                logger.Warn(ex.Message + ": " + BitConverter.ToString(frame));
            }
        }

        private bool Send(IlutonReceiverCommand command, byte[] data = null) {
            var port = serialPort;
            // This returns false without throwing when no port is open.
            if (port == null || !port.IsOpen) return false;
            data = data ?? new byte[0];
            byte[] frame = new byte[1 + IlutonReceiverPacket.PACKET_LENGTH_MIN + data.Length];
            // The length counts the header and data but not the length byte itself. It is cast to
            // byte, so totals over 255 wrap.
            frame[0] = (byte)(IlutonReceiverPacket.PACKET_LENGTH_MIN + data.Length);
            frame[1] = (byte)((UInt16)command >> 8);
            frame[2] = (byte)((UInt16)command & 0xFF);
            // The PID is sent before it is incremented, so the first packet carries 0. It uses the
            // machine's byte order, unlike the big-endian command.
            Array.Copy(BitConverter.GetBytes(pid++), 0, frame, 3, 2);
            // Data starts after the length byte and the four header bytes.
            Array.Copy(data, 0, frame, 5, data.Length);
            try {
                port.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception ex) {
                logger.Error(ex.ToString());
                return false;
            }
        }

        private bool Send(IlutonReceiverCommand command, UInt32 value) {
            // The value goes out in the machine's byte order; on a little-endian machine
            // 0x12345678 is sent as 78 56 34 12.
            return Send(command, BitConverter.GetBytes(value));
        }

        public override bool SetBaseAddress0(UInt32 address) => Send(IlutonReceiverCommand.SetBaseAddress0, address);
        public override bool SetBaseAddress1(UInt32 address) => Send(IlutonReceiverCommand.SetBaseAddress1, address);
        public override bool SetPrefixAddress0(UInt32 address) => Send(IlutonReceiverCommand.SetPrefixAddress0, address);
        public override bool SetPrefixAddress1(UInt32 address) => Send(IlutonReceiverCommand.SetPrefixAddress1, address);
        public override bool SetRxAddress(UInt32 value) => Send(IlutonReceiverCommand.SetRxAddress, value);
        public override bool SetTxAddress(UInt32 value) => Send(IlutonReceiverCommand.SetTxAddress, value);
        public override bool SetFrequency(UInt32 value) => Send(IlutonReceiverCommand.SetFrequency, value);
        public override bool SetTxPower(IlutonReceiverConfiguare.TxPower power) => Send(IlutonReceiverCommand.SetTxPower, (UInt32)power);
        public override bool SetMode(IlutonReceiverConfiguare.DataRate mode) => Send(IlutonReceiverCommand.SetDataRate, (UInt32)mode);
        public override bool SetPacketLength(UInt32 value) => Send(IlutonReceiverCommand.SetPacketLength, value);
        /// <summary>
        /// Commands without data send only the length byte and the header.
        /// </summary>
        public override bool StartRx() => Send(IlutonReceiverCommand.StartRx);
        public override bool Reset() => Send(IlutonReceiverCommand.Reset);
        public override bool SendHeartBeat() => Send(IlutonReceiverCommand.HeartBeat);
    }
}
