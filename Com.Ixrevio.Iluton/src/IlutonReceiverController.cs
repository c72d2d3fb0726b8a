/*
 * Drives a serial-attached radio receiver in three ways: it configures the device with a fixed
 * command sequence, watches it with a heartbeat timer, and turns incoming tag packets into
 * decrypted IlutonTagPacket objects raised through TagPacketReceived. Packets from the receiver
 * arrive in IlutonReceiver_ReceiverPacketReceived, which validates each configuration echo and
 * then signals the matching AutoResetEvent in WaitingEvent. AcceptConnection sends one command at
 * a time and blocks on that event, so configuration only advances when the device confirms the
 * previous step within packetTimeOut milliseconds. TagAddress and EncryptKey are read by
 * configuration and decryption, so they need to be set before StartListen. IsWorking gates tag
 * delivery and the heartbeat, and the disconnect, failed-heartbeat and stop paths all clear it.
 */
using Com.Ixrevio.Iluton;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using static Com.Ixrevio.Iluton.IlutonReceiverConfiguare;

namespace Com.Ixrevio.Iluton
{
    public class IlutonReceiverController
    {
        private IlutonReceiver ilutonReceiver = null;
        /// <summary>
        /// Raised from the receive path with the decrypted packet and byte 32 of the raw packet. It
        /// fires only while IsWorking is true and EncryptKey is a 16-byte key.
        /// </summary>
        public event Action<IlutonTagPacket, int> TagPacketReceived;
        public event Action<bool> DeviceWorkingChanged;
        public bool IsWorking
        {
            get
            {
                return isWorking;
            }
            private set
            {
                // DeviceWorkingChanged is raised only on an actual transition, so repeated false
                // assignments from the many failure paths produce a single notification.
                if (isWorking != value)
                {
                    isWorking = value;
                    DeviceWorkingChanged?.Invoke(isWorking);
                }
            }
        }

        static IlutonLogger logger = IlutonLogger.GetLogger("IlutonReceiverController");
        private bool isWorking = false;

        /// <summary>
        /// Both addresses are filled by the TagAddress setter and sent to the device in
        /// AcceptConnection. Zero means no address has been set, and DeviceReady_Handler then
        /// rejects the reset echo.
        /// </summary>
        private uint baseAddress = 0;
        private uint prefixAddress = 0;
        /// <summary>
        /// Expected payload of the DeviceReady packet, compared byte for byte in
        /// DeviceReady_Handler.
        /// </summary>
        static byte[] RESPONSE_KEY = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public byte[] TagAddress
        {
            get
            {
                // Rebuilds the 5-byte form from the stored fields: the four bytes of baseAddress
                // in machine byte order, followed by the low byte of prefixAddress.
                byte[] output = new byte[5];
                Array.Copy(BitConverter.GetBytes(baseAddress), 0, output, 0, 4);
                output[4] = (byte)(prefixAddress & 0x000000ff);
                return output;
            }
            set
            {
                // A non-null value must be exactly 5 bytes; null clears both addresses back to
                // zero.
                if (value != null && value.Length != 5) throw new FormatException("Tag address must be byte[5]");
                if(value != null)
                {
                    // Example on a little-endian machine: {0x01,0x02,0x03,0x04,0xAB} gives
                    // baseAddress 0x04030201 and prefixAddress 0xFFFFFFAB, with the upper three
                    // prefix bytes forced to 0xFF.
                    baseAddress = BitConverter.ToUInt32(value, 0);
                    prefixAddress = 0xffffff00 | value[4];
                } else
                {
                    baseAddress = 0;
                    prefixAddress = 0;
                }
            }
        }
        /// <summary>
        /// Must be 16 bytes; otherwise TagPacketReceived_Handler logs and drops every tag packet.
        /// </summary>
        public byte[] EncryptKey { get; set; }

        /// <summary>
        /// One AutoResetEvent per command, so the receive callback can wake whichever step
        /// AcceptConnection or the heartbeat is blocked on.
        /// </summary>
        Dictionary<IlutonReceiverCommand, AutoResetEvent> WaitingEvent = new Dictionary<IlutonReceiverCommand, AutoResetEvent>();

        /// <summary>
        /// Set by StartListen and cleared by StopListen. While it is false, connection changes are
        /// ignored and the heartbeat is not restarted.
        /// </summary>
        private bool isListening = false;

        public int power = 0;
        /// <summary>
        /// Milliseconds that each configuration or heartbeat step waits for the device's reply.
        /// </summary>
        private int packetTimeOut = 50;

        public IlutonReceiverController()
        {
            ilutonReceiver = Receiver_SerialPort_NRF51.GetReceiver();

            // khởi tạo các AutoResetEvent đồng bộ hóa các gói lệnh audo reset để đặt giá trị

            foreach (IlutonReceiverCommand id in Enum.GetValues(typeof(IlutonReceiverCommand)))
            {
                // Every enum value gets an event here, so the indexer lookups in the packet
                // handler and AcceptConnection always find their key.
                WaitingEvent.Add(id, new AutoResetEvent(false));
            }

            // đăng ký sựu kiện kết nối / mất kết nối thiết bị
            ilutonReceiver.DeviceConnectionChanged += IlutonReceiver_DeviceConnectionChanged;
            // đăng ký sự kiện nhận gói lệnh
            ilutonReceiver.ReceiverPacketReceived += IlutonReceiver_ReceiverPacketReceived;

            timerHeartBeat = new System.Timers.Timer();
            timerHeartBeat.Interval = 700;
            // With AutoReset off, each tick runs to completion, including its blocking heartbeat
            // wait. The handler then decides whether to restart the timer and with which interval.
            timerHeartBeat.AutoReset = false;
            timerHeartBeat.Elapsed += TimerHeartBeat_Elapsed;
        }

        private void IlutonReceiver_ReceiverPacketReceived(IlutonReceiverPacket packet)
        {
            // Configuration echoes are validated before their event is set. A failed check clears
            // IsWorking and leaves the waiter to time out, which makes AcceptConnection return
            // false.
            switch (packet.CommandType)
            {
                // Yêu cầu gửi lên TagPacket
                case IlutonReceiverCommand.TagPacket:
                    // Tag packets are dropped until configuration has fully succeeded.
                    if (IsWorking) TagPacketReceived_Handler(packet.Data);
                    break;

                // Device mất kết nối
                case IlutonReceiverCommand.DeviceDisconnected:
                    IsWorking = false;
                    break;

                // get DeviceReady
                case IlutonReceiverCommand.DeviceReady:
                    if (!DeviceReady_Handler(packet.Data)) IsWorking = false;
                    else WaitingEvent[IlutonReceiverCommand.DeviceReady].Set();
                    break;

                // get DeviceBaseAddress0Ready
                case IlutonReceiverCommand.DeviceBaseAddress0Ready:
                    if (!DeviceBaseAddress0Ready_Handler(packet.Data)) IsWorking = false;
                    else WaitingEvent[IlutonReceiverCommand.DeviceBaseAddress0Ready].Set();
                    break;

                // get DevicePrefixAddress0Ready
                case IlutonReceiverCommand.DevicePrefixAddress0Ready:
                    if (!DevicePrefixAddress0Ready_Handler(packet.Data)) IsWorking = false;
                    else WaitingEvent[IlutonReceiverCommand.DevicePrefixAddress0Ready].Set();
                    break;

                case IlutonReceiverCommand.DeviceRxAddressReady:
                    if (!DeviceRxAddressReady_Handler(packet.Data)) IsWorking = false;
                    else WaitingEvent[IlutonReceiverCommand.DeviceRxAddressReady].Set();
                    break;

                case IlutonReceiverCommand.DeviceFrequencyReady:
                    if (!DeviceFrequencyReady_Handler(packet.Data)) IsWorking = false; 
                    else WaitingEvent[IlutonReceiverCommand.DeviceFrequencyReady].Set();
                    break;

                case IlutonReceiverCommand.DeviceDataRateReady:
                    if (!DeviceDataRateReady_Handler(packet.Data)) IsWorking = false;
                    else WaitingEvent[IlutonReceiverCommand.DeviceDataRateReady].Set();
                    break;

                case IlutonReceiverCommand.DeviceRxReady:
                    // RxReady and heartbeat replies are accepted without any payload check.
                    WaitingEvent[IlutonReceiverCommand.DeviceRxReady].Set();
                    break;

                case IlutonReceiverCommand.HeartBeatResponse:
                    WaitingEvent[IlutonReceiverCommand.HeartBeatResponse].Set();
                    break;

                default:
                    logger.Warn(packet.CommandType.ToString());
                    break;
            }
        }

        private void IlutonReceiver_DeviceConnectionChanged(bool state)
        {
            // Once Release has run, the receiver is null; before StartListen or after StopListen,
            // isListening is false. In both cases connection events are ignored.
            if (ilutonReceiver == null || !isListening) return;

            // A new connection that configures successfully is kept. A failed configuration falls
            // through to release the device and connect again, just like a lost connection.
            if (state && AcceptConnection()) return;

            timerHeartBeat.Stop();
            ilutonReceiver.ReleaseDevice();
            ilutonReceiver.Connect();
            if (!state) IsWorking = false;
        }

        public void StartListen()
        {
            if (ilutonReceiver == null) return;
            isListening = true;
            // An already-open device is configured directly. If that fails, it is released before
            // Connect is called.
            if (ilutonReceiver.IsConnectedDevice)
            {
                if (AcceptConnection()) return;
                ilutonReceiver.ReleaseDevice();
            }
            ilutonReceiver.Connect();
        }

        public void StopListen()
        {
            // isListening is cleared first, so connection events raised while the receiver
            // disconnects hit the early return in IlutonReceiver_DeviceConnectionChanged.
            isListening = false;
            IsWorking = false;

            timerHeartBeat.Stop();

            ilutonReceiver.Disconnect();
            ilutonReceiver.Release();
        }

        public void Release()
        {
            StopListen();
            // Unsubscribing stops callbacks into this controller, and nulling the receiver makes
            // StartListen return immediately afterwards.
            if (ilutonReceiver != null)
            {
                ilutonReceiver.DeviceConnectionChanged -= IlutonReceiver_DeviceConnectionChanged;
                ilutonReceiver.ReceiverPacketReceived -= IlutonReceiver_ReceiverPacketReceived;
                ilutonReceiver.Release();
                ilutonReceiver = null;
            }
        }

        private bool AcceptConnection()
        {
            // Tag delivery and the heartbeat stay off for the whole sequence. IsWorking becomes
            // true only after every step has been confirmed.
            IsWorking = false;

            // chạy lệnh config
            if (!ilutonReceiver.Reset())
            {
                logger.Error("Failed to reset device");
                return false;
            }
            // Each step sends a command and then waits up to packetTimeOut ms for its echo. The
            // packet handler sets the event only when the echo validates, so a wrong echo and a
            // missing one both end in a false return here.
            if (!WaitingEvent[IlutonReceiverCommand.DeviceReady].WaitOne(packetTimeOut))
            {
                logger.Error("Failed to wait DeviceReady");
                return false;
            }
            if (!ilutonReceiver.SetBaseAddress0(baseAddress))
            {
                logger.Error("Failed to set BaseAddress0");
                return false;
            }
            if (!WaitingEvent[IlutonReceiverCommand.DeviceBaseAddress0Ready].WaitOne(packetTimeOut))
            {
                logger.Error("Failed to wait DeviceBaseAddress0Ready");
                return false;
            }
            if (!ilutonReceiver.SetPrefixAddress0(prefixAddress))
            {
                logger.Error("Failed to set PrefixAddress0");
                return false;
            }
            if (!WaitingEvent[IlutonReceiverCommand.DevicePrefixAddress0Ready].WaitOne(packetTimeOut))
            {
                logger.Error("Failed to wait DevicePrefixAddress0Ready");
                return false;
            }
            // The RxAddress, Frequency and DataRate handlers compare their echoes against fixed
            // constants tied to the values sent in these steps. Changing one side requires
            // changing the other.
            if (!ilutonReceiver.SetRxAddress(1))
            {
                logger.Error("Failed to set RxAddress");
                return false;
            }
            if (!WaitingEvent[IlutonReceiverCommand.DeviceRxAddressReady].WaitOne(packetTimeOut))
            {
                logger.Error("Failed to wait DeviceRxAddressReady");
                return false;
            }
            if (!ilutonReceiver.SetFrequency(2400))
            {
                logger.Error("Failed to set Frequency");
                return false;
            }
            if (!WaitingEvent[IlutonReceiverCommand.DeviceFrequencyReady].WaitOne(packetTimeOut))
            {
                logger.Error("Failed to wait DeviceFrequencyReady");
                return false;
            }
            if (!ilutonReceiver.SetMode(DataRate.Nrf_2Mbit))
            {
                logger.Error("Failed to set Data rate");
                return false;
            }
            if (!WaitingEvent[IlutonReceiverCommand.DeviceDataRateReady].WaitOne(packetTimeOut))
            {
                logger.Error("Failed to wait DeviceDataRateReady");
                return false;
            }
            if (!ilutonReceiver.StartRx())
            {
                logger.Error("Failed to start Rx");
                return false;
            }
            if (!WaitingEvent[IlutonReceiverCommand.DeviceRxReady].WaitOne(packetTimeOut))
            {
                logger.Error("Failed to wait DeviceRxReady");
                return false;
            }

            IsWorking = true;
            // Restores the full interval in case failed heartbeats had halved it.
            timerHeartBeat.Interval = 700;
            timerHeartBeat?.Start();

            return true;
        }

        private System.Timers.Timer timerHeartBeat;
        /// <summary>
        /// Each tick sends a heartbeat and blocks for the reply. A reply restores 700 ms, and a
        /// failure halves the interval: after ticks at 700, 350 and 175 ms, a third consecutive
        /// failure reaches 87.5 ms, below 100, which triggers a full reconnect.
        /// </summary>
        private void TimerHeartBeat_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks are ignored once the device has stopped working; the pattern match obtains the
            // timer whose interval is adjusted.
            if (!IsWorking || !(sender is System.Timers.Timer t)) return;

            if (ilutonReceiver.SendHeartBeat() && WaitingEvent[IlutonReceiverCommand.HeartBeatResponse].WaitOne(packetTimeOut))
            {
                t.Interval = 700;
            }
            else
            {
                t.Interval /= 2;
                if (t.Interval < 100)
                {
                    IsWorking = false;
                    t.Stop();
                    // Tears down and rebuilds the whole connection. StartListen either
                    // reconfigures through AcceptConnection, which restarts this timer itself, or
                    // calls Connect, so this tick returns without restarting it.
                    ilutonReceiver.ReleaseDevice();
                    StopListen();
                    StartListen();
                    return;
                }
            }
            // With AutoReset off, the timer only runs again if it is restarted here, and only
            // while listening.
            if (isListening) t.Start();
        }

        private void TagPacketReceived_Handler(byte[] data)
        {
            try
            {
                // The expected packet is 34 bytes long: two encrypted 16-byte blocks, then the
                // byte passed on as the second event argument.
                if (EncryptKey == null || EncryptKey.Length != 16)
                {
                    logger.Error("Encrypt key has not been set or wong format byte[16]");
                    return;
                }
                if (data == null)
                {
                    logger.Error("TagPacket is empty");
                    return;
                }
                if (data.Length != 34)
                {
                    logger.Error(string.Format("TagPacket's length = {0}", data.Length));
                    return;
                }
                byte[] dataDecrypt = new byte[32];
                // Bóc tách data
                // Decrypt TagPacket
                using (RijndaelManaged rijndaelCipher = new RijndaelManaged())
                {
                    // With a 128-bit block and a 16-byte key this is AES-128, used in ECB mode
                    // without padding, one 16-byte block at a time.
                    rijndaelCipher.BlockSize = 128;
                    rijndaelCipher.Mode = CipherMode.ECB;
                    rijndaelCipher.Padding = PaddingMode.None;
                    rijndaelCipher.Key = this.EncryptKey;

                    byte[] KO;

                    // Tag Decrypt encodePacketrpBuffer with master key do not need to waitting receive Private Key
                    using (ICryptoTransform decryptor = rijndaelCipher.CreateDecryptor(rijndaelCipher.Key, null))
                    {
                        using (var msDecrypt = new System.IO.MemoryStream())
                        {
                            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
                            {
                                csDecrypt.Write(data, 0, 16);
                                csDecrypt.Close();
                            }
                            KO = msDecrypt.ToArray();
                        }
                    }

                    Array.Copy(KO, 0, dataDecrypt, 0, 16);

                    // Because the second key is derived from the first block, a different
                    // EncryptKey gives a different KO and therefore a different second half as
                    // well.
                    rijndaelCipher.Key = KO;

                    byte[] PF;
                    using (ICryptoTransform decryptor = rijndaelCipher.CreateDecryptor(rijndaelCipher.Key, null))
                    {
                        using (var msDecrypt = new System.IO.MemoryStream())
                        {
                            using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Write))
                            {
                                csDecrypt.Write(data, 16, 16);
                                csDecrypt.Close();
                            }
                            PF = msDecrypt.ToArray();
                        }
                    }

                    Array.Copy(PF, 0, dataDecrypt, 16, 16);
                }

                IlutonTagPacket tagPacket = new IlutonTagPacket(dataDecrypt);
                // Byte 32 lies outside the decrypted region and is passed unchanged as an int in
                // the range 0 to 255.
                int RSSI = data[32];
                TagPacketReceived?.Invoke(tagPacket, RSSI);
            }
            catch (Exception ex)
            {
                // Any exception from decryption, IlutonTagPacket construction or a subscriber is
                // logged here rather than thrown back into the receive callback.
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Accepts the reset echo only when the payload equals RESPONSE_KEY and a tag address has
        /// been set. This means AcceptConnection cannot get past its first step while baseAddress
        /// is still zero.
        /// </summary>
        private bool DeviceReady_Handler(byte[] data)
        {
            // check RESPONSE_KEY, đảm bảo rằng các lệnh trước đó lệnh bắt buộc phải thành công
            if (data == null) logger.Error("Packet Data is null");
            else if (RESPONSE_KEY.SequenceEqual(data) && baseAddress != 0)
            {
                return true;
            }
            else logger.Error(string.Format("Data = {0} \r\n BaseAddress = {1}", BitConverter.ToString(data), baseAddress));
            return false;
        }

        /// <summary>
        /// Reverses the bit order inside each byte while keeping byte positions, by swapping
        /// nibbles, then bit pairs, then neighbouring bits. Example: 0xFFFFFFAB becomes 0xFFFFFFD5,
        /// since 0xAB = 10101011 reversed is 11010101.
        /// </summary>
        static uint bytewise_bit_swap(uint inp)
        {
            inp = (inp & 0xF0F0F0F0) >> 4 | (inp & 0x0F0F0F0F) << 4;
            inp = (inp & 0xCCCCCCCC) >> 2 | (inp & 0x33333333) << 2;
            inp = (inp & 0xAAAAAAAA) >> 1 | (inp & 0x55555555) << 1;
            return inp;
        }
        /// <summary>
        /// Reverses all 32 bits by shifting the input's lowest bit into the result 32 times. For
        /// example, 0x00000001 becomes 0x80000000 and 0x04030201 becomes 0x8040C020.
        /// </summary>
        static uint addr_conv(uint addr)
        {
            uint addr_orig = addr;
            uint addr_conv = 0;
            for (int i = 0; i < 32; i++)
            {
                addr_conv <<= 1;
                addr_conv |= addr_orig & 1;
                addr_orig >>= 1;
            }
            return addr_conv;
        }

        /// <summary>
        /// The echo must be four bytes holding baseAddress with all 32 bits reversed, read in
        /// machine byte order. Any other length or value fails.
        /// </summary>
        private bool DeviceBaseAddress0Ready_Handler(byte[] data)
        {
            if (data == null) logger.Error("Packet Data is null");
            else if (data.Length == 4)
            {
                uint c_temp = addr_conv(baseAddress);
                uint t_temp = BitConverter.ToUInt32(data, 0);
                if (t_temp == c_temp)
                {
                    return true;
                }
                else logger.Error(string.Format("BaseAddress getting {0}, BaseAddress converted setting {1}", t_temp, c_temp));
            }
            else logger.Error("Data = " + BitConverter.ToString(data));
            return false;
        }

        /// <summary>
        /// Here the expected value is prefixAddress with bits reversed inside each byte only; the
        /// error log prints the unswapped setting rather than c_temp.
        /// </summary>
        private bool DevicePrefixAddress0Ready_Handler(byte[] data)
        {
            if (data == null) logger.Error("Packet Data is null");
            else if (data.Length == 4)
            {
                uint t_temp = BitConverter.ToUInt32(data, 0);
                uint c_temp = bytewise_bit_swap(prefixAddress);
                if (t_temp == c_temp)
                {
                    return true;
                }
                else logger.Error(string.Format("PrefixAddress getting {0}, PrefixAddress setting {1}", t_temp, prefixAddress));
            }
            else logger.Error("Data = " + BitConverter.ToString(data));
            return false;
        }

        /// <summary>
        /// Expects 1, the value passed to SetRxAddress in AcceptConnection.
        /// </summary>
        private bool DeviceRxAddressReady_Handler(byte[] data)
        {
            if (data == null) logger.Error("Packet Data is null");
            else if (data.Length == 4)
            {
                uint t_temp = BitConverter.ToUInt32(data, 0);
                if (t_temp == 1)
                {
                    return true;
                }
                else logger.Error(string.Format("RxAddress getting {0} != 1", t_temp));
            }
            else logger.Error("Data = " + BitConverter.ToString(data));
            return false;
        }

        /// <summary>
        /// The expected value is written as 2400 - 2400, which evaluates to 0, so an echo of 2400
        /// fails this check.
        /// </summary>
        private bool DeviceFrequencyReady_Handler(byte[] data)
        {
            if (data == null) logger.Error("Packet Data is null");
            else if (data.Length == 4)
            {
                uint t_temp = BitConverter.ToUInt32(data, 0);
                if (t_temp == 2400 - 2400)
                {
                    return true;
                }
                else logger.Error(string.Format("Frequency getting {0} != 2400", t_temp));
            }
            else logger.Error("Data = " + BitConverter.ToString(data));
            return false;
        }

        /// <summary>
        /// Expects an echo value of 1 in reply to the Nrf_2Mbit request sent in AcceptConnection.
        /// </summary>
        private bool DeviceDataRateReady_Handler(byte[] data)
        {
            if (data == null) logger.Error("Packet Data is null");
            else if (data.Length == 4)
            {
                uint t_temp = BitConverter.ToUInt32(data, 0);
                if (t_temp == 1)
                {
                    return true;
                }
                else logger.Error(string.Format("DataRate getting {0} != {1}", t_temp, 1));
            }
            else logger.Error("Data = " + BitConverter.ToString(data));
            return false;
        }
    }
}
