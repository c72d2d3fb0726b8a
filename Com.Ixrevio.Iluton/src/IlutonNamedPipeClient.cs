/*
 * Connects to a local named pipe, runs a key exchange and a shared-dictionary check with the
 * server, then sends and receives lists of byte arrays encrypted with RSA. Open connects and
 * starts a read tagged with state 2. Each completed read or write carries an integer state (2 for
 * key exchange, 1 for the dictionary check, 0 for data), and EndReadCallBack and EndWriteCallBack
 * use it to pick the next step, so the handshake runs as a chain of callbacks rather than inside
 * one method. All these steps share the rsaRead and rsaWrite keys, their block sizes, the 100 KiB
 * read buffer and the send semaphore. Send works only after the handshake has set ConnectState to
 * true and released the semaphore, and every failure along the way ends in Close.
 */
namespace Com.Ixrevio.Iluton
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;

    public class IlutonNamedPipeClient
    {
        static IlutonLogger logger = IlutonLogger.GetLogger(typeof(IlutonNamedPipeClient).Name);

        /// <summary>
        /// Raised on a thread-pool task with the decoded arrays of each data message, so handlers
        /// do not hold up the next read.
        /// </summary>
        public event Action<byte[][]> DataReceived;
        /// <summary>
        /// Raised once during the handshake with the dictionary the server sent. Returning true
        /// accepts the server and echoes the dictionary back, while false or no handler closes the
        /// pipe. With several handlers only the last one's return value counts.
        /// </summary>
        public event Func<Dictionary<int, byte[]>, bool> SyncConnectDataReceived;
        /// <summary>
        /// Raised with true when the handshake completes, and with false when the pipe closes or
        /// fails to connect.
        /// </summary>
        public event Action<bool> ConnectionChanged;

        private NamedPipeClientStream namedPipeClient;
        /// <summary>
        /// This client's own 1024-bit key pair, made during the handshake; the server encrypts to
        /// its public modulus and this key decrypts every incoming message after the first.
        /// </summary>
        private RSACryptoServiceProvider rsaRead;
        /// <summary>
        /// Built from the modulus the server sends; it encrypts every message this client writes.
        /// </summary>
        private RSACryptoServiceProvider rsaWrite;
        /// <summary>
        /// Plain-text bytes per RSA block on write; with a 1024-bit server key, (1024 - 384) / 8
        /// gives 80.
        /// </summary>
        private int writeEncryptSize;
        /// <summary>
        /// Cipher-text bytes per RSA block on read, the size of the own key: 1024 / 8 = 128.
        /// </summary>
        private int readDecryptSize;

        /// <summary>
        /// Starts with no free slot, so Send waits until the handshake releases it. After that each
        /// Send takes the slot and the completed data write gives it back, keeping at most one data
        /// write in flight. Every release checks CurrentCount first so the maximum of 1 is not
        /// exceeded.
        /// </summary>
        private SemaphoreSlim SendSemaphore = new SemaphoreSlim(0, 1);

        /// <summary>
        /// True from the start of Open until ConnectState is next set, which covers the connect and
        /// the whole handshake; IsConnected reports null meanwhile.
        /// </summary>
        private bool isConnecting = false;
        private bool connectState = false;

        /// <summary>
        /// Receives every read; each completed read is copied out before the next BeginRead reuses
        /// it.
        /// </summary>
        private byte[] readBuffer = new byte[1024 * 100];
        private byte[] writeBuffer = new byte[1024 * 100];

        /// <summary>
        /// null = isConnecting, false = Closed
        /// </summary>
        public bool? IsConnected => isConnecting ? (bool?)null : (namedPipeClient?.IsConnected ?? false);
        /// <summary>
        /// Setting a new value clears isConnecting and raises ConnectionChanged. Setting the same
        /// value still raises it once if a connect was pending, so a failed first Open (false to
        /// false) is reported. Otherwise the call only logs. Handler exceptions are caught and
        /// logged.
        /// </summary>
        public bool ConnectState
        {
            set
            {
                try
                {
                    logger.Info($"value = {value}");
                    logger.Info($"connectState = {connectState}");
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
                        else
                        {
                            logger.Info($"Cancel ConnectState = {value}");
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e.ToString());
                }
            }
        }

        public IlutonNamedPipeClient()
        {
            isConnecting = false;
        }

        /// <summary>
        /// Acts only when IsConnected is false; while connecting (null) or connected it returns
        /// true without doing anything. Connect blocks for up to 5000 ms. On any failure,
        /// ConnectState = false clears isConnecting and raises ConnectionChanged(false); timeouts
        /// are the one failure not logged.
        /// </summary>
        public bool Open(string name)
        {
            try
            {
                if (IsConnected == false)
                {
                    isConnecting = true;
                    namedPipeClient = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
                    logger.Info("Client start to connect to server ...");
                    namedPipeClient.Connect(5000);
                    // The first message expected is the server's public modulus, hence state 2.
                    namedPipeClient.BeginRead(readBuffer, 0, readBuffer.Length, EndReadCallBack, 2);
                    return true;
                }
                return true;
            }
            catch (Exception e)
            {
                if (!(e is TimeoutException))
                {
                    logger.Error(e.ToString());
                }
                ConnectState = false;
                return false;
            }
        }

        /// <summary>
        /// Can run more than once. With no pipe it only resets the field and sets ConnectState to
        /// false, which raises no event unless the state was true or a connect was pending.
        /// </summary>
        public void Close()
        {
            try
            {
                if (namedPipeClient != null)
                {
                    namedPipeClient.Close();
                    namedPipeClient.Dispose();
                    logger.Info("Client is closed");
                }
            }
            catch(Exception e)
            {
                logger.Error(e.ToString());
            }
            namedPipeClient = null;
            ConnectState = false;
        }

        /// <summary>
        /// Returns false without waiting when the handshake has not finished or the pipe is down,
        /// and returns false after 500 ms if the previous write still holds the semaphore. The
        /// write completes in EndWriteCallBack with state 0; any exception while encrypting or
        /// starting it closes the pipe.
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
                namedPipeClient.BeginWrite(writeData, 0, writeData.Length, EndWriteCallBack, 0);
            }
            catch(Exception e)
            {
                logger.Error(e.ToString());
                Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// State 0 (a data write) releases the send slot. State 1 (the echoed dictionary) releases
        /// it for the first time and marks the connection up. State 2 (the public-key write) needs
        /// nothing further. A failed write closes the pipe.
        /// </summary>
        private void EndWriteCallBack(IAsyncResult result)
        {
            if (namedPipeClient == null)
                return;
            int writeState = 0;
            try
            {
                namedPipeClient.EndWrite(result);

                if (result.AsyncState is int writeStateOut)
                {
                    writeState = writeStateOut;
                }

                if (writeState == 0)
                {
                    if (SendSemaphore.CurrentCount == 0)
                        SendSemaphore.Release();
                }
                else if (writeState == 1)
                {
                    if (SendSemaphore.CurrentCount == 0)
                        SendSemaphore.Release();
                    // Only once the echo is written do callers see IsConnected as true and become
                    // able to Send.
                    ConnectState = true;
                }
            }
            catch(Exception e)
            {
                logger.Error(e.ToString());
                Close();
            }
        }

        /// <summary>
        /// Dispatches a completed read by its state: 2 is the server's plain modulus, 1 is the
        /// encrypted dictionary, 0 is data. Only state 0 re-arms a read here; states 1 and 2 hand
        /// off to methods that start the next read themselves. Zero bytes read means the server
        /// closed its end, and this client is closed.
        /// </summary>
        private void EndReadCallBack(IAsyncResult result)
        {
            if (namedPipeClient?.IsConnected ?? false)
            {
                try
                {
                    if (!namedPipeClient.IsConnected)
                    {
                        Close();
                        return;
                    }
                    int read = namedPipeClient.EndRead(result);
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

                    if (readState == 1)
                    {
                        // Copies just the bytes read, since the next read reuses the shared
                        // buffer.
                        byte[] readData = new byte[read];
                        Array.Copy(readBuffer, 0, readData, 0, read);
                        ConfirmSyncConnectData(readData);
                    }
                    else if (readState == 0)
                    {
                        byte[] readData = new byte[read];
                        Array.Copy(readBuffer, 0, readData, 0, read);
                        byte[][] buffer = ReadDecrypt(readData);

                        if (buffer != null && buffer.Length != 0)
                        {
                            // Handlers run on the thread pool, so the next read below starts
                            // without waiting for them; each message's array is captured
                            // separately.
                            Task.Run(() =>
                            {
                                DataReceived?.Invoke(buffer);
                            });
                        }

                        if (namedPipeClient.IsConnected)
                            namedPipeClient.BeginRead(readBuffer, 0, readBuffer.Length, EndReadCallBack, 0);
                    }
                    else if (readState == 2)
                    {
                        byte[] readData = new byte[read];
                        Array.Copy(readBuffer, 0, readData, 0, read);
                        // The server's modulus arrives encoded but not encrypted, as no key is
                        // shared yet; anything other than exactly one array aborts the handshake.
                        byte[][] buffer = Encryptor.DecodeBufferNamedPipe(readData);

                        if (buffer.Length != 1)
                        {
                            Close();
                        }
                        else
                            SetupPublicKeyServer(buffer[0]);
                    }
                }
                catch(Exception e)
                {
                    logger.Error(e.ToString());
                    Close();
                }
            }
            else
            {
                // The pipe is already gone or disconnected, so this only reports the closed state
                // without closing the stream.
                ConnectState = false;
            }
        }

        /// <summary>
        /// Builds the write key from the server's modulus with a fixed exponent, then makes this
        /// client's own read key and sends its modulus to the server, encrypted. rsaWrite and
        /// writeEncryptSize must be set first, because WriteEncrypt uses them for that very
        /// message. The read is armed with state 1 to receive the server's dictionary.
        /// </summary>
        private void SetupPublicKeyServer(byte[] pubKey)
        {
            try
            {
                rsaWrite = new RSACryptoServiceProvider();
                RSAParameters para = new RSAParameters
                {
                    Exponent = new byte[] { 1, 0, 1 },
                    Modulus = (byte[])pubKey.Clone()
                };

                rsaWrite.ImportParameters(para);
                writeEncryptSize = (rsaWrite.KeySize - 384) / 8;

                rsaRead = new RSACryptoServiceProvider(1024);
                readDecryptSize = rsaRead.KeySize / 8;

                byte[] sendPubKey = WriteEncrypt(
                    rsaRead.ExportParameters(false).Modulus
                );
                namedPipeClient.BeginWrite(sendPubKey, 0, sendPubKey.Length, EndWriteCallBack, 2);
                namedPipeClient.BeginRead(readBuffer, 0, readBuffer.Length, EndReadCallBack, 1);
            }
            catch(Exception e)
            {
                logger.Error(e.ToString());
                Close();
            }
        }

        /// <summary>
        /// Decrypts the server's dictionary with the own key; it must hold exactly one array. The
        /// handler decides what happens next. On true, the same dictionary is re-serialized and
        /// sent back with write state 1, whose completion marks the connection up, and the read
        /// loop enters data mode. On false, with no handler, or on any exception, the pipe is
        /// closed.
        /// </summary>
        private void ConfirmSyncConnectData(byte[] syncConnect)
        {
            try
            {
                if (namedPipeClient == null)
                {
                    logger.Error($"namedPipeClient = null");
                }

                byte[][] data = ReadDecrypt(syncConnect);
                if (data.Length != 1)
                {
                    logger.Error($"CheckingSyncConnectDataCount = {data.Length}");
                    Close();
                    return;
                }

                Dictionary<int, byte[]> confirmSyncConnectData = Encryptor.ByteArrayToObject<Dictionary<int, byte[]>>(data[0]);
                if (SyncConnectDataReceived?.Invoke(confirmSyncConnectData) ?? false)
                {
                    byte[] writeData = WriteEncrypt(Encryptor.ObjectToByteArray(confirmSyncConnectData));
                    namedPipeClient.BeginWrite(writeData, 0, writeData.Length, EndWriteCallBack, 1);
                    namedPipeClient.BeginRead(readBuffer, 0, readBuffer.Length, EndReadCallBack, 0);
                }
                else
                {
                    Close();
                }
            }
            catch(Exception e)
            {
                logger.Error(e.ToString());
                Close();
            }
        }
        
        /// <summary>
        /// Serializes all eight parts in a fixed order, each as a 32-bit length followed by its
        /// bytes, or the length -1 alone for a missing part. A public key with a 128-byte modulus
        /// and a 3-byte exponent takes 4+128 + 4+3 + 6×4 = 163 bytes. Returns null if writing
        /// fails.
        /// </summary>
        public static byte[] RSAParametersToBytes(RSAParameters key)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    WriteKeyPart(writer, key.Modulus);
                    WriteKeyPart(writer, key.Exponent);
                    WriteKeyPart(writer, key.P);
                    WriteKeyPart(writer, key.Q);
                    WriteKeyPart(writer, key.DP);
                    WriteKeyPart(writer, key.DQ);
                    WriteKeyPart(writer, key.InverseQ);
                    WriteKeyPart(writer, key.D);
                    writer.Flush();
                    return stream.ToArray();
                }
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads the parts back in the same order RSAParametersToBytes wrote them. Truncated or
        /// malformed data makes ReadKeyPart throw, and the method then returns false with an empty
        /// key.
        /// </summary>
        public static bool BytesToRSAParameters(byte[] data, out RSAParameters key)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    RSAParameters k = new RSAParameters();
                    k.Modulus = ReadKeyPart(reader);
                    k.Exponent = ReadKeyPart(reader);
                    k.P = ReadKeyPart(reader);
                    k.Q = ReadKeyPart(reader);
                    k.DP = ReadKeyPart(reader);
                    k.DQ = ReadKeyPart(reader);
                    k.InverseQ = ReadKeyPart(reader);
                    k.D = ReadKeyPart(reader);
                    key = k;
                    return true;
                }
            }
            catch (Exception e)
            {
                key = new RSAParameters();
                logger.Error(e.ToString());
                return false;
            }
        }

        private static void WriteKeyPart(BinaryWriter writer, byte[] part)
        {
            if (part == null)
            {
                writer.Write(-1);
                return;
            }
            writer.Write(part.Length);
            writer.Write(part);
        }

        private static byte[] ReadKeyPart(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0)
                return null;
            byte[] part = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short part is turned into an error here.
            if (part.Length != length)
                throw new EndOfStreamException();
            return part;
        }

        /// <summary>
        /// Encodes the arrays into one buffer, then encrypts it with OAEP in writeEncryptSize
        /// slices; each slice yields one block as long as the server key. For 200 encoded bytes and
        /// 80-byte slices, the loop encrypts bytes 0–79 and 80–159 and stops at 160 (240 is not
        /// below 200). The 40-byte rest gives a third block, 384 bytes in all.
        /// </summary>
        private byte[] WriteEncrypt(params byte[][] data)
        {
            byte[] bytes = Encryptor.EncodeBufferNamedPipe(data);

            List<byte> result = new List<byte>();
            int index = 0;
            // The strict < leaves an exact last slice to the tail step: 160 bytes give one loop
            // pass and an 80-byte tail.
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
        /// Reverses WriteEncrypt: splits the input into readDecryptSize blocks, decrypts each with
        /// the own key, joins the plain text and decodes it into arrays. An input of 384 bytes
        /// gives three 128-byte blocks, two decrypted in the loop and the last in the tail step.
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
