/*
 * Client side of a named-pipe command protocol in which each message is an array of byte arrays
 * whose first element identifies the command. Each command's identifier starts as a random GUID
 * and is replaced by the set the server sends in its connect-time sync; incoming messages are
 * dispatched by looking up the hex text of that first element. One-way commands go through
 * UnlockClientSend, while request methods send and then block up to four seconds on a wait handle
 * that UnlockClient_DataReceived sets when the reply arrives. Unlock signals are passed on only
 * after Ready has been called.
 */
namespace Com.Ixrevio.Iluton
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;

    public class IlutonUnlockController
    {
        private static IlutonLogger logger = IlutonLogger.GetLogger(nameof(IlutonUnlockController));

        private IlutonNamedPipeClient unlockClient = null;

        /// <summary>
        /// Milliseconds each request waits for its reply before returning failure.
        /// </summary>
        private const int TimeOutWait = 4000;

        public IlutonUnlockController()
        {
            IsConnected = false;
            this.isReady = false;

            this.CommandUnlock.Clear();
            this.WaitingEvent.Clear();

            // Every enum member gets an identifier, a wait handle and a reverse-lookup entry, so
            // indexing these maps by any command finds a key.
            foreach (IlutonUnlockControllerCommand command in Enum.GetValues(typeof(IlutonUnlockControllerCommand)))
            {
                Guid guid;
                do
                {
                    guid = Guid.NewGuid();
                } while (this.CommandUnlock.ContainsValue(guid.ToByteArray()));
                this.CommandUnlock.Add(command, guid.ToByteArray());

                this.WaitingEvent.Add(command, new WaitHandleData<byte[][]>());
                // Keyed by BitConverter's hyphenated hex text because byte arrays compare by
                // reference as dictionary keys; bytes 0A 1B, for example, become the key "0A-1B".
                this.CommandUnlockParse.Add(BitConverter.ToString(CommandUnlock[command]), command);
            }

            
            this.unlockClient = new IlutonNamedPipeClient();
            this.unlockClient.DataReceived += this.UnlockClient_DataReceived;
            this.unlockClient.SyncConnectDataReceived += this.UnlockClient_SyncConnectDataReceived;
            this.unlockClient.ConnectionChanged += this.UnlockClient_ConnectionChanged;
        }

        public event Action<string> UnlockSignalReceived = null;


        public bool IsConnected { get; private set; }

        public event Action<bool> ConnectionChanged = null;

        public event Action<string> RequestUpdatePassword = null;


        public bool Open()
        {
            try
            {
                var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                // Opens the view matching the OS bitness, so a 32-bit process on 64-bit Windows
                // reads the 64-bit hive rather than the redirected one.
                var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey(@"SOFTWARE\ILUTon");
                if (key == null)
                    return false;
                string name = key.GetValue("{714DE737-180A-4549-872D-65665F4E69A7}") as string;
                key.Close();
                // The stored string is passed to the pipe client's Open; a missing or empty value
                // returns false without trying.
                return string.IsNullOrEmpty(name) ? false : this.unlockClient.Open(name);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return false;
            }
        }

        public void Close()
        {
            this.unlockClient.Close();
        }

        /// <summary>
        /// Current wire identifier of each command; overwritten by the server's sync.
        /// </summary>
        private Dictionary<IlutonUnlockControllerCommand, byte[]> CommandUnlock = new Dictionary<IlutonUnlockControllerCommand, byte[]>();
        /// <summary>
        /// Reverse of CommandUnlock by hex text; it has to be rebuilt whenever an identifier
        /// changes, as the sync handler does.
        /// </summary>
        private Dictionary<string, IlutonUnlockControllerCommand> CommandUnlockParse = new Dictionary<string, IlutonUnlockControllerCommand>();

        /// <summary>
        /// One reusable handle per request command; the receive handler fills it and the requesting
        /// method waits on it.
        /// </summary>
        private Dictionary<IlutonUnlockControllerCommand, WaitHandleData<byte[][]>> WaitingEvent = new Dictionary<IlutonUnlockControllerCommand, WaitHandleData<byte[][]>>();

        /// <summary>
        /// Tag-ID replies are matched by SID, so requests for different SIDs each wait on their own
        /// handle; entries are added on first request and never removed.
        /// </summary>
        private Dictionary<string, WaitHandleData<UInt64>> WaitingEventTagIDSelected = new Dictionary<string, WaitHandleData<UInt64>>();

        private void UnlockClient_ConnectionChanged(bool state)
        {
            IsConnected = state;
            if (state)
            {
                // Sent before subscribers are told, so their handlers run after the announcement
                // has gone out.
                UnlockClientSend(IlutonUnlockControllerCommand.Credential_Provider_Initialized);
            }

            this.ConnectionChanged?.Invoke(state);
        }

        private bool isReady = false;

        private bool UnlockClientSend(IlutonUnlockControllerCommand command, params byte[][] datas)
        {
            // The null-conditional comparison treats a missing client the same as a disconnected
            // one.
            if (this.unlockClient?.IsConnected == true)
            {
                List <byte[]> sends = new List<byte[]>();

                // The identifier always goes first, followed by the payload arrays in the order
                // given.
                sends.Add(this.CommandUnlock[command]);
                if(datas != null)
                    sends.AddRange(datas);

                return this.unlockClient.Send(sends.ToArray());
            }
            else
            {
                logger.Error($"UnlockServer send {command} but"
                    + " server is null or not connected");
                return false;
            }
        }

        public void Ready()
        {
            // Set before sending, so an Unlock arriving right after the send is not discarded; it
            // stays set even if the send fails.
            this.isReady = true;
            if (!this.UnlockClientSend(IlutonUnlockControllerCommand.Credential_Provider_Ready))
            {
                logger.Error("Failed to send IlutonUnlockControllerCommand.Credential_Provider_Ready");
            }
        }

        public void Release()
        {
            this.UnlockClientSend(IlutonUnlockControllerCommand.Credential_Provider_Release);
            // Sent while the pipe is still open; its result is not checked before closing.
            this.unlockClient.Close();
        }

        public bool UpdateTagConfiguare()
        {
            return this.UnlockClientSend(IlutonUnlockControllerCommand.Update_Configuare_Tag);
        }

        private bool UnlockClient_SyncConnectDataReceived(Dictionary<int, byte[]> data)
        {
            // Exactly one identifier per enum member is required, keyed by the member's integer
            // value; with a four-member enum, a sync of three or five entries is rejected.
            if (data == null 
                || (data.Count != this.CommandUnlock.Count))
            {
                logger.Error("SyncConnectData's length is not enough");
                return false;
            }
            try
            {
                Dictionary<IlutonUnlockControllerCommand, byte[]> receivedCommands = new Dictionary<IlutonUnlockControllerCommand, byte[]>();
                foreach (IlutonUnlockControllerCommand key in this.CommandUnlock.Keys)
                {
                    var id = (int)key;
                    if (!data.ContainsKey(id))
                    {
                        logger.Error($"SyncConnectData dose not contain {key}");
                        return false;
                    }
                    receivedCommands.Add(key, data[id]);
                }

                // Cleared only after every key has been checked, so a sync rejected above leaves
                // the old identifiers in force.
                this.CommandUnlockParse.Clear();
                foreach (var command in receivedCommands.Keys)
                {
                    // Cloned so later changes to the received buffers cannot alter the stored
                    // identifier.
                    this.CommandUnlock[command] = (byte[])receivedCommands[command].Clone();
                    this.CommandUnlockParse.Add(BitConverter.ToString(CommandUnlock[command]), command);

                }

                return true;

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return false;
            }
        }

        private void UnlockClient_DataReceived(byte[][] datas)
        {
            // Messages whose first element matches no current identifier, including ones replaced
            // by a sync, are logged and dropped.
            if (datas == null
                || datas.Length == 0
                || !CommandUnlockParse.ContainsKey(BitConverter.ToString(datas[0])))
            {
                logger.Error("Not handler " + (datas != null && datas.Length != 0 ? BitConverter.ToString(datas[0]) : ""));
                return;
            }
            var command = CommandUnlockParse[BitConverter.ToString(datas[0])];
            switch (command)
            {
                case IlutonUnlockControllerCommand.Unlock:
                    {
                        // Unlocks before Ready are dropped without logging.
                        if (!this.isReady)
                            return;
                        if (datas.Length != 2)
                        {
                            logger.Error("Unlock wrong format");
                            return;
                        }
                        logger.Info("Unlock By ILuton");

                        this.UnlockSignalReceived?.Invoke(Encryptor.EncodingByteArrayToString(datas[1]));
                        break;
                    }
                case IlutonUnlockControllerCommand.GetIlutonUserConfiguare:
                case IlutonUnlockControllerCommand.GetSIDSelected:
                    {
                        if (datas.Length != 2)
                        {
                            logger.Error($"{command} wrong format");
                            return;
                        }
                        // Wrapped as one element, which is what UnlockClientRequest's length check
                        // expects.
                        this.WaitingEvent[command].Set(new byte[][] { datas[1]});
                        break;
                    }
                case IlutonUnlockControllerCommand.SetTagSelected:
                    {
                        if (datas.Length != 3)
                        {
                            logger.Error($"{command} wrong format");
                            return;
                        }
                        this.WaitingEvent[command].Set(new byte[][] { datas[1], datas[2] });
                        break;
                    }
                case IlutonUnlockControllerCommand.GetTagIDSelected:
                    {
                        if (datas.Length != 3)
                        {
                            logger.Error("GetTagIDSelected wrong format");
                            return;
                        }

                        // BitConverter.ToUInt64 needs exactly eight bytes; a null element also
                        // lands here, since null differs from 8.
                        if(datas[2]?.Length != 8)
                        {
                            logger.Error("SetTagSelected tag id wrong format");
                            return;
                        }

                        string sid = Encryptor.EncodingByteArrayToString(datas[1]);
                        // Replies for a SID no caller has asked about are ignored.
                        if (this.WaitingEventTagIDSelected.ContainsKey(sid))
                            this.WaitingEventTagIDSelected[sid].Set(BitConverter.ToUInt64(datas[2], 0));
                        break;
                    }
                case IlutonUnlockControllerCommand.RequestUpdatePassword:
                    {
                        if (datas.Length != 2)
                        {
                            logger.Error("RequestUpdatePassword wrong format");
                            return;
                        }

                        this.RequestUpdatePassword?.Invoke(Encryptor.EncodingByteArrayToString(datas[1]));

                        break;
                    }
                default:
                    logger.Error($"Undefine command = {command}");
                    break;
            }
        }
        private byte[] UnlockClientRequest(IlutonUnlockControllerCommand command, params byte[][] datas)
        {
            if (!this.UnlockClientSend(command, datas))
            {
                logger.Error($"Failed to send {command}");
                return null;
            }

            byte[][] result;
            // Returns null after TimeOutWait ms without a reply, the same result as a send
            // failure.
            if (!WaitingEvent[command].WaitOne(TimeOutWait, out result))
            {
                logger.Error($"Failed to wait {command}");
                return null;
            }

            // The receive handler wraps each reply for these commands as one element, so any other
            // length is unexpected.
            if (result == null || result.Length != 1)
            {
                logger.Error($"Response {command} is empty");
                return null;
            }

            return result[0];
        }

        public bool GetSIDSelected(out string sid)
        {
            sid = "";
            byte[] result = UnlockClientRequest(IlutonUnlockControllerCommand.GetSIDSelected);
            // Null and empty replies both count as failure, leaving sid empty.
            if((result?.Length ?? 0) == 0)
                return false;

            sid = Encryptor.EncodingByteArrayToString(result);

            if (sid == null)
                sid = "";

            // sid keeps the decoded text even when it fails the pattern and false is returned.
            return RegexContanst.SID.IsMatch(sid);
        }

        public bool GetIlutonUserConfiguare(out Dictionary<string, Dictionary<UInt64, string>> config)
        {
            // Starts empty so callers still hold a usable object when the request fails.
            config = new Dictionary<string, Dictionary<ulong, string>>();
            byte[] result = UnlockClientRequest(IlutonUnlockControllerCommand.GetIlutonUserConfiguare);
            if ((result?.Length ?? 0) == 0)
                return false;

            config = Encryptor.ByteArrayToObject< Dictionary<string, Dictionary<UInt64, string>>> (result);
            return true;

        }

        public bool GetTagIDSelected(string sid, out UInt64 id)
        {
            id = 0;
            // Registered before sending so a reply arriving before WaitOne still finds a handle to
            // set.
            if (!this.WaitingEventTagIDSelected.ContainsKey(sid))
                this.WaitingEventTagIDSelected.Add(sid, new WaitHandleData<UInt64>());

            // The && skips the wait when the send fails, leaving id at 0.
            return this.UnlockClientSend(IlutonUnlockControllerCommand.GetTagIDSelected,
                Encryptor.EncodingStringToByteArray(sid))
                && this.WaitingEventTagIDSelected[sid].WaitOne(TimeOutWait, out id);
        }

        public bool SetTagSelected(string sid, UInt64 id)
        {
            // The id goes as BitConverter.GetBytes, eight bytes in machine order, matching the
            // ToUInt64 decode of the reply; id 1 on a little-endian machine is 01 then seven zero
            // bytes.
            if (!this.UnlockClientSend(IlutonUnlockControllerCommand.SetTagSelected,
                Encryptor.EncodingStringToByteArray(sid),
                BitConverter.GetBytes(id)))
            {
                logger.Error("Failed to send IlutonUnlockControllerCommand.SetTagSelected");
                return false;
            }

            byte[][] result;
            if (!WaitingEvent[IlutonUnlockControllerCommand.SetTagSelected].WaitOne(TimeOutWait, out result))
            {
                logger.Error($"Failed to wait {IlutonUnlockControllerCommand.SetTagSelected}");
                return false;
            }

            // The reply must echo both the SID and the id that were sent.
            if (result.Length != 2)
            {
                logger.Error($"Data result count = {result.Length}");
                return false;
            }

            if (result[1]?.Length != 8)
            {
                logger.Error("SetTagSelected tag id wrong format");
                return false;
            }

            string sidResult = Encryptor.EncodingByteArrayToString(result[0]);
            UInt64 idResult = BitConverter.ToUInt64(result[1], 0);

            // Ordinal comparison; an echo of another SID counts as failure.
            return sid.Equals(sidResult)
                && idResult == id;
        }

        public bool ReportWrongPassword(string sid)
        {
            return this.UnlockClientSend(IlutonUnlockControllerCommand.UnlockFailed,
                Encryptor.EncodingStringToByteArray(sid));
        }

        public bool ReportUnlockSuccess(string sid)
        {
            return this.UnlockClientSend(IlutonUnlockControllerCommand.UnlockSuccessfully,
                Encryptor.EncodingStringToByteArray(sid));
        }

        public bool UpdatePassword(string sid, string password)
        {
            // SID and password are joined by a colon into one payload element.
            return this.UnlockClientSend(IlutonUnlockControllerCommand.SetWindowUser,
                Encryptor.EncodingStringToByteArray(sid + ":" + password));
        }
    }
}
