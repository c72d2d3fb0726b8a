/*
 * Runs a single controller that locks and unlocks the Windows workstation based on radio packets
 * from one configured tag. It opens two named-pipe servers when it is first accessed. One serves a
 * lock-side client and one serves a credential-provider client, and both use random 16-byte
 * command codes generated for each run. Start calls UpdateConfiguareTag, which points
 * IlutonReceiverController at the tag chosen for the selected SID. Each accepted packet, and each
 * 550 ms gap with no packet, then passes through AddRecord into IlutonJudgment. While the
 * workstation is locked, a positive judgment sends the stored, decrypted password to the
 * credential provider; while it is unlocked, packet info is forwarded to the lock-side client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Runtime.InteropServices;

namespace Com.Ixrevio.Iluton
{
    public class IlutonController
    {
        private static IlutonLogger logger = IlutonLogger.GetLogger(nameof(IlutonController));
        /// <summary>
        /// Lazy runs the private constructor once, on the first read of GetInstance. That first
        /// read also opens both pipe servers.
        /// </summary>
        private static readonly Lazy<IlutonController> lazy = new Lazy<IlutonController>(() => new IlutonController());
        public static IlutonController GetInstance
        {
            get
            {
                return lazy.Value;
            }
        }

        #region SyncData

        private IlutonReceiverController receiverController;

        /// <summary>
        /// Working copy of the selected tag. Its PacketID is the last packet id accepted or counted
        /// as timed out. It stays null until UpdateConfiguareTag finds a tag, and both the timer
        /// and the packet handler check it.
        /// </summary>
        private IlutonTagLicense checkingIlutonTag;

        private IlutonJudgment ilutonJudgment;

        private IlutonNamedPipeServer lockServer;
        private IlutonNamedPipeServer unlockServer;

        private Timer timerRecord;

        /// <summary>
        /// Command code tables: the first maps each command to the bytes sent on the wire, the
        /// second maps the bytes' BitConverter.ToString text back to the command.
        /// </summary>
        private Dictionary<IlutonLockControllerCommand, byte[]> CommandLock;
        private Dictionary<string, IlutonLockControllerCommand> CommandLockParse;

        private Dictionary<IlutonUnlockControllerCommand, byte[]> CommandUnlock;
        private Dictionary<string, IlutonUnlockControllerCommand> CommandUnlockParse;

        /// <summary>
        /// Null until the credential provider reports anything. Set to true by
        /// Credential_Provider_Initialized and to false by Credential_Provider_Release. Reported to
        /// the lock client as 0, 1 or 2.
        /// </summary>
        private bool? isWorkStationLocked { get; set; }
        private bool isDeviceWorking { get; set; }

        /// <summary>
        /// True when the last UnlockSuccessfully named the same SID as sidUnlock. It decides
        /// whether packets are reported as ReceivedPacketInfo or ConnectPollPacket.
        /// </summary>
        private bool unlockByIluton { get; set; }
        private bool AutoUnlockSetting { get; set; }
        /// <summary>
        /// Gate for UnLockHandle: only a Credential_Provider_Ready sets it to true. It is cleared
        /// before an Unlock or RequestUpdatePassword is sent, so each Ready allows at most one such
        /// request.
        /// </summary>
        private bool? isCredentialProviderReady { get; set; }


        /// <summary>
        /// TagID of the tag being listened to. It is sent with SetLogWorkDiary after a successful
        /// unlock.
        /// </summary>
        private long idUnlock { get; set; }
        private string sidUnlock { get; set; }



        CSVLogger CSVLogger = new CSVLogger();
        #endregion




        /// <summary>
        /// Set once a non-zero Locked report has been logged. It is cleared only when UnLockHandle
        /// accepts an unlock judgment.
        /// </summary>
        private bool isLocked = false;
        /// <summary>
        /// Number of consecutive positive judgments counted toward UnlockCounterDelay or
        /// LockCounterDelay. Each counter is zeroed by the opposite handler.
        /// </summary>
        private int UnlockCount = 0;
        private int LockCount = 0;

        private string CurrentPassword = "";

        /// <summary>
        /// Command tables are built first because both pipe servers are created from them. The
        /// timer is created before the receiver, but nothing starts until UpdateConfiguareTag runs.
        /// </summary>
        private IlutonController()
        {
            LockCommandInitialize();
            UnlockCommandInitialize();
            isLocked = false;
            AutoUnlockSetting = true;
            idUnlock = 0;
            isDeviceWorking = false;
            ilutonJudgment = new IlutonJudgment(30);
            sidUnlock = "";




            #region Create Lock Pipe

            // The pipe server takes int-keyed codes, so the enum keys are cast. This is the table
            // it shares with a connecting client.
            Dictionary<int, byte[]> lockCommand = new Dictionary<int, byte[]>();
            foreach (var command in CommandLock)
            {
                lockCommand.Add((int)command.Key, command.Value);
            }
            lockServer = new IlutonNamedPipeServer(lockCommand);
            lockServer.DataReceived += LockServer_DataReceived;
            lockServer.ConnectionChanged += LockServer_ConnectionChanged;
            // A missing pipe name is replaced by a new GUID string and stored back in
            // IlutonConfiguare.
            if (String.IsNullOrEmpty(IlutonConfiguare.LockControllerAddress)) IlutonConfiguare.LockControllerAddress = Guid.NewGuid().ToString();
            StartLockServer();

            #endregion

            #region Create StartUnlockServer Pipe


            Dictionary<int, byte[]> unlockCommand = new Dictionary<int, byte[]>();
            foreach (var command in CommandUnlock)
            {
                unlockCommand.Add((int)command.Key, command.Value);
            }
            unlockServer = new IlutonNamedPipeServer(unlockCommand);
            unlockServer.DataReceived += UnlockServer_DataReceived;
            unlockServer.ConnectionChanged += UnlockServer_ConnectionChanged;
            if (String.IsNullOrEmpty(IlutonConfiguare.UnlockControllerAddress)) IlutonConfiguare.UnlockControllerAddress = Guid.NewGuid().ToString();
            StartUnlockServer();

            #endregion


            #region Create Record Timer

            // One-shot 550 ms timer. Both the elapsed handler and the packet handler restart it,
            // so it fires only after 550 ms with no accepted-or-rejected packet.
            timerRecord = new Timer();
            timerRecord.Interval = 550;
            timerRecord.AutoReset = false;
            timerRecord.Elapsed += TimerRecord_Elapsed;

            #endregion


            #region Create Receiver Controller

            receiverController = new IlutonReceiverController();
            receiverController.DeviceWorkingChanged += ReceiverController_DeviceWorkingChanged;
            receiverController.TagPacketReceived += ReceiverController_TagPacketReceived;

            #endregion

        }
        /// <summary>
        /// The pipes are already open from the constructor; this only loads the selected tag and
        /// starts listening if one is configured.
        /// </summary>
        public void Start()
        {
            UpdateConfiguareTag();
        }

        /// <summary>
        /// Tears down in order: stop the timer, tell the lock client to stop while its pipe is
        /// still open, end the CSV log in the background, then release the receiver and close both
        /// pipes. Any exception is logged rather than thrown.
        /// </summary>
        public void Stop()
        {
            try
            {
                timerRecord.Stop();

                LockServerSend(IlutonLockControllerCommand.StopController);
                Task.Run(() =>
                {
                    this.CSVLogger.End();
                });
                #region Close Receiver

                // The handlers are detached before Release so the released receiver cannot call
                // back into this controller. UpdateConfiguareTag recreates the receiver if it is
                // called later.
                if (receiverController != null)
                {
                    receiverController.DeviceWorkingChanged -= ReceiverController_DeviceWorkingChanged;
                    receiverController.TagPacketReceived -= ReceiverController_TagPacketReceived;
                    receiverController.Release();
                    receiverController = null;
                }

                #endregion
                // ConnectionChanged is detached before Close, so any disconnect event raised while
                // closing does not reach the handler that would reopen the server.
                lockServer.ConnectionChanged -= LockServer_ConnectionChanged;
                lockServer.Close();
                lockServer = null;

                unlockServer.ConnectionChanged -= UnlockServer_ConnectionChanged;
                unlockServer.Close();
                unlockServer = null;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }








        /// <summary>
        /// Gives each lock command a 16-byte value from Guid.NewGuid and records its hyphenated hex
        /// text, such as "3F-A0-…", for parsing. Codes therefore differ on every run.
        /// Dictionary.Add throws if the same text ever appears twice.
        /// </summary>
        private void LockCommandInitialize()
        {
            CommandLock = new Dictionary<IlutonLockControllerCommand, byte[]>();
            CommandLockParse = new Dictionary<string, IlutonLockControllerCommand>();
            foreach (IlutonLockControllerCommand command in Enum.GetValues(typeof(IlutonLockControllerCommand)))
            {
                Guid code;
                do
                {
                    code = Guid.NewGuid();
                } while (CommandLock.ContainsValue(code.ToByteArray()));
                CommandLock.Add(command, Guid.NewGuid().ToByteArray());
                CommandLockParse.Add(BitConverter.ToString(CommandLock[command]), command);
            }
        }
        /// <summary>
        /// Same scheme for unlock commands. Credential_Provider_Release calls it again, so the
        /// credential provider gets fresh codes after each lock session.
        /// </summary>
        private void UnlockCommandInitialize()
        {
            CommandUnlock = new Dictionary<IlutonUnlockControllerCommand, byte[]>();
            CommandUnlockParse = new Dictionary<string, IlutonUnlockControllerCommand>();
            foreach (IlutonUnlockControllerCommand command in Enum.GetValues(typeof(IlutonUnlockControllerCommand)))
            {
                Guid code;
                do
                {
                    code = Guid.NewGuid();
                } while (CommandUnlock.ContainsValue(code.ToByteArray()));
                CommandUnlock.Add(command, code.ToByteArray());
                CommandUnlockParse.Add(BitConverter.ToString(CommandUnlock[command]), command);
            }
        }

        #region Server's Events

        /// <summary>
        /// A false state means the client went away; the server is closed and reopened so a new
        /// client can connect.
        /// </summary>
        private void LockServer_ConnectionChanged(bool state)
        {
            logger.Info(string.Format("LockServer_ConnectionChanged {0}", state));
            if (!state)
            {
                lockServer.Close();
                StartLockServer();
            }
        }
        /// <summary>
        /// Same reconnect rule as the lock pipe.
        /// </summary>
        private void UnlockServer_ConnectionChanged(bool state)
        {
            string isLock = (state ? "Lock" : "Unlock");
            logger.Info(string.Format("UnlockServer_ConnectionChanged {0} - {1}", state, isLock));
            if (!state)
            {
                unlockServer.Close();
                StartUnlockServer();
            }
        }
        /// <summary>
        /// A message is a sequence of frames: the command's code first, then each payload in order.
        /// If the pipe is missing or disconnected, the message is dropped and logged.
        /// </summary>
        private void UnlockServerSend(IlutonUnlockControllerCommand command, params byte[][] datas)
        {
            if (unlockServer?.IsConnected == true)
            {
                List<byte[]> message = new List<byte[]>();
                message.Add(CommandUnlock[command]);
                if (datas != null) message.AddRange(datas);
                if (!unlockServer.Send(message.ToArray()))
                    logger.Error(string.Format("UnlockServer filed to send {0}", command));
            }
            else
            {
                logger.Error(string.Format("UnlockServer send {0} but server is null or not connected", command));
            }
        }

        /// <summary>
        /// Same framing as UnlockServerSend, but a missing or disconnected pipe drops the message
        /// without logging.
        /// </summary>
        private void LockServerSend(IlutonLockControllerCommand command, params byte[][] datas)
        {
            if (lockServer?.IsConnected == true)
            {
                List<byte[]> message = new List<byte[]>();
                message.Add(CommandLock[command]);
                if (datas != null) message.AddRange(datas);
                if (!lockServer.Send(message.ToArray()))
                    logger.Error(string.Format("LockServer filed to send {0}", command));
            }
        }

        /// <summary>
        /// If opening under the stored name fails, the method picks a new GUID name, stores it, and
        /// retries by recursion until Open succeeds. It does nothing after Stop has nulled the
        /// server.
        /// </summary>
        private void StartUnlockServer()
        {
            if (unlockServer == null) return;
            if (!unlockServer.Open(IlutonConfiguare.UnlockControllerAddress, "Unlock"))
            {
                IlutonConfiguare.UnlockControllerAddress = Guid.NewGuid().ToString();
                StartUnlockServer();
            }
        }

        private void StartLockServer()
        {
            if (lockServer == null) return;
            if (!lockServer.Open(IlutonConfiguare.LockControllerAddress, "Lock"))
            {
                IlutonConfiguare.LockControllerAddress = Guid.NewGuid().ToString();
                StartLockServer();
            }
        }

        /// <summary>
        /// Handles requests from the credential-provider pipe. Frame 0 must be a known unlock code.
        /// The remaining frames are checked per command by count and length, and a malformed
        /// request is logged and ignored.
        /// </summary>
        private void UnlockServer_DataReceived(byte[][] datas)
        {
            try
            {
                if (datas == null || datas.Length == 0 || !CommandUnlockParse.ContainsKey(BitConverter.ToString(datas[0])))
                {
                    logger.Error("Not handler " + BitConverter.ToString(datas[0]));
                    return;
                }
                var command = CommandUnlockParse[BitConverter.ToString(datas[0])];
                string sidSelected = "";
                string temp;

                ulong tagId;
                switch (command)
                {
                    case IlutonUnlockControllerCommand.Update_Configuare_Tag:
                        UpdateConfiguareTag();
                        break;


                    // The lock screen has come up. The judgment history is cleared, the lock
                    // client gets a work-diary id of 0, and sampling stops until
                    // UpdateConfiguareTag or Release restarts the timer.
                    case IlutonUnlockControllerCommand.Credential_Provider_Initialized:
                        ilutonJudgment.Reset();
                        LockServerSend(IlutonLockControllerCommand.SetLogWorkDiary, BitConverter.GetBytes((ulong)0));
                        timerRecord.Stop();
                        isCredentialProviderReady = false;
                        isWorkStationLocked = true;
                        unlockByIluton = false;
                        break;
                    case IlutonUnlockControllerCommand.Credential_Provider_Ready:
                        isCredentialProviderReady = true;

                        break;
                    // The workstation has been unlocked. Unlock codes are regenerated, and the
                    // pipe's SyncConnectData is refilled with the same int-keyed values as the new
                    // CommandUnlock. Sampling then restarts with an empty judgment history.
                    case IlutonUnlockControllerCommand.Credential_Provider_Release:
                        isCredentialProviderReady = false;
                        unlockServer.Close();
                        isWorkStationLocked = false;
                        UnlockCommandInitialize();
                        unlockServer.SyncConnectData.Clear();
                        foreach (var unlockCommand in CommandUnlock)
                        {
                            unlockServer.SyncConnectData.Add((int)unlockCommand.Key, unlockCommand.Value);
                        }
                        timerRecord.Stop();
                        timerRecord.Start();
                        ilutonJudgment.Reset();
                        break;




                    case IlutonUnlockControllerCommand.GetSIDSelected:
                        UnlockServerSend(command, Encryptor.EncodingStringToByteArray(IlutonConfiguare.SIDSelected));
                        break;

                    case IlutonUnlockControllerCommand.GetIlutonUserConfiguare:
                        UnlockServerSend(command, Encryptor.ObjectToByteArray(IlutonConfiguare.GetIlutonUserConfiguare()));
                        break;

                    case IlutonUnlockControllerCommand.GetTagIDSelected:
                        // Expected frames: [code, SID]. The reply echoes the SID with its 8-byte
                        // selected tag id.
                        if (datas.Length != 2)
                        {
                            logger.Error("GetTagIDSelected wrong format");
                            break;
                        }
                        sidSelected = Encryptor.EncodingByteArrayToString(datas[1]);
                        if (!String.IsNullOrEmpty(sidSelected))
                            UnlockServerSend(command, Encryptor.EncodingStringToByteArray(sidSelected), BitConverter.GetBytes(IlutonConfiguare.GetTagIDSelected(sidSelected)));
                        break;

                    // Expected frames: [code, SID, 8-byte tag id], with the id read as a ulong in
                    // BitConverter's byte order.
                    case IlutonUnlockControllerCommand.SetTagSelected:
                        if (datas.Length != 3)
                        {
                            logger.Error("SetTagSelected wrong format");
                            break;
                        }
                        if (datas[2]?.Length != 8)
                        {
                            logger.Error("SetTagSelected tag id wrong format");
                            break;
                        }
                        sidSelected = Encryptor.EncodingByteArrayToString(datas[1]);
                        tagId = BitConverter.ToUInt64(datas[2], 0);
                        if (IlutonConfiguare.SetTagSelected(sidSelected, tagId))
                        {
                            // Clearing readiness makes UnLockHandle wait for the next
                            // Credential_Provider_Ready before using the newly selected tag.
                            isCredentialProviderReady = false;
                            UnlockServerSend(command, Encryptor.EncodingStringToByteArray(sidSelected), BitConverter.GetBytes(tagId));
                            IlutonConfiguare.SIDSelected = sidSelected;
                            UpdateConfiguareTag();
                        }
                        break;



                    // The stored password is cleared only when the reported SID is the selected
                    // one; other SIDs are left as they are.
                    case IlutonUnlockControllerCommand.UnlockFailed:
                        if (datas.Length != 2)
                        {
                            logger.Error("UnlockFailed wrong format");
                            break;
                        }
                        temp = Encryptor.EncodingByteArrayToString(datas[1]);
                        if (!string.IsNullOrEmpty(temp) && temp.Equals(IlutonConfiguare.SIDSelected))
                            IlutonConfiguare.SetPasswordUser(temp, "");
                        break;
                    case IlutonUnlockControllerCommand.UnlockSuccessfully:
                        if (datas.Length != 2)
                        {
                            logger.Error("UnlockSuccessfully wrong format");
                            break;
                        }
                        Task.Run(() =>
                        {
                            this.CSVLogger.AddInfo(DateTime.Now, "Unlock");
                        });
                        temp = Encryptor.EncodingByteArrayToString(datas[1]);

                        // An unlock counts as done by this controller only if the reported SID
                        // matches sidUnlock; an empty SID gives false.
                        unlockByIluton = !String.IsNullOrEmpty(temp) && temp.Equals(sidUnlock);
                        logger.Info("Unlock success: unlockbyilyton: " + (unlockByIluton ? "true" : "false"));
                        LockServerSend(IlutonLockControllerCommand.SetLogWorkDiary, BitConverter.GetBytes((ulong)idUnlock));
                        break;
                    case IlutonUnlockControllerCommand.SetWindowUser:
                        if (datas.Length != 2)
                        {
                            logger.Error("SetWindowUser wrong format");
                            break;
                        }
                        // The payload "SID:password" is split at the first colon only, so
                        // "sid:a:b" gives ["sid", "a:b"]. An empty side is dropped, so "sid:"
                        // gives one part and nothing is stored.
                        var credential = Encryptor.EncodingByteArrayToString(datas[1]).Split(new[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (credential != null && credential.Length == 2 && RegexContanst.SID.IsMatch(credential[0]))
                        {
                            IlutonConfiguare.SetPasswordUser(credential[0], credential[1]);
                        }

                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }


        /// <summary>
        /// Handles requests from the lock-side pipe, using the same frame-0 lookup as the unlock
        /// side. Most commands answer with the same command code followed by the requested data.
        /// </summary>
        private void LockServer_DataReceived(byte[][] datas)
        {
            try
            {

                if (datas == null || datas.Length == 0 || !CommandLockParse.ContainsKey(BitConverter.ToString(datas[0])))
                {
                    logger.Error("Not handler " + BitConverter.ToString(datas[0]));
                    return;
                }
                var command = CommandLockParse[BitConverter.ToString(datas[0])];
                string sid = "";
                int time;
                long tagid;
                string pass;
                List<IlutonTagLicense> configList;
                string userName;
                byte value;
                switch (command)
                {
                    case IlutonLockControllerCommand.Update_Judgment_Parameters:
                        ilutonJudgment.UpdateParameter();
                        break;
                    case IlutonLockControllerCommand.Get_Device_State:
                        // The reply is a bare state command with no payload, chosen from the last
                        // DeviceWorkingChanged value.
                        LockServerSend((isDeviceWorking ? IlutonLockControllerCommand.Device_On_Working_State : IlutonLockControllerCommand.Device_Stop_Working_State));
                        break;

                    case IlutonLockControllerCommand.GetUnlockDistance:
                        LockServerSend(command, BitConverter.GetBytes(ilutonJudgment.UnlockDistance));
                        break;
                    case IlutonLockControllerCommand.SetUnlockDistance:
                        if (datas.Length != 2)
                        {
                            logger.Error("SetUnlockDistance wrong format");
                            break;
                        }
                        // Frame 1 is read as an 8-byte double. The value read back from the
                        // judgment is echoed, so the client sees what was actually stored.
                        ilutonJudgment.UnlockDistance = BitConverter.ToDouble(datas[1], 0);
                        LockServerSend(command, BitConverter.GetBytes(ilutonJudgment.UnlockDistance));
                        break;
                    case IlutonLockControllerCommand.GetTimeToLock:


                        // The setting is sent as a single byte, so only values 0–255 arrive
                        // unchanged.
                        time = IlutonConfiguare.GetLockTimeSetting();
                        logger.Info(string.Format("Lock time is taken from settings: {0}", time));
                        LockServerSend(command, new[] { (byte)time });
                        break;
                    case IlutonLockControllerCommand.SetTimeToLock:
                        if (datas.Length != 2)
                        {
                            logger.Error("SetTimeToLock wrong format");
                            break;
                        }
                        // Only the first two bytes of frame 1 are read, as an Int16. The reply is
                        // sent only if IlutonConfiguare accepts the value.
                        time = BitConverter.ToInt16(datas[1], 0);
                        if (IlutonConfiguare.SetLockTimeSetting(time))
                        {
                            LockServerSend(command, new byte[] { (byte)time });
                        }
                        break;


                    case IlutonLockControllerCommand.GetSIDSelected:
                        LockServerSend(command, Encryptor.EncodingStringToByteArray(IlutonConfiguare.SIDSelected));
                        break;
                    case IlutonLockControllerCommand.GetIlutonUserConfiguare:
                        LockServerSend(command, Encryptor.ObjectToByteArray(IlutonConfiguare.GetIlutonUserConfiguare()));
                        break;
                    case IlutonLockControllerCommand.GetIlutonTagConfiguare:
                        if (datas.Length != 2)
                        {
                            logger.Error("GetIlutonTagConfiguare wrong format");
                            break;
                        }
                        sid = Encryptor.EncodingByteArrayToString(datas[1]);
                        if (String.IsNullOrEmpty(sid))
                        {
                            logger.Error("GetIlutonTagConfiguare sid empty");
                            break;
                        }
                        LockServerSend(command, Encryptor.EncodingStringToByteArray(sid), Encryptor.ObjectToByteArray(IlutonConfiguare.GetIlutonTagConfiguare(sid)));
                        break;
                    case IlutonLockControllerCommand.GetTagIDSelected:
                        if (datas.Length != 2)
                        {
                            logger.Error("GetTagIDSelected wrong format");
                            break;
                        }
                        sid = Encryptor.EncodingByteArrayToString(datas[1]);
                        if (String.IsNullOrEmpty(sid))
                        {
                            logger.Error("GetTagIDSelected sid empty");
                            break;
                        }
                        LockServerSend(command, Encryptor.EncodingStringToByteArray(sid), BitConverter.GetBytes(IlutonConfiguare.GetTagIDSelected(sid)));
                        break;

                    case IlutonLockControllerCommand.GetTagIDMain:
                        if (datas.Length != 2)
                        {
                            logger.Error("GetTagIDMain wrong format");
                            break;
                        }
                        sid = Encryptor.EncodingByteArrayToString(datas[1]);
                        if (String.IsNullOrEmpty(sid))
                        {
                            logger.Error("GetTagIDMain sid empty");
                            break;
                        }
                        LockServerSend(command, Encryptor.EncodingStringToByteArray(sid), BitConverter.GetBytes(IlutonConfiguare.GetTagIDMain(sid)));
                        break;
                    case IlutonLockControllerCommand.GetIlutonTag:
                        if (datas.Length != 2)
                        {
                            logger.Error("GetIlutonTag wrong format");
                            break;
                        }
                        // Frame 1 is read as an Int64 tag id and echoed ahead of the serialized
                        // license.
                        tagid = BitConverter.ToInt64(datas[1], 0);
                        IlutonTagLicense tagLicense;
                        if (!IlutonConfiguare.GetIlutonTag(tagid, out tagLicense) || tagLicense == null)
                        {
                            logger.Error(string.Format("Failed to get data tag {0}", tagid));
                            break;
                        }
                        LockServerSend(command, BitConverter.GetBytes(tagid), Encryptor.ObjectToByteArray(tagLicense));
                        break;
                    case IlutonLockControllerCommand.GetListSIDConfig:
                        LockServerSend(command, Encryptor.ObjectToByteArray(IlutonConfiguare.GetListSIDConfig()));
                        break;
                    case IlutonLockControllerCommand.SetWindowUser:
                        if (datas.Length != 3)
                        {
                            logger.Error("SetWindowUser wrong format");
                            break;
                        }
                        sid = Encryptor.EncodingByteArrayToString(datas[1]);
                        // The SID must match RegexContanst.SID before a password is stored for it.
                        if (!RegexContanst.SID.IsMatch(sid))
                        {
                            logger.Error("SID wrong format");
                            break;
                        }
                        pass = Encryptor.EncodingByteArrayToString(datas[2]);

                        if (!IlutonConfiguare.SetPasswordUser(sid, pass))
                        {
                            logger.Error("Failed to SetPasswordUser");
                            break;
                        }

                        LockServerSend(command, Encryptor.EncodingStringToByteArray(sid));
                        // An empty password for the SID being listened to turns auto-unlock off.
                        // Any non-empty password, for any SID, turns it back on.
                        if (string.IsNullOrEmpty(pass))
                        {
                            if (sid.Equals(sidUnlock))
                            {
                                AutoUnlockSetting = false;
                                logger.Info("SetWindowUser: AutoUnlockSetting false");
                            }
                        }
                        else
                        {
                            AutoUnlockSetting = true;
                            logger.Info("SetWindowUser: unlockbyiluton true");
                        }
                        break;
                    case IlutonLockControllerCommand.SetIlutonTagConfiguare:
                        if (datas.Length != 3)
                        {
                            logger.Error("SetIlutonTagConfiguare wrong format");
                            break;
                        }
                        sid = Encryptor.EncodingByteArrayToString(datas[1]);
                        configList = Encryptor.ByteArrayToObject<List<IlutonTagLicense>>(datas[2]);
                        if (!IlutonConfiguare.SetIlutonTagConfiguare(sid, configList))
                        {
                            logger.Error("Failed to SetIlutonTagConfiguare");
                            break;
                        }
                        // When exactly one SID is configured, it becomes both the selected SID and
                        // the unlock SID without a separate SetTagSelected.
                        if (IlutonConfiguare.GetListSIDConfig().Count == 1)
                        {
                            IlutonConfiguare.SIDSelected = sid;
                            sidUnlock = sid;
                        }
                        // The receiver is retuned only when it is not already listening, so an
                        // active session keeps its current tag.
                        if (!receiverController.IsWorking)
                            UpdateConfiguareTag();
                        LockServerSend(command, Encryptor.EncodingStringToByteArray(sid));
                        break;
                    case IlutonLockControllerCommand.DeleteWindowUser:
                        if (datas.Length != 2)
                        {
                            logger.Error("DeleteWindowUser wrong format");
                            break;
                        }
                        userName = Encryptor.EncodingByteArrayToString(datas[1]);
                        if (!IlutonConfiguare.DeleteUserConfiguare(userName))
                        {
                            logger.Error("Failed to DeleteUserConfiguare");
                            break;
                        }
                        LockServerSend(command, Encryptor.EncodingStringToByteArray(userName));
                        // With no selected SID left, or the selected SID equal to the fixed
                        // literal, both unlock modes are turned off, and listening and sampling
                        // stop.
                        if (String.IsNullOrEmpty(IlutonConfiguare.SIDSelected) || IlutonConfiguare.SIDSelected.Equals("S-1-5-21-0-0-0-0000"))
                        {
                            unlockByIluton = false;
                            AutoUnlockSetting = false;
                            receiverController?.StopListen();
                            timerRecord.Stop();
                        }
                        break;
                    case IlutonLockControllerCommand.GetStateLockWorkStation:
                        // Encoded as 0 for unknown, 1 for unlocked and 2 for locked.
                        LockServerSend(IlutonLockControllerCommand.GetStateLockWorkStation, new byte[] { (byte)(isWorkStationLocked == null ? 0 : isWorkStationLocked == false ? 1 : 2) });
                        // When a SID is selected and the state is unknown, or the last unlock did
                        // not come from this controller, the lock client is also told to lock the
                        // workstation.
                        if (!String.IsNullOrEmpty(IlutonConfiguare.SIDSelected) && (isWorkStationLocked == null || !unlockByIluton))
                            LockServerSend(IlutonLockControllerCommand.LockWorkStation);
                        break;
                    case IlutonLockControllerCommand.GetLogonState:
                        if (datas.Length != 2)
                        {
                            logger.Error("GetLogonState wrong format");
                            break;
                        }
                        userName = Encryptor.EncodingByteArrayToString(datas[1]);
                        // Replies 1 when a non-empty password is stored for the user, and 0 when
                        // it is null or empty.
                        value = (byte)((IlutonConfiguare.GetPassword(userName)?.Length ?? 0) == 0 ? 0 : 1);
                        LockServerSend(IlutonLockControllerCommand.GetLogonState, Encryptor.EncodingStringToByteArray(userName), new[] { value });
                        break;
                    case IlutonLockControllerCommand.Locked:
                        // A zero flag logs a lock every time. Any other flag logs only the first
                        // report, until UnLockHandle clears isLocked.
                        if (datas[1][0] == 0)
                        {
                            Task.Run(() =>
                            {
                                this.CSVLogger.AddInfo(DateTime.Now, "Lock");
                            });
                        }
                        else
                        {
                            if (!isLocked)
                            {
                                logger.Info("Lock By Iluton");
                                Task.Run(() =>
                                {
                                    this.CSVLogger.AddInfo(DateTime.Now, "Lock");
                                });
                            }
                            isLocked = true;
                        }
                        break;
                    case IlutonLockControllerCommand.GetPassword:
                        // Refreshes CurrentPassword from sidUnlock just before sending it.
                        GetPasswordString();
                        LockServerSend(IlutonLockControllerCommand.GetPassword, Encryptor.EncodingStringToByteArray(CurrentPassword));
                        break;
                    default:
                        logger.Warn(String.Format("Undefine command {0}", command));
                        break;
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        #endregion




        #region Iluton Signals Handler





        /// <summary>
        /// Looks up the selected SID's tag and points the receiver at it. If the receiver is
        /// already listening with the same key and address, it is left alone. Otherwise the
        /// receiver is restarted, the judgment is reset and the timer is started. Missing SID, tag
        /// id 0 or an unreadable tag stop early without changing anything.
        /// </summary>
        private void UpdateConfiguareTag()
        {
            try
            {
                string sid = IlutonConfiguare.SIDSelected;
                if (String.IsNullOrEmpty(sid))
                {
                    return;
                }
                long tagid = IlutonConfiguare.GetTagIDSelected(sid);
                if (tagid == 0)
                {
                    logger.Warn("No tag is selected");
                    return;
                }

                IlutonTagLicense data;
                if (IlutonConfiguare.GetIlutonTag(tagid, out data))
                {
                    if (this.CSVLogger != null)
                    {
                        this.CSVLogger.Init(data.Name, data.Email);
                    }

                    // The receiver is null after Stop, so it is rebuilt with the same two
                    // handlers.
                    if (receiverController == null)
                    {
                        receiverController = new IlutonReceiverController();
                        receiverController.DeviceWorkingChanged += ReceiverController_DeviceWorkingChanged;
                        receiverController.TagPacketReceived += ReceiverController_TagPacketReceived;
                    }
                    if (receiverController.IsWorking &&
                                data.Key.SequenceEqual(receiverController.EncryptKey)
                                && data.Address.SequenceEqual(receiverController.TagAddress))
                        return;
                    // Records the tag and SID whose packets and stored password drive unlocking.
                    idUnlock = data.TagID;
                    sidUnlock = sid;
                    receiverController.StopListen();
                    receiverController.TagAddress = data.Address;
                    receiverController.EncryptKey = data.Key;
                    // A fresh copy is made without PacketID, so sequence checking starts from the
                    // copy's own value rather than the stored license's.
                    checkingIlutonTag = new IlutonTagLicense() { StartDate = data.StartDate, EndDate = data.EndDate, TagID = data.TagID, Address = data.Address, Key = data.Key };
                    ilutonJudgment.Reset();
                    receiverController.StartListen();
                    timerRecord.Start();
                }
                else
                {
                    logger.Error("Failed to get tag config");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }

        }

        // The record timer and the receiver's packets move the same packet id, one at a time.
        private readonly object recordLock = new object();

        private void TimerRecord_Elapsed(object sender, ElapsedEventArgs e)
        {
            // No tag is checked until UpdateConfiguareTag sets one (and starts the timer again).
            if (checkingIlutonTag == null) return;
            lock (recordLock)
            {
                // Each timeout moves the expected id forward by one, treating it as a lost packet.
                // For example, last id 10 plus two timeouts gives 12, so the next packet is
                // accepted only if its id is 13 or more. NaN marks the missing RSSI.
                checkingIlutonTag.PacketID++;
                AddRecord(checkingIlutonTag.PacketID, double.NaN);
                // The timer is one-shot, so it must be restarted here to keep sampling during a
                // long silence.
                timerRecord.Start();
            }
        }

        private void ReceiverController_TagPacketReceived(IlutonTagPacket packet, int rssi)
        {
            lock (recordLock)
            {
                // The timer is stopped and then restarted under the lock. The timeout is therefore
                // always measured from the latest packet, whether or not the packet is accepted.
                timerRecord.Stop();
                if (CheckValidTagPacket(packet))
                {

                    checkingIlutonTag.PacketID = packet.PacketID;
                    checkingIlutonTag.BatteryConvert = packet.BatteryConvert;
                    // The raw battery reading is scaled by 3.6/1023; for example, 852 gives about
                    // 2.998 V.
                    AddRecord(packet.PacketID, rssi, packet.BatteryConvert * 3.6 / 1023d);
                }
                timerRecord.Start();
            }
        }

        /// <summary>
        /// A packet is accepted only if a tag is being checked, the device id matches that tag, and
        /// the packet id is strictly greater than the last accepted or timed-out id. Repeats and
        /// out-of-order packets fail the last check.
        /// </summary>
        private bool CheckValidTagPacket(IlutonTagPacket packet)
        {

            if (checkingIlutonTag == null)
            {
                logger.Error(string.Format("Receive tag packet id={0}, packet={1} while checking tag is null", packet.DeviceID, packet.PacketID));
                return false;
            }

            if (checkingIlutonTag.TagID != packet.DeviceID)
            {
                logger.Error(string.Format("Checking tag id = {0}, received tag id = {1}", checkingIlutonTag.TagID, packet.DeviceID));
                return false;
            }

            if (checkingIlutonTag.PacketID >= packet.PacketID)
            {
                logger.Error(string.Format("checkingIlutonTag.PacketID = {0}; packet.PacketID = {1}", checkingIlutonTag.PacketID, packet.PacketID));
                return false;
            }
            return true;

        }

        /// <summary>
        /// Packs a 4-byte record: RSSI byte, voltage in millivolts as high and low bytes, and a
        /// locked flag. The record goes to the lock client. While locked, the RSSI is also fed to
        /// the judgment and may trigger an unlock.
        /// </summary>
        private void AddRecord(long id, double rssi, double voltage = -1)
        {
            try
            {
                int dVoltage = -1;
                int isLock = 1;
                byte[] rd = new byte[4];

                if (Double.IsNaN(rssi))
                {
                    logger.Info("Receiving RSSI is timeout");
                    // 255 in the RSSI byte marks a timed-out sample.
                    rd[0] = 255;
                }
                else
                {
                    rd[0] = (byte)rssi;
                }

                // Without a positive voltage, dVoltage stays -1, so both voltage bytes become
                // 0xFF.
                if (voltage > 0)
                {
                    dVoltage = (int)(voltage * 1000);
                }
                // Example: 2.998 V becomes 2998, which is sent as 0x0B then 0xB6.
                rd[1] = (byte)((dVoltage >> 8) & 0xFF);
                rd[2] = (byte)(dVoltage & 0xFF);

                // Only a workstation known to be locked feeds the judgment; the null (unknown) and
                // false states take the other branch.
                if (isWorkStationLocked == true)
                {
                    rd[3] = 0;
                    LockServerSend(IlutonLockControllerCommand.ReceivedPacketInfo, rd);
                    ilutonJudgment.AddRecord(id, rssi);


                    DateTime currentTime = DateTime.Now.Date;
                    // The license is usable from StartDate until less than one day past EndDate
                    // plus 90 days. For example, EndDate 10 days ago gives -80, which passes.
                    double daysLeft = ((TimeSpan)(currentTime - checkingIlutonTag.EndDate.AddDays(90))).TotalDays;
                    double value3 = ((TimeSpan)(currentTime - checkingIlutonTag.StartDate)).TotalDays;
                    if (unlockServer.IsConnected == true && isCredentialProviderReady == true && daysLeft < 1 && value3 >= 0)
                    {
                        UnLockHandle(rssi);
                    }
                }
                else
                {
                    rd[3] = 1;
                    if (lockServer.IsConnected == true)
                    {
                        // When the last unlock came from this controller, or auto-unlock is off,
                        // the lock client gets ReceivedPacketInfo; otherwise it gets
                        // ConnectPollPacket.
                        if (unlockByIluton || (!unlockByIluton && !AutoUnlockSetting))
                        {
                            LockServerSend(IlutonLockControllerCommand.ReceivedPacketInfo, rd);
                        }
                        else
                        {
                            LockServerSend(IlutonLockControllerCommand.ConnectPollPacket, rd);
                        }
                    }
                    if (isLock == 1)
                        return;
                    LockHandle(rssi, voltage);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Repeats the pipe, readiness and license-date checks, then asks the judgment whether to
        /// unlock. A stored password is sent only after UnlockCounterDelay further positive
        /// judgments; for example, with a delay of 2 the third call sends. Without a password, the
        /// credential provider is asked for one instead.
        /// </summary>
        private void UnLockHandle(double rssi)
        {
            DateTime date = DateTime.Now.Date;
            double value = (date - this.checkingIlutonTag.EndDate.AddDays(90.0)).TotalDays;
            double value2 = (date - this.checkingIlutonTag.StartDate).TotalDays;
            if (this.unlockServer.IsConnected == true && this.isCredentialProviderReady == true && value < 1.0 && value2 >= 0.0)
            {
                if (this.ilutonJudgment.AdjudgeUnlock())
                {
                    // A positive unlock judgment cancels any pending lock count and re-arms the
                    // one-time lock logging in the Locked handler.
                    this.LockCount = 0;
                    this.isLocked = false;
                    byte[] password = IlutonConfiguare.GetPassword(this.sidUnlock);
                    if (password != null && password.Length != 0)
                    {
                        logger.Info(string.Format("UnlockCount = {0}, rssi = {1}", this.UnlockCount, rssi));
                        logger.Info(string.Format("ilutonJudgment.UnlockCounterDelay = {0}", this.ilutonJudgment.UnlockCounterDelay));
                        if (this.UnlockCount >= this.ilutonJudgment.UnlockCounterDelay)
                        {
                            string text = Encryptor.DecryptStringFromBytes_Aes(password);
                            byte[] bytes = Encryptor.EncodingStringToByteArray(text);

                            // Readiness is cleared before sending, so later samples cannot send a
                            // second Unlock before the credential provider reports Ready again.
                            // UnlockCount is not reset here; LockHandle zeroes it.
                            this.isCredentialProviderReady = new bool?(false);
                            logger.Info(string.Format("Starting send request to UNLOCK PC ..."));

                            this.UnlockServerSend(IlutonUnlockControllerCommand.Unlock, new byte[][]
                            {
                                bytes
                            });
                            return;
                        }
                        this.UnlockCount++;
                        return;
                    }
                    else
                    {
                        this.isCredentialProviderReady = new bool?(false);
                        this.UnlockServerSend(IlutonUnlockControllerCommand.RequestUpdatePassword, new byte[][]
                        {
                            Encryptor.EncodingStringToByteArray(this.sidUnlock)
                        });
                    }
                }
            }
        }

        /// <summary>
        /// A negative lock judgment after a partial count sends CheckInputLockWorkStation 0 and
        /// zeroes the count. A positive judgment counts up to LockCounterDelay, then sends
        /// CheckInputLockWorkStation 1 and restarts the count. Counting happens only in the same
        /// modes that send ReceivedPacketInfo.
        /// </summary>
        private void LockHandle(double rssi, double voltage)
        {
            bool toLockWindow = ilutonJudgment.AdjudgeLock();
            if (toLockWindow == false)
            {
                if (LockCount > 0)
                {
                    LockCount = 0;
                    LockServerSend(IlutonLockControllerCommand.CheckInputLockWorkStation, new byte[] { 0 });

                }
            }
            if (lockServer.IsConnected == true && (unlockByIluton || (!unlockByIluton && !AutoUnlockSetting)) && toLockWindow)
            {

                // Any lock-side positive judgment discards progress toward an unlock.
                UnlockCount = 0;

                logger.Info(string.Format("LockCount = {0}, rssi = {1}", LockCount, rssi));
                logger.Info(string.Format("ilutonJudgment.LockCounterDelay = {0}", ilutonJudgment.LockCounterDelay));

                if (LockCount >= ilutonJudgment.LockCounterDelay)
                {
                    logger.Info(string.Format("Starting send request to LOCK PC ...."));
                    LockServerSend(IlutonLockControllerCommand.CheckInputLockWorkStation, new byte[] { 1 });
                    logger.Info(String.Format("RSSI: {0}", rssi));
                    if (voltage != -1)
                    {
                        logger.Info(String.Format("Voltage: {0}V", voltage));
                    }
                    LockCount = 0;
                }
                else
                {
                    LockCount++;
                }
            }
        }



        /// <summary>
        /// Stores the receiver's working state and forwards it to the lock client, if one is
        /// connected. Get_Device_State answers later from the stored value.
        /// </summary>
        private void ReceiverController_DeviceWorkingChanged(bool state)
        {
            isDeviceWorking = state;
            if (lockServer.IsConnected == true)
            {
                if (isDeviceWorking)
                {
                    LockServerSend(IlutonLockControllerCommand.Device_On_Working_State);

                }
                else
                {
                    LockServerSend(IlutonLockControllerCommand.Device_Stop_Working_State);

                }
            }
        }

        /// <summary>
        /// Decrypts the stored password for sidUnlock. A null or empty stored value leaves
        /// CurrentPassword empty.
        /// </summary>
        private void GetPasswordString()
        {
            var password = IlutonConfiguare.GetPassword(sidUnlock);
            CurrentPassword = password != null && password.Length != 0 ? Encryptor.DecryptStringFromBytes_Aes(password) : "";
        }

    }


}
