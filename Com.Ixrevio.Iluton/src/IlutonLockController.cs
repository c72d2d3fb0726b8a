/*
 * Talks to a lock server over a named pipe, framing every message as a per-command byte token
 * followed by payload arrays. The constructor builds the token tables and wait handles. Open reads
 * the pipe identifier from the registry and connects, and the server may then replace every token
 * through the sync-connect callback. Requests send a frame and block for up to four seconds on a
 * wait handle, which LockClient_DataReceived releases when the matching reply arrives, keyed by
 * command, SID or tag id. Unsolicited messages update device state, raise events, drive a
 * three-second add-licence window and lock the Windows workstation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Timers;
using Com.Ixrevio.Iluton.API;
using static Com.Ixrevio.Iluton.API.Win32Native;

namespace Com.Ixrevio.Iluton
{
    public class IlutonLockController
    {
        static IlutonLogger logger = IlutonLogger.GetLogger("IlutonLockController", "2.0.11");

        /// <summary>
        /// Created in the constructor; IsConnected and every send go through this client.
        /// </summary>
        IlutonNamedPipeClient lockClient = null;

        /// <summary>
        /// Milliseconds each request blocks waiting for its reply before returning failure.
        /// </summary>
        private const int TimeOutWait = 4000;

        /// <summary>
        /// False both when no client exists and when it is not connected.
        /// </summary>
        public bool IsConnected { get => lockClient?.IsConnected == true; }

        /// <summary>
        /// Changed only by Device_On_Working_State and Device_Stop_Working_State messages, and
        /// false until one of them arrives.
        /// </summary>
        public bool IsDeviceWorking { get; private set; }

        public event Action<bool> DeviceWorkingChanged;

        /// <summary>
        /// Arguments are the tag-id size, the frequency and the power, decoded from a
        /// ReceivedPacketInfo payload.
        /// </summary>
        public event Action<byte, int, byte> PacketInfoReceived;

        public event Action<bool> ConnectionChanged;

        public event Action<long> LogWorkDiary;

        public event Action IlutonControllerStop;

        public event Action CheckStatusCardAction;

        /// <summary>
        /// Raised for ConnectPollPacket messages outside the add-licence window, with true unless
        /// the status byte is 0xFF.
        /// </summary>
        public event Action<ScanElementsType, bool> ScanResultReceived;

        public event Action<string> PasswordGetResult;

        /// <summary>
        /// Token prefixed to each outgoing frame. It starts as the 16 bytes of a new GUID per
        /// command and is overwritten by server-supplied bytes in
        /// LockClient_SyncConnectDataReceived.
        /// </summary>
        private Dictionary<IlutonLockControllerCommand, byte[]> CommandLock = new Dictionary<IlutonLockControllerCommand, byte[]>();

        /// <summary>
        /// Reverse of CommandLock, keyed by BitConverter.ToString of the token, which gives
        /// hyphen-separated hex pairs. A string key lets an incoming byte array be matched by
        /// content, because arrays used as keys would match only by reference.
        /// </summary>
        private Dictionary<string, IlutonLockControllerCommand> CommandLockParse = new Dictionary<string, IlutonLockControllerCommand>();

        /// <summary>
        /// One handle per command, shared by every caller of that command. LockClient_DataReceived
        /// releases it; LockClientRequest and GetDeviceState wait on it.
        /// </summary>
        private Dictionary<IlutonLockControllerCommand, WaitHandleData<byte[][]>> WaitingEvent = new Dictionary<IlutonLockControllerCommand, WaitHandleData<byte[][]>>();

        /// <summary>
        /// Replies that carry a SID are routed to a per-SID handle. The handle is added on the
        /// first request for that SID and kept for later calls.
        /// </summary>
        private Dictionary<string, WaitHandleData<bool>> WaitingEventGetLogonState = new Dictionary<string, WaitHandleData<bool>>();

        private Dictionary<string, WaitHandleData<List<IlutonTagLicense>>> WaitingEventGetTagConfig = new Dictionary<string, WaitHandleData<List<IlutonTagLicense>>>();

        private Dictionary<string, WaitHandleData<List<IlutonTagLicense>>> WaitingEventSetTagConfig = new Dictionary<string, WaitHandleData<List<IlutonTagLicense>>>();

        private Dictionary<string, WaitHandleData<ulong>> WaitingEventTagIDSelected = new Dictionary<string, WaitHandleData<ulong>>();

        private Dictionary<string, WaitHandleData<ulong>> WaitingEventTagIDMain = new Dictionary<string, WaitHandleData<ulong>>();

        /// <summary>
        /// Keyed by tag id rather than SID, because GetIlutonTag replies echo the id.
        /// </summary>
        private Dictionary<ulong, WaitHandleData<IlutonTagLicense>> WaitingEventIlutonTag = new Dictionary<ulong, WaitHandleData<IlutonTagLicense>>();

        /// <summary>
        /// Counters and thresholds read by the CheckInputLockWorkStation case.
        /// </summary>
        int ArrivedLockCommandCount = 0;
        /// <summary>
        /// GetTimeToLock and SetTimeToLock overwrite this and the two fields below together for the
        /// settings 1, 3, 5 and 10.
        /// </summary>
        int MAX_CMD_ARRIVED_SECONDS = 10; // Second

        int MAX_CMD_ARRIVED_COUNT = 10;
        int MAX_CMD_LAST_ACTIVE_TIMES = 5000; // Milliseconds

        /// <summary>
        /// Reusable buffer for GetLastInputInfo; the constructor sets its cbSize.
        /// </summary>
        LASTINPUTINFO lastInPutNfo;

        DateTime FirstArrivedLockCommandTime;

        /// <summary>
        /// True from a LockWorkStation message until either the next ConnectPollPacket whose status
        /// byte is not 0xFF or the timer firing, whichever comes first.
        /// </summary>
        bool justAddNewLicence = false;
        Timer timerAddLicenceTimeout = null;

        /// <summary>
        /// Leaves the controller disconnected. Open must succeed before any request can work,
        /// because LockClientSend refuses to send while disconnected.
        /// </summary>
        public IlutonLockController()
        {
            IsDeviceWorking = false;

            CommandLock.Clear();
            WaitingEvent.Clear();
            CommandLockParse.Clear();

            // Each enum value gets a token, a wait handle and a parse entry, so the three
            // dictionaries cover the same command set.
            foreach (IlutonLockControllerCommand command in Enum.GetValues(typeof(IlutonLockControllerCommand)))
            {
                Guid guid;
                do
                {
                    guid = Guid.NewGuid();
                }
                while (CommandLock.ContainsValue(guid.ToByteArray()));

                CommandLock.Add(command, guid.ToByteArray());

                WaitingEvent.Add(command, new WaitHandleData<byte[][]>());

                // Keyed by the same hex string that LockClient_DataReceived builds from datas[0].
                CommandLockParse.Add(BitConverter.ToString(CommandLock[command]), command);
            }

            lastInPutNfo = new LASTINPUTINFO();
            // Win32 requires cbSize to hold the structure size before GetLastInputInfo will fill
            // it.
            lastInPutNfo.cbSize = (uint)Marshal.SizeOf(lastInPutNfo);

            lockClient = new IlutonNamedPipeClient();
            // The handlers are attached before Open can connect, so the sync and data callbacks
            // are in place for the first message.
            lockClient.DataReceived += LockClient_DataReceived;
            lockClient.SyncConnectDataReceived += LockClient_SyncConnectDataReceived;
            lockClient.ConnectionChanged += LockClient_ConnectionChanged;

            InitTimerAddLicence();
        }

        /// <summary>
        /// Returns false when HKLM\SOFTWARE\ILUTon or its value is missing or empty, or when an
        /// exception is logged. Otherwise it returns the result of lockClient.Open with the stored
        /// string.
        /// </summary>
        public bool Open()
        {
            try
            {
                // Picks the 64-bit view on a 64-bit OS, so a 32-bit process reads the native key
                // instead of the WOW6432Node redirect.
                RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (Microsoft.Win32.RegistryKey hkml = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView))
                using (Microsoft.Win32.RegistryKey ilutonKey = hkml.OpenSubKey("SOFTWARE\\ILUTon"))
                {
                    if (ilutonKey == null)
                    {
                        return false;
                    }

                    string uuid = ilutonKey.GetValue("{FBD53EF2-4958-45D4-9F98-C36FCEFC60D0}") as string;

                    ilutonKey.Close();

                    if (!string.IsNullOrEmpty(uuid))
                    {
                        return lockClient.Open(uuid);
                    }

                    return false;
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return false;
            }
        }

        public void Close()
        {
            lockClient.Close();
        }

        private void LockClient_ConnectionChanged(bool state)
        {
            ConnectionChanged?.Invoke(state);
        }

        /// <summary>
        /// Builds the frame [token, payload1, payload2, ...]; with no payloads the frame is the
        /// token alone. Returns false without sending when disconnected, and logs and returns false
        /// if the token lookup or the send throws.
        /// </summary>
        private bool LockClientSend(IlutonLockControllerCommand command, params byte[][] datas)
        {
            try
            {
                if (lockClient?.IsConnected == true)
                {
                    var finalDatas = new List<byte[]> { CommandLock[command] };

                    if (datas != null) finalDatas.AddRange(datas);

                    return lockClient.Send(finalDatas.ToArray());
                }
                else
                {
                    logger.Error(string.Format("LockServer send {0} but server is null or not connected", command));

                    return false;
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());

                return false;
            }
        }

        public void SendLocked()
        {
            // The single byte 0x00 goes out as one payload array; LockWindow sends 0x01 under the
            // same command after it locks the workstation.
            LockClientSend(IlutonLockControllerCommand.Locked, new byte[1] { 0 });
        }

        public void UpdateJudgmentParameter()
        {
            LockClientSend(IlutonLockControllerCommand.Update_Judgment_Parameters);
        }

        public void UpdateTagConfiguare()
        {
            LockClientSend(IlutonLockControllerCommand.Update_Configuare_Tag);
        }

        /// <summary>
        /// Accepts the server's token set only when it holds exactly one entry per command, keyed
        /// by the enum's integer value. Every id is checked and copied into receivedCommands before
        /// CommandLock is touched, so a missing id returns false with the old tokens still in use.
        /// </summary>
        private bool LockClient_SyncConnectDataReceived(Dictionary<int, byte[]> data)
        {
            if (data == null || data.Count != CommandLock.Count)
            {
                logger.Error("SyncConnectData's length is not enough");

                return false;
            }

            try
            {
                Dictionary<IlutonLockControllerCommand, byte[]> receivedCommands = new Dictionary<IlutonLockControllerCommand, byte[]>();
                foreach (var command in CommandLock.Keys)
                {
                    int id = (int)command;
                    if (data.ContainsKey(id) == false)
                    {
                        logger.Error(String.Format("SyncConnectData dose not contain {0}", command));

                        return false;
                    }

                    receivedCommands.Add(command, data[id]);
                }

                // The parse table is rebuilt from scratch, so old token strings no longer match
                // incoming messages.
                CommandLockParse.Clear();
                foreach (var command in receivedCommands.Keys)
                {
                    // The token is cloned so that later changes to the server's arrays cannot
                    // alter the stored copy.
                    CommandLock[command] = (byte[])receivedCommands[command].Clone();

                    CommandLockParse.Add(BitConverter.ToString(CommandLock[command]), command);
                }

                return true;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Timer add new license handler
        /// every time new timer is started, 
        /// handler will wait all lock command received and stop itself when time out 
        /// </summary>
        private void InitTimerAddLicence()
        {
            timerAddLicenceTimeout = new Timer();
            //Set Interval to 3 seconds
            timerAddLicenceTimeout.Interval = 3000;
            // One-shot: Elapsed fires once per Start.
            timerAddLicenceTimeout.AutoReset = false;
            timerAddLicenceTimeout.Elapsed += new ElapsedEventHandler(timerAddLicenceTimeout_Elapsed);
        }

        /// <summary>
        /// timer out -> application not receive lock command
        /// that mean the card license is not add in to controller
        /// try to detect and update state
        /// </summary>
        private void timerAddLicenceTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread, since no SynchronizingObject is set. It closes the
            // window and lets subscribers re-check the card state.
            justAddNewLicence = false;
            CheckStatusCardAction?.Invoke();
        }

        /// <summary>
        /// Dispatches on the token string in datas[0]; datas[1] onward are the payload. An
        /// exception from a malformed payload, such as indexing an empty datas[1], is caught and
        /// logged and the message is dropped.
        /// </summary>
        private void LockClient_DataReceived(byte[][] datas)
        {
            try
            {
                if (datas == null || datas.Length == 0 || !CommandLockParse.ContainsKey(BitConverter.ToString(datas[0])))
                {
                    logger.Error("Not handler " + BitConverter.ToString(datas[0]));
                    return;
                }

                var command = CommandLockParse[BitConverter.ToString(datas[0])];

                // Filled by the cases that route replies to a per-SID waiter.
                string SID = "";

                switch (command)
                {
                    case IlutonLockControllerCommand.Device_On_Working_State:

                        // IsDeviceWorking is set before the handle is released, so a
                        // GetDeviceState caller that wakes up reads the new value.
                        IsDeviceWorking = true;
                        DeviceWorkingChanged?.Invoke(IsDeviceWorking);
                        WaitingEvent[IlutonLockControllerCommand.Get_Device_State].Set();
                        break;

                    case IlutonLockControllerCommand.Device_Stop_Working_State:

                        IsDeviceWorking = false;
                        DeviceWorkingChanged?.Invoke(IsDeviceWorking);
                        WaitingEvent[IlutonLockControllerCommand.Get_Device_State].Set();
                        break;

                    case IlutonLockControllerCommand.LockWorkStation:

                        // Opens the add-licence window: ConnectPollPacket checks this flag, and
                        // the timer closes the window after 3000 ms if no card answers.
                        justAddNewLicence = true;
                        timerAddLicenceTimeout.Start();

                        break;

                    case IlutonLockControllerCommand.CheckInputLockWorkStation:

                        // Only the first payload byte is read here. A non-zero byte returns at
                        // once, and a zero byte resets ArrivedLockCommandCount to 0 and then
                        // returns.
                        if (datas[1][0] != 0x00) return;

                        if (datas[1][0] == 0x00)
                        {
                            ArrivedLockCommandCount = 0;
                            return;
                        }

                        TimeSpan elapsed = DateTime.Now.Subtract(FirstArrivedLockCommandTime);
                        int elapsedSecond = (int)elapsed.TotalSeconds;

                        if ((DateTime.Now.Subtract(FirstArrivedLockCommandTime)).TotalSeconds >= MAX_CMD_ARRIVED_SECONDS &&
                            ArrivedLockCommandCount > 0)
                        {
                            ArrivedLockCommandCount = 0;
                            FirstArrivedLockCommandTime = DateTime.Now;
                        }

                        int secondSubtract = (int)DateTime.Now.Subtract(FirstArrivedLockCommandTime).TotalSeconds;

                        logger.Info(String.Format("CheckInputLockWorkStation: secondSubtract = {0}", secondSubtract));
						logger.Info(String.Format("CheckInputLockWorkStation: MAX_CMD_ARRIVED_SECONDS = {0}", MAX_CMD_ARRIVED_SECONDS));
						logger.Info(String.Format("CheckInputLockWorkStation: ArrivedLockCommandCount = {0}", ArrivedLockCommandCount));

						if (secondSubtract >= MAX_CMD_ARRIVED_SECONDS && ArrivedLockCommandCount > 0)
                        {
                            logger.Info("Reset ArrivedLockCommandCount and FirstArrivedLockCommandTime");
                            ArrivedLockCommandCount = 0;
                            FirstArrivedLockCommandTime = DateTime.Now;
                        }

                        ArrivedLockCommandCount += 1;

                        if (ArrivedLockCommandCount <= 1)
                            FirstArrivedLockCommandTime = DateTime.Now;

                        logger.Info("Lock command >> count >> " + ArrivedLockCommandCount.ToString());

                        bool lastInputInfo = !Win32Native.GetLastInputInfo(ref lastInPutNfo);
                        long tick = Environment.TickCount - lastInPutNfo.dwTime;

                        logger.Info(String.Format("CheckInputLockWorkStation: lastInputInfo = {0}", lastInputInfo));
                        logger.Info(String.Format("CheckInputLockWorkStation: tick = {0}", tick));
                        logger.Info(String.Format("CheckInputLockWorkStation: MAX_CMD_LAST_ACTIVE_TIMES = {0}", MAX_CMD_LAST_ACTIVE_TIMES));

                        if (!lastInputInfo || tick > MAX_CMD_LAST_ACTIVE_TIMES)
                        {
                            logger.Info("CheckInputLockWorkStation: Lock command >> idle time >> " + tick.ToString());

                            if (ArrivedLockCommandCount >= MAX_CMD_ARRIVED_COUNT)
                            {
                                ArrivedLockCommandCount = 0;
                                logger.Info("CheckInputLockWorkStation: Lock command >> run >> LOCK ");

                                bool ret = Win32Native.LockWorkStation();

                                if (ret == false)
                                {
                                    logger.Error("CheckInputLockWorkStation: LockWorkStation in check input return false");
                                    return;
                                }

                                LockClientSend(IlutonLockControllerCommand.Locked, new byte[][] { new byte[] { 0x01 } });

                                logger.Info("CheckInputLockWorkStation: Lock command >> run >> OK");
                            }
                        }

                        break;

                    case IlutonLockControllerCommand.ReceivedPacketInfo:

                        // Frequency is big-endian in bytes 1 and 2; for example, 0x03 and 0x6B
                        // give 0x036B, which is 875.
                        byte tagIdSize = datas[1][0];
                        int frequence = (datas[1][1] << 8) | datas[1][2];
                        byte power = datas[1][3];

                        PacketInfoReceived?.Invoke(tagIdSize, frequence, power);

                        break;

                    case IlutonLockControllerCommand.ConnectPollPacket:

                        // While the add-licence window is open, a status byte other than 0xFF
                        // closes it early and locks the workstation. Otherwise the byte is
                        // reported as a card scan result, where 0xFF means false.
                        if (justAddNewLicence == true &&
                            datas[1][0] != 0xFF)
                        {
                            // stop handler timeout
                            timerAddLicenceTimeout.Stop();

                            justAddNewLicence = false;

                            LockWindow();
                        }
                        else
                        {
                            if (datas[1][0] != 0xFF)
                            {
                                ScanResultReceived?.Invoke(ScanElementsType.SCAN_ILUTON_CARD, true);
                            }
                            else
                            {
                                ScanResultReceived?.Invoke(ScanElementsType.SCAN_ILUTON_CARD, false);
                            }
                        }

                        break;

                    case IlutonLockControllerCommand.SetLogWorkDiary:

                        // Requires the token plus exactly one 8-byte payload, which is decoded in
                        // machine byte order.
                        if (datas.Length != 2 || datas[1].Length != sizeof(Int64))
                        {
                            logger.Error("GetIlutonTagConfiguare wrong format");

                            break;
                        }

                        LogWorkDiary?.Invoke(BitConverter.ToInt64(datas[1], 0));

                        break;

                    case IlutonLockControllerCommand.GetIlutonTagConfiguare:

                        // Expected frame: token, the SID the request sent, and the serialized tag
                        // list.
                        if (datas.Length != 3)
                        {
                            logger.Error("GetIlutonTagConfiguare wrong format");

                            break;
                        }

                        // The echoed SID selects the waiter; a reply for a SID with no registered
                        // waiter is dropped.
                        SID = Encryptor.EncodingByteArrayToString(datas[1]);

                        if (WaitingEventGetTagConfig.ContainsKey(SID)) WaitingEventGetTagConfig[SID].Set(Encryptor.ByteArrayToObject<List<IlutonTagLicense>>(datas[2]));

                        break;

                    case IlutonLockControllerCommand.GetTagIDSelected:

                        if (datas.Length != 3)
                        {
                            logger.Error("GetTagIDSelected wrong format");

                            break;
                        }

                        // Also rejects a null payload, since null?.Length is null and so never
                        // equals 8.
                        if (datas[2]?.Length != sizeof(UInt64))
                        {
                            logger.Error("GetTagIDSelected tag id wrong format");

                            break;
                        }

                        SID = Encryptor.EncodingByteArrayToString(datas[1]);
                        {
                            if (WaitingEventTagIDSelected.ContainsKey(SID)) WaitingEventTagIDSelected[SID].Set(BitConverter.ToUInt64(datas[2], 0));
                        }

                        break;

                    case IlutonLockControllerCommand.GetTagIDMain:

                        if (datas.Length != 3)
                        {
                            logger.Error("GetTagIDMain wrong format");

                            break;
                        }

                        if (datas[2]?.Length != sizeof(UInt64))
                        {
                            logger.Error("GetTagIDMain tag id wrong format");

                            break;
                        }

                        SID = Encryptor.EncodingByteArrayToString(datas[1]);
                        {
                            if (WaitingEventTagIDMain.ContainsKey(SID)) WaitingEventTagIDMain[SID].Set(BitConverter.ToUInt64(datas[2], 0));
                        }

                        break;

                    case IlutonLockControllerCommand.GetIlutonTag:

                        if (datas.Length != 3)
                        {
                            logger.Error("GetIlutonTag wrong format");

                            break;
                        }

                        if (datas[1]?.Length != sizeof(UInt64))
                        {
                            logger.Error("GetIlutonTag tag id wrong format");

                            break;
                        }

                        // Here the tag id in datas[1] selects the waiter that GetIlutonTag
                        // created.
                        UInt64 tagId = BitConverter.ToUInt64(datas[1], 0);
                        {
                            if (WaitingEventIlutonTag.ContainsKey(tagId)) WaitingEventIlutonTag[tagId].Set(Encryptor.ByteArrayToObject<IlutonTagLicense>(datas[2]));
                        }

                        break;

                    case IlutonLockControllerCommand.GetLogonState:

                        if (datas.Length != 3)
                        {
                            logger.Error("GetLogonState wrong format");

                            break;
                        }

                        SID = Encryptor.EncodingByteArrayToString(datas[1]);
                        {
                            // Requires a non-empty SID, a registered waiter for it and a one-byte
                            // payload; any non-zero byte means true.
                            if (!string.IsNullOrEmpty(SID) && WaitingEventGetLogonState.ContainsKey(SID) && datas[2]?.Length == 1)
                            {
                                WaitingEventGetLogonState[SID].Set(datas[2][0] > 0);
                            }
                        }

                        break;

                    // These replies carry no key, so each goes to its command's single handle. The
                    // payload is wrapped as a one-element array, which is the shape
                    // LockClientRequest accepts.
                    case IlutonLockControllerCommand.GetUnlockDistance:
                    case IlutonLockControllerCommand.SetUnlockDistance:
                    case IlutonLockControllerCommand.SetWindowUser:
                    case IlutonLockControllerCommand.SetIlutonTagConfiguare:
                    case IlutonLockControllerCommand.GetSIDSelected:
                    case IlutonLockControllerCommand.GetIlutonUserConfiguare:
                    case IlutonLockControllerCommand.DeleteWindowUser:
                    case IlutonLockControllerCommand.GetListSIDConfig:
                    case IlutonLockControllerCommand.GetStateLockWorkStation:
                    case IlutonLockControllerCommand.GetTimeToLock:
                    case IlutonLockControllerCommand.SetTimeToLock:
					case IlutonLockControllerCommand.GetPassword:
						if (datas.Length != 2)
                        {
                            logger.Error(string.Format("{0} datas is wrong format", command));
                        }
                        else
                        {
                            WaitingEvent[command].Set(new byte[][] { datas[1] });
                        }

                        break;

                    case IlutonLockControllerCommand.StopController:

                        IlutonControllerStop?.Invoke();

                        break;

                    // A token that is known but has no case here is logged and ignored.
                    default:

                        logger.Error(string.Format("Undefine command = {0}", command));
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
            }

        }

        /// <summary>
        /// Returns the single payload, or null if the send fails, the 4000 ms wait times out, or
        /// the reply is not exactly one array.
        /// </summary>
        private byte[] LockClientRequest(IlutonLockControllerCommand command, params byte[][] datas)
        {
            if (!LockClientSend(command, datas))
            {
                logger.Error(string.Format("Failed to send {0}", command));

                    return null;
            }

            if (!WaitingEvent[command].WaitOne(TimeOutWait, out byte[][] result))
            {
                logger.Error(string.Format("Failed to wait {0}", command));

                return null;
            }

            if (result == null || result.Length != 1) return null;

            return result[0];
        }

        #region API
        /// <summary>
        /// True only if the request went out and an on or stop working message arrived within 4000
        /// ms. The state itself is read afterwards from IsDeviceWorking.
        /// </summary>
        public bool GetDeviceState()
        {
            return LockClientSend(IlutonLockControllerCommand.Get_Device_State) && WaitingEvent[IlutonLockControllerCommand.Get_Device_State].WaitOne(TimeOutWait);
        }

        /// <summary>
        /// Reads a one-byte setting and applies its thresholds. For example, 0x03 gives time 3, a
        /// count of 1 and a 3000 ms idle limit.
        /// </summary>
        public bool GetTimeToLock(out int time)
        {
            // This value is what the caller gets when the request fails.
            time = 5;

            byte[] result = LockClientRequest(IlutonLockControllerCommand.GetTimeToLock);

            if (result == null || result.Length != 1) return false;

            time = Convert.ToInt32(result[0]);

            switch (time)
            {
                case 1:
                    {
                        MAX_CMD_ARRIVED_SECONDS = 1;
                        MAX_CMD_ARRIVED_COUNT = 0;
                        MAX_CMD_LAST_ACTIVE_TIMES = 100;
                        break;
                    }

                case 3:
                    {
                        MAX_CMD_ARRIVED_SECONDS = 10;
                        MAX_CMD_ARRIVED_COUNT = 1;
                        MAX_CMD_LAST_ACTIVE_TIMES = 3000;
                        break;
                    }

                case 5:
                    {
                        MAX_CMD_ARRIVED_SECONDS = 10;
                        MAX_CMD_ARRIVED_COUNT = 4;
                        MAX_CMD_LAST_ACTIVE_TIMES = 5000;
                        break;
                    }

                case 10:
                    {
                        MAX_CMD_ARRIVED_SECONDS = 10;
                        MAX_CMD_ARRIVED_COUNT = 10;
                        MAX_CMD_LAST_ACTIVE_TIMES = 5000;
                        break;
                    }

                // The value 2 and any unlisted value keep whatever thresholds are already set.
                case 2:
                default:
                    break;
            }

            return true;
        }
        
        /// <summary>
        /// BitConverter.GetBytes sends four bytes in machine byte order, so 5 becomes 05 00 00 00
        /// on little-endian. The thresholds are applied as soon as any one-byte reply arrives,
        /// before the echo is compared, so a mismatched echo still changes them while the method
        /// returns false.
        /// </summary>
        public bool SetTimeToLock(int time)
        {
            var result = LockClientRequest(IlutonLockControllerCommand.SetTimeToLock, BitConverter.GetBytes(time));
            
            if (result == null || result.Length != 1) return false;

            switch (time)
            {
                case 1:
                {
                        MAX_CMD_ARRIVED_SECONDS = 1;
                        MAX_CMD_ARRIVED_COUNT = 0;
                        MAX_CMD_LAST_ACTIVE_TIMES = 100;
                        break;
                }

                case 3:
                {
                        MAX_CMD_ARRIVED_SECONDS = 10;
                        MAX_CMD_ARRIVED_COUNT = 1;
                        MAX_CMD_LAST_ACTIVE_TIMES = 3000;
                        break;
                }

                case 5:
                {
                        MAX_CMD_ARRIVED_SECONDS = 10;
                        MAX_CMD_ARRIVED_COUNT = 4;
                        MAX_CMD_LAST_ACTIVE_TIMES = 5000;
                        break;
                }

                case 10:
                {
                        MAX_CMD_ARRIVED_SECONDS = 10;
                        MAX_CMD_ARRIVED_COUNT = 10;
                        MAX_CMD_LAST_ACTIVE_TIMES = 5000;
                        break;
                }

                case 2:
                default:
                    break;
            }

            // The echoed byte, 0 to 255, must equal the requested time.
            return (Convert.ToInt16(result[0]) == time);
        }

        /// <summary>
        /// The reply must be exactly the 8 bytes of a double.
        /// </summary>
        public bool GetUnlockDistance(out double distance)
        {
            distance = default;

            var result = LockClientRequest(IlutonLockControllerCommand.GetUnlockDistance);

            if ((result?.Length ?? 0) != sizeof(double)) return false;

            distance = BitConverter.ToDouble(result, 0);

            return true;
        }

        public bool SetUnlockDistance(double distance)
        {
            var result = LockClientRequest(IlutonLockControllerCommand.SetUnlockDistance, BitConverter.GetBytes(distance));

            if ((result?.Length ?? 0) != sizeof(double)) return false;

            // Exact equality: the server must echo back the same double value that was sent.
            return BitConverter.ToDouble(result, 0) == distance;
        }

        /// <summary>
        /// If the send fails, the &amp;&amp; skips WaitOne and listTag stays the empty list set
        /// above.
        /// </summary>
        public bool GetIlutonTagConfiguare(string sid, out List<IlutonTagLicense> listTag)
        {
            listTag = new List<IlutonTagLicense>();

            // The waiter is created on this SID's first call and reused by later ones.
            if (!WaitingEventGetTagConfig.ContainsKey(sid)) WaitingEventGetTagConfig.Add(sid, new WaitHandleData<List<IlutonTagLicense>>());

            return LockClientSend(IlutonLockControllerCommand.GetIlutonTagConfiguare, Encryptor.EncodingStringToByteArray(sid)) && WaitingEventGetTagConfig[sid].WaitOne(TimeOutWait, out listTag);
        }

        public bool GetAutoLoginState(string sid, out bool state)
        {
            if (!WaitingEventGetLogonState.ContainsKey(sid)) WaitingEventGetLogonState.Add(sid, new WaitHandleData<bool>());

            state = false;

            // The reply is matched by SID in the GetLogonState case, which sets true for any
            // non-zero byte.
            return LockClientSend(IlutonLockControllerCommand.GetLogonState, Encryptor.EncodingStringToByteArray(sid)) && WaitingEventGetLogonState[sid].WaitOne(TimeOutWait, out state);
        }

        public bool GetTagIDMain(string sid, out UInt64 id)
        {
            id = 0;

            if (!WaitingEventTagIDMain.ContainsKey(sid)) WaitingEventTagIDMain.Add(sid, new WaitHandleData<UInt64>());

            // The waiter is released by a GetTagIDMain reply that echoes this SID and carries an
            // 8-byte id.
            return LockClientSend(IlutonLockControllerCommand.GetTagIDMain, Encryptor.EncodingStringToByteArray(sid)) && WaitingEventTagIDMain[sid].WaitOne(TimeOutWait, out id);
        }

        public bool GetIlutonTag(UInt64 id, out IlutonTagLicense tag)
        {
            tag = null;

            if (!WaitingEventIlutonTag.ContainsKey(id)) WaitingEventIlutonTag.Add(id, new WaitHandleData<IlutonTagLicense>());

            // The id is sent in machine byte order and must come back in datas[1] to find this
            // waiter.
            return LockClientSend(IlutonLockControllerCommand.GetIlutonTag, BitConverter.GetBytes(id)) && WaitingEventIlutonTag[id].WaitOne(TimeOutWait, out tag);
        }

        /// <summary>
        /// Any non-empty payload is deserialized into the list; an empty or missing reply returns
        /// false with an empty list.
        /// </summary>
        public bool GetListSIDConfig(out List<string> listSID)
        {
            listSID = new List<string>();

            var result = LockClientRequest(IlutonLockControllerCommand.GetListSIDConfig);

            if ((result?.Length ?? 0) == 0) return false;

            listSID = Encryptor.ByteArrayToObject<List<string>>(result);

            return true;
        }

        /// <summary>
        /// The payload is decoded with Encryptor and left as an empty string on failure.
        /// </summary>
        public bool GetSIDSelected(out string SIDSelected)
        {
            SIDSelected = string.Empty;

            var result = LockClientRequest(IlutonLockControllerCommand.GetSIDSelected);

            if ((result?.Length ?? 0) == 0) return false;

            SIDSelected = Encryptor.EncodingByteArrayToString(result);

            return true;
        }

        /// <summary>
        /// Success means the server echoes the SID, which is decoded here as UTF-16 and compared
        /// with the sid argument.
        /// </summary>
        public bool SetWindowUser(string sid, string password)
        {
            var result = LockClientRequest(IlutonLockControllerCommand.SetWindowUser, Encryptor.EncodingStringToByteArray(sid), Encryptor.EncodingStringToByteArray(password));

            if ((result?.Length ?? 0) == 0) return false;

            return sid.Equals(Encoding.Unicode.GetString(result));
        }

        /// <summary>
        /// Sends the SID and the serialized list; success again depends on the SID being echoed.
        /// </summary>
        public bool SetIlutonTagConfiguare(string sid, List<IlutonTagLicense> listTag)
        {
            var result = LockClientRequest(IlutonLockControllerCommand.SetIlutonTagConfiguare, Encryptor.EncodingStringToByteArray(sid), Encryptor.ObjectToByteArray(listTag));

            if ((result?.Length ?? 0) == 0) return false;

            return sid.Equals(Encoding.Unicode.GetString(result));
        }

        public bool DeleteWindowUser(string sid)
        {
            var result = LockClientRequest(IlutonLockControllerCommand.DeleteWindowUser, Encryptor.EncodingStringToByteArray(sid));

            if ((result?.Length ?? 0) == 0) return false;

            return sid.Equals(Encoding.Unicode.GetString(result));
        }

        /// <summary>
        /// The reply byte maps 0 to null, 1 to false and 2 to true; any other byte returns false.
        /// </summary>
        public bool GetStateLockWorkStation(out bool? state)
        {
            state = null;

            var result = LockClientRequest(IlutonLockControllerCommand.GetStateLockWorkStation);

            if ((result == null || result.Length != 1)) return false;

            if (result[0] == 0) state = null;
            else if (result[0] == 1) state = false;
            else if (result[0] == 2) state = true;
            else return false;

            return true;
        }

        /// <summary>
        /// Only sends the request and does not wait; true means the frame went out.
        /// </summary>
        public bool GetWindowUser()
        {
            return LockClientSend(IlutonLockControllerCommand.GetWindowUser);
        }

        public bool GetTagIDSelected(string sid, out UInt64 id)
        {
            id = 0;

            if (!WaitingEventTagIDSelected.ContainsKey(sid)) WaitingEventTagIDSelected.Add(sid, new WaitHandleData<UInt64>());

            return LockClientSend(IlutonLockControllerCommand.GetTagIDSelected, Encryptor.EncodingStringToByteArray(sid)) && WaitingEventTagIDSelected[sid].WaitOne(TimeOutWait, out id);
        }

        /// <summary>
        /// Notifies the server with Locked 0x01 only after LockWorkStation succeeds.
        /// </summary>
        public void LockWindow()
        {
            bool ret = Win32Native.LockWorkStation();

            if (ret == false)
            {
                logger.Error("LockWorkStation in check input return false");
                return;
            }

            LockClientSend(IlutonLockControllerCommand.Locked, new byte[] { 0x01 });
        }

        /// <summary>
        /// Sends the request without waiting for a reply.
        /// </summary>
        public void SendRequestPassword()
        {
            LockClientSend(IlutonLockControllerCommand.GetPassword, new byte[] { 1 });
        }

        /// <summary>
        /// Does not use the pipe. It decrypts the stored bytes for the SID, returns true with an
        /// empty result when none are stored, and returns false if reading or decryption throws.
        /// </summary>
        public bool RequestGetPassword(string sid, out string result)
        {
            result = "";

            try
            {
                byte[] encPass = IlutonConfiguare.GetPassword(sid);
                if (encPass != null && encPass.Length != 0)
                {
                    result = Encryptor.DecryptStringFromBytes_Aes(encPass);
                }

                return true;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());

                return false;
            }
        }
        #endregion
    }
}
