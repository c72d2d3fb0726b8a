/*
 * Hosts a single-instance named pipe and runs the server side of the key exchange and dictionary
 * check that the client class mirrors, then exchanges RSA-encrypted lists of byte arrays. Open
 * starts an asynchronous wait. WaitForConnectionCallBack sends the plain public modulus and arms a
 * read with state 2, and EndReadCallBack then moves through states 2 (client key), 1 (dictionary
 * echo) and 0 (data). The client must send back the SyncConnectData given to the constructor
 * unchanged before ConnectState turns true and Send can proceed. Any failure in a callback closes
 * the pipe, and Open must be called again to accept another client.
 */
namespace Com.Ixrevio.Iluton
{
    using System;
    using System.Collections.Generic;
    using System.IO.Pipes;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.Threading;

    public class IlutonNamedPipeServer
    {
        static IlutonLogger logger = IlutonLogger.GetLogger(typeof(IlutonNamedPipeServer).Name);

        /// <summary>
        /// Sent to the client during the handshake and compared with its echo; the constructor
        /// rejects null.
        /// </summary>
        public Dictionary<int, byte[]> SyncConnectData;

        public event Action<byte[][]> DataReceived;
        public event Action<bool> ConnectionChanged;

        private NamedPipeServerStream namedPipeServer;
        /// <summary>
        /// Own 1024-bit key pair, made anew for each connection; its modulus is sent first, in the
        /// clear.
        /// </summary>
        private RSACryptoServiceProvider rsaRead;
        /// <summary>
        /// Built from the modulus the client sends back, encrypted, during the handshake.
        /// </summary>
        private RSACryptoServiceProvider rsaWrite;
        private int writeEncryptSize;
        private int readDecryptSize;

        /// <summary>
        /// Stays at zero until the echoed dictionary matches; after that it allows one data write
        /// at a time, as in the client.
        /// </summary>
        private SemaphoreSlim SendSemaphore = new SemaphoreSlim(0, 1);

        private bool isConnecting = false;
        private bool connectState = false;

        private byte[] readBuffer = new byte[1024 * 100];
        private byte[] writeBuffer = new byte[1024 * 100];

        /// <summary>
        /// Set by Close so that a pending connection wait that completes afterwards is ignored;
        /// Open clears it again.
        /// </summary>
        private bool IsClosed = false;

        /// <summary>
        /// null = isConnecting, false = Closed
        /// </summary>
        public bool? IsConnected => isConnecting ? (bool?)null : (namedPipeServer?.IsConnected ?? false);
        /// <summary>
        /// Follows the same rules as the client's setter but has no catch, so an exception thrown
        /// by a ConnectionChanged handler passes to whoever set the value.
        /// </summary>
        public bool ConnectState
        {
            set
            {
                if (connectState != value)
                {
                    isConnecting = false;
                    connectState = value;
                    ConnectionChanged?.Invoke(connectState);
                }
                else
                {
                    if (isConnecting)
                    {
                        isConnecting = false;
                        ConnectionChanged?.Invoke(connectState);
                    }
                }
            }
        }

        public IlutonNamedPipeServer(Dictionary<int, byte[]> syncData)
        {
            if (syncData == null)
            {
                logger.Error("syncData parameter is null");
                throw new ArgumentNullException();
            }
            SyncConnectData = syncData;
        }

        /// <summary>
        /// Does nothing and returns true unless IsConnected is false. Allows one pipe instance in
        /// message mode, gives Users and System full control, and sizes the in and out buffers from
        /// the 100 KiB buffers. Returns at once, and WaitForConnectionCallBack handles the
        /// connection. serverType is used only in the log.
        /// </summary>
        public bool Open(string name, string serverType)
        {
            try
            {
                if (IsConnected == false)
                {
                    isConnecting = true;
                    IsClosed = false;
                    PipeSecurity pipeSecurity = new PipeSecurity();
                    pipeSecurity.AddAccessRule(new PipeAccessRule("Users", PipeAccessRights.FullControl, AccessControlType.Allow));
                    pipeSecurity.AddAccessRule(new PipeAccessRule("System", PipeAccessRights.FullControl, AccessControlType.Allow));

                    namedPipeServer = new NamedPipeServerStream
                    (
                        name,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous,
                        readBuffer.Length,
                        writeBuffer.Length,
                        pipeSecurity
                    );

                    logger.Info(serverType + " Server waiting for a connection... ");
                    namedPipeServer.BeginWaitForConnection(WaitForConnectionCallBack, null);
                    return true;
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
        /// Sets IsClosed before anything else so a connection callback still in flight stops.
        /// Disconnects a connected client, closes and disposes the stream, and clears the field
        /// even if that fails. With no pipe it returns before setting ConnectState, so no event is
        /// raised.
        /// </summary>
        public void Close()
        {
            IsClosed = true;
            if (namedPipeServer == null)
                return;
            try
            {
                if (namedPipeServer.IsConnected)
                    namedPipeServer.Disconnect();
                namedPipeServer.Close();
                namedPipeServer.Dispose();
                logger.Info("Server is closed");
            }
            catch(Exception e)
            {
                logger.Error(e.ToString());
            }
            finally
            {
                namedPipeServer = null;
            }
            ConnectState = false;
        }

        /// <summary>
        /// Same contract as the client's Send: returns false when the connection is not fully up or
        /// when the previous data write has not finished within 500 ms, and any exception closes
        /// the pipe.
        /// </summary>
        public bool Send(params byte[][] datas)
        {
            if (IsConnected != true)
            {
                logger.Warn("Pendding Send data, NamedPipe is not connected");
                return false;
            }

            if (!SendSemaphore.Wait(500))
            {
                logger.Error("Failed to wait SendSemaphore");
                return false;
            }

            try
            {
                byte[] writeData = WriteEncrypt(datas);
                namedPipeServer.BeginWrite(writeData, 0, writeData.Length, EndWriteCallBack, 0);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ends the wait, creates a fresh key pair and sends its modulus encoded but not encrypted,
        /// since the client has no key yet. The write carries state 1, which EndWriteCallBack
        /// treats as needing no action; the read carries state 2 to receive the client's encrypted
        /// modulus.
        /// </summary>
        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            try
            {
                if (namedPipeServer == null || IsClosed)
                    return;

                logger.Info("A client has connected ");
                namedPipeServer.EndWaitForConnection(result);

                rsaRead = new RSACryptoServiceProvider(1024);
                readDecryptSize = rsaRead.KeySize / 8;

                byte[] sendPubKey = Encryptor.EncodeBufferNamedPipe(
                    rsaRead.ExportParameters(false).Modulus
                );
                namedPipeServer.BeginWrite(sendPubKey, 0, sendPubKey.Length, EndWriteCallBack, 1);
                namedPipeServer.BeginRead(readBuffer, 0, readBuffer.Length, EndReadCallBack, 2);
            }
            catch(Exception e)
            {
                logger.Error(e.ToString());
                Close();
            }
        }

        /// <summary>
        /// Only data writes (state 0) give back the send slot; handshake writes complete with no
        /// effect except error handling.
        /// </summary>
        private void EndWriteCallBack(IAsyncResult result)
        {
            if (namedPipeServer == null)
                return;
            try
            {
                namedPipeServer.EndWrite(result);

                int writeState = 0;
                if (result.AsyncState is int writeStateOut)
                {
                    writeState = writeStateOut;
                }

                if (writeState == 0)
                {
                    if (SendSemaphore.CurrentCount == 0)
                        SendSemaphore.Release();
                }
            }
            catch(Exception e)
            {
                logger.Error(e.ToString());
                Close();
            }
        }

        /// <summary>
        /// Dispatches a completed read by its state: 2 is the client's modulus, 1 is the echoed
        /// dictionary, 0 is data. Unlike the client, this class runs DataReceived on the callback
        /// thread before the next read is armed, so a slow handler delays the following message,
        /// and the handler also receives empty results. A read of zero bytes closes the pipe.
        /// </summary>
        private void EndReadCallBack(IAsyncResult result)
        {
            if (namedPipeServer?.IsConnected ?? false)
            {
                try
                {
                    if (!namedPipeServer.IsConnected)
                    {
                        Close();
                        return;
                    }
                    int read = namedPipeServer.EndRead(result);
                    if (read <= 0)
                    {
                        Close();
                        return;
                    }

                    int readState = 0;
                    if (result.AsyncState is int readStateOut)
                    {
                        readState = readStateOut;
                    }

                    if (readState == 2)
                    {
                        byte[] readData = new byte[read];
                        Array.Copy(readBuffer, 0, readData, 0, read);
                        SetupPublicKeyClient(readData);
                    }
                    else if (readState == 1)
                    {
                        byte[] readData = new byte[read];
                        Array.Copy(readBuffer, 0, readData, 0, read);
                        CheckingSyncConnectData(readData);
                    }
                    else if (readState == 0)
                    {
                        byte[] readData = new byte[read];
                        Array.Copy(readBuffer, 0, readData, 0, read);
                        byte[][] buffer = ReadDecrypt(readData);

                        DataReceived?.Invoke(buffer);

                        if (namedPipeServer.IsConnected)
                            namedPipeServer.BeginRead(readBuffer, 0, readBuffer.Length, EndReadCallBack, 0);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e.ToString());
                    Close();
                }
            }
            else
            {
                // The client is gone: end and free this pipe, so the next Open can create the
                // single instance again.
                Close();
            }
        }

        /// <summary>
        /// Decrypts the client's modulus with the own key and makes the write key from it; exactly
        /// one array is required. Then the dictionary is serialized, encrypted and sent, and a read
        /// with state 1 waits for the echo. The method has no catch of its own, so exceptions reach
        /// EndReadCallBack, which logs them and closes the pipe.
        /// </summary>
        private void SetupPublicKeyClient(byte[] pubKey)
        {
            byte[][] bytes = ReadDecrypt(pubKey);
            if (bytes.Length != 1)
            {
                Close();
                return;
            }

            rsaWrite = new RSACryptoServiceProvider();
            RSAParameters para = new RSAParameters
            {
                Exponent = new byte[] { 1, 0, 1 },
                Modulus = bytes[0]
            };

            rsaWrite.ImportParameters(para);
            writeEncryptSize = (rsaWrite.KeySize - 384) / 8;

            byte[] sendData = WriteEncrypt(Encryptor.ObjectToByteArray(this.SyncConnectData));
            namedPipeServer.BeginWrite(sendData, 0, sendData.Length, EndWriteCallBack, 1);
            namedPipeServer.BeginRead(readBuffer, 0, readBuffer.Length, EndReadCallBack, 1);
        }

        /// <summary>
        /// Accepts the echo only if it has the same number of entries and every key of
        /// SyncConnectData maps to a byte-for-byte equal value. With {1: [10, 20]}, an echo of {1:
        /// [10, 20]} passes, while {1: [10, 21]} or one extra key closes the pipe.
        /// </summary>
        private void CheckingSyncConnectData(byte[] syncConnect)
        {
            byte[][] data = ReadDecrypt(syncConnect);
            if (data.Length != 1)
            {
                logger.Error($"CheckingSyncConnectDataCount = {data.Length}");
                Close();
                return;
            }

            Dictionary<int, byte[]> checkingSyncConnectData = Encryptor.ByteArrayToObject<Dictionary<int, byte[]>>(data[0]);
            if (checkingSyncConnectData.Count != this.SyncConnectData.Count)
            {
                logger.Error("CheckingSyncConnectData = false");
                Close();
                return;
            }

            foreach (var s in this.SyncConnectData)
            {
                if (!checkingSyncConnectData.ContainsKey(s.Key) ||
                    !checkingSyncConnectData[s.Key].SequenceEqual(s.Value) 
                   )
                {
                    logger.Error("SyncConnectData = not match");
                    Close();
                    return;
                }
            }

            // The data read is armed before the send slot is freed and ConnectionChanged(true) is
            // raised, so the pipe is already listening when handlers learn of the connection.
            namedPipeServer.BeginRead(readBuffer, 0, readBuffer.Length, EndReadCallBack, 0);

            if (SendSemaphore.CurrentCount == 0)
                SendSemaphore.Release();

            ConnectState = true;
        }

        /// <summary>
        /// Same chunked OAEP scheme as the client: slices of writeEncryptSize bytes, 80 for a
        /// 1024-bit client key, each encrypted to one 128-byte block.
        /// </summary>
        private byte[] WriteEncrypt(params byte[][] data)
        {
            byte[] bytes = Encryptor.EncodeBufferNamedPipe(data);

            List<byte> result = new List<byte>();
            int index = 0;
            for (index = 0; index + writeEncryptSize < bytes.Length; index += writeEncryptSize)
            {
                byte[] buffer = new byte[writeEncryptSize];
                Array.Copy(bytes, index, buffer, 0, writeEncryptSize);
                result.AddRange(rsaWrite.Encrypt(buffer, true));
            }

            if (index < bytes.Length)
            {
                byte[] buffer = new byte[bytes.Length - index];
                Array.Copy(bytes, index, buffer, 0, buffer.Length);
                result.AddRange(rsaWrite.Encrypt(buffer, true));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Decrypts blocks of readDecryptSize (128) bytes with the own key, the last block taking
        /// whatever remains, then decodes the joined plain text into arrays.
        /// </summary>
        private byte[][] ReadDecrypt(byte[] data)
        {
            List<byte> bytesCache = new List<byte>();

            int index = 0;
            for (index = 0; index + readDecryptSize < data.Length; index += readDecryptSize)
            {
                byte[] buffer = new byte[readDecryptSize];
                Array.Copy(data, index, buffer, 0, readDecryptSize);
                bytesCache.AddRange(rsaRead.Decrypt(buffer, true));
            }

            if (index < data.Length)
            {
                byte[] buffer = new byte[data.Length - index];
                Array.Copy(data, index, buffer, 0, buffer.Length);
                bytesCache.AddRange(rsaRead.Decrypt(buffer, true));
            }

            byte[] bytes = bytesCache.ToArray();
            return Encryptor.DecodeBufferNamedPipe(bytes);
        }
    }
}
