using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;

namespace Com.Ixrevio.Iluton
{
    public class IlutonJudgment
    {
        private static IlutonLogger logger = IlutonLogger.GetLogger(nameof(IlutonJudgment));

        public int UnlockCounterDelay { get; private set; }
        public int LockCounterDelay { get; private set; }
        public double UnlockDistance
        {
            get
            {
                return 10.0 - (cLock + 75.0) / 2.0;
            }
            set
            {
                if (IlutonConfiguare.SetUnlockDistance(value)) UpdateParameter();
            }
        }

        public IlutonJudgment(int bufferSize)
        {
            RSSICount = bufferSize;
            UpdateParameter();

            for (int i = 0; i < LockRecordBufferCount; i++)
            {
                RecordLockSum += i;
                RecordLockSquaredSum += i * i;
            }
            for (int i = 0; i < UnlockRecordBufferCount; i++)
            {
                RecordUnlockSum += i;
                RecordUnlockSquaredSum += i * i;
            }

            RSSISeries = new List<double>();

            for (int i = 0; i < RSSICount; i++)
            {
                RSSISeries.Add(double.NaN);
            }
        }

        private int packetCount = 0;
        private long CurrentPacketID = 0;

        private int LockRecordBufferCount { get; set; }
        private int UnlockRecordBufferCount { get; set; }
        private double RecordLockSum { get; }
        private double RecordUnlockSum { get; }
        private double RecordLockSquaredSum { get; }
        private double RecordUnlockSquaredSum { get; }

        private int RSSICount { get; }
        private List<double> RSSISeries { get; set; }

        private double aUnlock = 0.0;
        private double bUnlock = 0.0;
        private double cUnlock = 0.0;
        private double aLock = 0.0;
        private double bLock = 0.0;
        private double cLock = 0.0;

        public void UpdateParameter()
        {
            try
            {
                var dic = IlutonConfiguare.GetJudgmentParameter();

                lock (this)
                {
                    aUnlock = BitConverter.ToDouble((byte[])dic["{00A0BD34-B523-4446-9664-11803799D5FB}"], 0);
                    bUnlock = BitConverter.ToDouble((byte[])dic["{86BE6110-B7FD-40AE-BA3A-1347864D7EB7}"], 0);
                    cUnlock = BitConverter.ToDouble((byte[])dic["{D86F074D-484A-43AF-BC3C-FA4CAD20C1DD}"], 0);
                    aLock = BitConverter.ToDouble((byte[])dic["{929E4BA4-CF3A-476A-9D57-01D201EC3364}"], 0);
                    bLock = BitConverter.ToDouble((byte[])dic["{476BE744-4A05-4588-81E8-DA13BD7F8D04}"], 0);
                    cLock = BitConverter.ToDouble((byte[])dic["{EB0177C7-5546-4033-8EDE-1DC67EB129D8}"], 0);
                    LockRecordBufferCount        =(int)dic["{A41C40B8-40DA-40A6-BEF2-3C0C25296140}"];
                    UnlockRecordBufferCount      =(int)dic["{049A1FE1-768B-418A-9D59-461D45362291}"];
                    UnlockCounterDelay=(int)dic["{A3C2609E-38C8-4E85-ABDD-56EEB99BD9A7}"];
                    LockCounterDelay = (int)dic["{9673ED23-8565-4723-9569-5D43188C7DBC}"];
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public void Reset()
        {
            packetCount = 0;
            CurrentPacketID = 0L;
        }

        public void AddRecord(long id, double rssi)
        {
            if (CurrentPacketID != 0)
            {
                if ((id >> 32) - (CurrentPacketID >> 32) > 0)   // データを取りこぼしたが次のは時刻が違うから無視
                {
                    CurrentPacketID = (id & ~0xFFFFFFFFL) + (CurrentPacketID & 0xFFFFFFFFL);
                    for (int i = 0; i < RSSICount; i++)
                    {
                        RSSISeries[i] = double.NaN;
                    }
                }
                else   // 取りこぼし
                {
                    while (id - CurrentPacketID > 1)
                    {
                        RSSISeries.RemoveAt(0);
                        RSSISeries.Add(double.NaN);
                        CurrentPacketID++;
                    }
                }
            }

            RSSISeries.RemoveAt(0);
            if (double.IsNaN(rssi)) RSSISeries.Add(double.NaN);
            else RSSISeries.Add(-rssi);

            CurrentPacketID = id;

            if ((packetCount <= LockRecordBufferCount) || (packetCount <= UnlockRecordBufferCount))
            {
                packetCount++;
            }
        }

        public bool AdjudgeLock()
        {
            lock (this)
            {
                if ((packetCount <= LockRecordBufferCount) || (packetCount <= UnlockRecordBufferCount))
                    return false;

                double dXY = 0.0;
                double dY = 0.0;
                double v = 0.0;
                for (int i = 0; i < LockRecordBufferCount; i++)
                {
                    v = RSSISeries[RSSICount - LockRecordBufferCount + i];
                    if (double.IsNaN(v)) v = -96;
                    dXY += i * v;
                    dY += v;
                }
                var a = (LockRecordBufferCount * dXY - RecordLockSum * dY) / (LockRecordBufferCount * RecordLockSquaredSum - RecordLockSum * RecordLockSum);
                var c = (dY - a * RecordLockSum) / LockRecordBufferCount;
                return c < EquationLock(a);
            }
        }
        public bool AdjudgeUnlock()
        {
            lock (this)
            {
                if ((packetCount <= LockRecordBufferCount) || (packetCount <= UnlockRecordBufferCount))
                    return false;

                double dXY = 0.0;
                double dY = 0.0;
                double v = 0.0;
                for (int i = 0; i < UnlockRecordBufferCount; i++)
                {
                    v = RSSISeries[RSSICount - UnlockRecordBufferCount + i];
                    if (double.IsNaN(v)) v = -96;
                    dXY += i * v;
                    dY += v;
                }
                var a = (UnlockRecordBufferCount * dXY - RecordUnlockSum * dY) / (UnlockRecordBufferCount * RecordUnlockSquaredSum - RecordUnlockSum * RecordUnlockSum);
                var c = (dY - a * RecordUnlockSum) / UnlockRecordBufferCount;

                return c > EquationUnlock(a);
            }
        }
        private double EquationLock(double x)
        {
            return aLock * (x + bLock) * (x + bLock) + cLock;
        }
        private double EquationUnlock(double x)
        {
            return aUnlock * (x + bUnlock) * (x + bUnlock) + cUnlock;
        }
    }

    public class IlutonNamedPipeServer
    {
        private static IlutonLogger logger = IlutonLogger.GetLogger(nameof(IlutonNamedPipeServer));

        public Dictionary<int, byte[]> SyncConnectData;

        public bool? IsConnected { get { if (isConnecting) return null; else return namedPipeServer?.IsConnected ?? false; } }
        public bool ConnectState
        {
            set
            {
                if(connectState!=value)
                {
                    isConnecting = false;
                    connectState = value;
                    ConnectionChanged?.Invoke(connectState);
                }
                else
                {
                    if(isConnecting)
                    {
                        isConnecting = false;
                        ConnectionChanged?.Invoke(connectState);
                    }
                }
            }
        }
        public event Action<byte[][]> DataReceived;
        public event Action<bool> ConnectionChanged;

        private SemaphoreSlim SendSemaphore = new SemaphoreSlim(0, 1);
        private bool isConnecting = false;
        private bool connectState = false;

        public IlutonNamedPipeServer(Dictionary<int,byte[]> syncData)
        {
            if (syncData == null)
            {
                logger.Error("syncData parameter is null");
                throw new ArgumentNullException();
            }
            SyncConnectData = syncData;
        }

        private byte[] readBuffer = new byte[102400];
        private byte[] writeBuffer = new byte[102400];
        private bool IsClosed = false;

        public bool Open(string name, string serverType)
        {
            try
            {
                if (IsConnected != false) return true;

                isConnecting = true;
                IsClosed = false;
                PipeSecurity pipeSecurity = new PipeSecurity();
                pipeSecurity.AddAccessRule(new PipeAccessRule("Users", PipeAccessRights.FullControl, AccessControlType.Allow));
                pipeSecurity.AddAccessRule(new PipeAccessRule("System", PipeAccessRights.FullControl, AccessControlType.Allow));

                namedPipeServer = new NamedPipeServerStream(
                    name,
                    PipeDirection.InOut,
                    1 ,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous,
                    readBuffer.Length,
                    writeBuffer.Length,
                    pipeSecurity);

                logger.Info($"{serverType} Server waiting for a connection... ");
                namedPipeServer.BeginWaitForConnection(WaitForConnectionCallBack, null);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return false;
            }
        }
        public void Close()
        {
            IsClosed = true;
            if (namedPipeServer == null) return;

            try
            {
                if (namedPipeServer.IsConnected) namedPipeServer.Disconnect();
                namedPipeServer.Close();
                namedPipeServer.Dispose();
                logger.Info("Server is closed");
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            finally
            {
                namedPipeServer = null;
            }
            ConnectState = false;
        }

        private NamedPipeServerStream namedPipeServer;
        private RSACryptoServiceProvider rsaRead;
        private RSACryptoServiceProvider rsaWrite;
        private int writeEncryptSize;
        private int readDecryptSize;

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
                var sendBuffer = WriteEncrypt(datas);

                namedPipeServer.BeginWrite(sendBuffer, 0, sendBuffer.Length,
                    new AsyncCallback(EndWriteCallBack),
                    0
                    );

            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                Close();
            }

            return true;
        }

        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            try
            {
                if (namedPipeServer == null) return;
                if (IsClosed) return;

                logger.Info($"A client has connected ");

                namedPipeServer.EndWaitForConnection(result);

                rsaRead = new RSACryptoServiceProvider(1024);
                readDecryptSize = rsaRead.KeySize / 8;

                var sendbuffer = Encryptor.EncodeBufferNamedPipe(rsaRead.ExportParameters(false).Modulus);

                namedPipeServer.BeginWrite(sendbuffer, 0, sendbuffer.Length,
                   new AsyncCallback(EndWriteCallBack),
                   1
                   );
                namedPipeServer.BeginRead(readBuffer, 0, readBuffer.Length,
                    new AsyncCallback(EndReadCallBack),
                    2
                    );
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                Close();
            }
        }
        private void EndWriteCallBack(IAsyncResult result)
        {
            if (namedPipeServer == null) return;
            try
            {
                namedPipeServer.EndWrite(result);
                if (result.AsyncState is int type && type == 0)
                {
                    if (SendSemaphore.CurrentCount == 0) SendSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                Close();
            }

        }
        private void EndReadCallBack(IAsyncResult result)
        {
            if (!(namedPipeServer?.IsConnected ?? false)) { ConnectState = false; return; }

            try
            {
                if (!namedPipeServer.IsConnected)
                {
                    Close();
                    return;
                }

                var readLength = namedPipeServer.EndRead(result);

                if (readLength <= 0)
                {
                    Close();
                    return;
                }

                if (result.AsyncState is int type)
                {
                    var recBuffer = new byte[readLength];
                    Array.Copy(readBuffer, 0, recBuffer, 0, readLength);

                    switch (type)
                    {
                        case 2: // 公開鍵の交換
                            SetupPublicKeyClient(recBuffer);
                            break;
                        case 1: // 整合性コードチェック
                            CheckingSyncConnectData(recBuffer);
                            break;
                        case 0: // データ受信

                            var recData = ReadDecrypt(recBuffer);
                            DataReceived?.Invoke(recData);
                            if (namedPipeServer.IsConnected)
                                namedPipeServer.BeginRead(readBuffer, 0, readBuffer.Length,
                                                        new AsyncCallback(EndReadCallBack),
                                                    0);
                            break;

                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                Close();
                return;
            }
        }
        private void SetupPublicKeyClient(byte[] pubKey)
        {
            var keyParts = ReadDecrypt(pubKey);

            if (keyParts.Length != 1)
            {
                Close();
                return;
            }
            rsaWrite = new RSACryptoServiceProvider();
            RSAParameters rsaParameters = new RSAParameters
            {
                Exponent = new byte[] { 1, 0, 1 },
                Modulus = keyParts[0]
            };
            rsaWrite.ImportParameters(rsaParameters);

            writeEncryptSize = (rsaWrite.KeySize - 384) / 8;

            var data = WriteEncrypt(Encryptor.ObjectToByteArray(SyncConnectData));
            namedPipeServer.BeginWrite(data, 0, data.Length,
                     new AsyncCallback(EndWriteCallBack),
                     1
                  );

            namedPipeServer.BeginRead(readBuffer, 0, readBuffer.Length,
                     new AsyncCallback(EndReadCallBack),
                    1);
        }
        private void CheckingSyncConnectData(byte[] syncConnect)
        {
            var data = ReadDecrypt(syncConnect);
           
            if (data.Length != 1)
            {
                logger.Error($"{nameof(CheckingSyncConnectData)}Count = {data.Length}");
                Close();
                return;
            }
            var plain = Encryptor.ByteArrayToObject<Dictionary<int, byte[]>>(data[0]);

            if (plain.Count != SyncConnectData.Count)
            {
                logger.Error($"{nameof(CheckingSyncConnectData)} = false");
                Close();
                return;
            }
            foreach (var item in SyncConnectData)
            {
                if (!plain.ContainsKey(item.Key) || !plain[item.Key].SequenceEqual(item.Value))
                {
                    logger.Error($"{nameof(SyncConnectData)} = not match");
                    Close();
                    return;
                }
            }

            namedPipeServer.BeginRead(readBuffer, 0, readBuffer.Length,
                     new AsyncCallback(EndReadCallBack),
                    0);
            if (SendSemaphore.CurrentCount == 0) SendSemaphore.Release();
            ConnectState = true;
        }

        private byte[] WriteEncrypt(params byte[][] data)
        {
            var encodeBuffer = Encryptor.EncodeBufferNamedPipe(data);

            List<byte> encryptBytes = new List<byte>();

            int i = 0;
            for (i = 0; i + writeEncryptSize < encodeBuffer.Length; i += writeEncryptSize)
            {
                byte[] temp = new byte[writeEncryptSize];
                Array.Copy(encodeBuffer, i, temp, 0, writeEncryptSize);
                encryptBytes.AddRange(rsaWrite.Encrypt(temp, true));
            }
            if (i < encodeBuffer.Length)
            {
                var temp = new byte[encodeBuffer.Length - i];
                Array.Copy(encodeBuffer, i, temp, 0, temp.Length);
                encryptBytes.AddRange(rsaWrite.Encrypt(temp, true));
            }
            return encryptBytes.ToArray();
        }
        private byte[][] ReadDecrypt(byte[] data)
        {
            List<byte> decryptBytes = new List<byte>();

            int n = 0;
            for (n = 0; n + readDecryptSize < data.Length; n += readDecryptSize)
            {
                byte[] temp = new byte[readDecryptSize];
                Array.Copy(data, n, temp, 0, readDecryptSize);
                decryptBytes.AddRange(rsaRead.Decrypt(temp, true));
            }
            if (n < data.Length)
            {
                var temp = new byte[data.Length - n];
                Array.Copy(data, n, temp, 0, temp.Length);
                decryptBytes.AddRange(rsaRead.Decrypt(temp, true));
            }
            return Encryptor.DecodeBufferNamedPipe(decryptBytes.ToArray());
        }
    }
    public static class Encryptor
    {
        private static readonly byte[] Key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };　//共有キー
        private static readonly byte[] IV = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };　//共有IV

        private static IlutonLogger logger = IlutonLogger.GetLogger(nameof(Encryptor));

        public static T DecryptObjectFromFile<T>(string file)
        {
            try
            {
                using (Aes myAes = Aes.Create())
                {
                    myAes.Key = Key;
                    myAes.IV = IV;
                    myAes.Padding = PaddingMode.Zeros;
                    myAes.Mode = CipherMode.CBC;

                    // アルゴリズムを実行するための暗号操作を含むオブジェクトの作成
                    ICryptoTransform decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);

                    using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(fileStream, decryptor, CryptoStreamMode.Read))
                        {
                            BinaryFormatter binaryFormatter = new BinaryFormatter();
                            binaryFormatter.Binder = new SupportSerializationBinder();
                            var dObj = binaryFormatter.Deserialize(cryptoStream);
                            if (dObj is T) return (T)dObj;
                        }
                    }
                }
                return default(T);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return default(T);
            }
        }
        public static object DecryptStringFromFile(string file)
        {
            try
            {
                string cipherTextCombined;
                using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader streamReader = new StreamReader(fileStream, System.Text.Encoding.UTF8))
                    {
                        cipherTextCombined = streamReader.ReadToEnd();
                    }
                }
                var cipherTextCombined2 = Convert.FromBase64String(cipherTextCombined);

                using (Aes myAes = Aes.Create())
                {
                    myAes.Key = Key;
                    myAes.IV = IV;
                    myAes.Padding = PaddingMode.PKCS7;
                    myAes.Mode = CipherMode.CBC;

                    ICryptoTransform decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);
                    using (MemoryStream msDecrypt = new MemoryStream(cipherTextCombined2))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                return Newtonsoft.Json.JsonConvert.DeserializeObject(srDecrypt.ReadToEnd());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return null;
            }
        }

        public static void EncryptObjectToFile<T>(T obj, string destFile)
        {
            if (File.Exists(destFile)) File.Delete(destFile);

            using (Aes myAes = Aes.Create())
            {
                myAes.Key = Key;
                myAes.IV = IV;
                myAes.Mode = CipherMode.CBC;
                myAes.Padding = PaddingMode.Zeros;
                ICryptoTransform encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);
#pragma warning disable SYSLIB0011 // 型またはメンバーが旧型式です
                using (FileStream fileStream = new FileStream(destFile, FileMode.Create, FileAccess.Write))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(fileStream, encryptor, CryptoStreamMode.Write))
                    {
                        BinaryFormatter binaryFormatter = new BinaryFormatter();
                        binaryFormatter.Binder = new SupportSerializationBinder();
                        binaryFormatter.Serialize(cryptoStream, obj);
                    }

                }
#pragma warning restore SYSLIB0011 // 型またはメンバーが旧型式です
            }
        }
        public static byte[] EncryptStringToBytes_Aes(string plainText)
        {
            byte[] ciphertext;
            byte[] IV;
            using (Aes myAes = Aes.Create())
            {
                myAes.Key = Key;
                myAes.GenerateIV();
                IV = myAes.IV;
                myAes.Mode = CipherMode.CBC;

                ICryptoTransform encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        ciphertext = msEncrypt.ToArray();
                    }
                }
            }
            var result = new byte[IV.Length + ciphertext.Length];

            Array.Copy(IV, 0, result, 0, IV.Length);
            Array.Copy(ciphertext, 0, result, IV.Length, ciphertext.Length);
            return result;
        }
        public static string DecryptStringFromBytes_Aes(byte[] cipherTextCombined)
        {
            string plainText = null;

            using (Aes myAes = Aes.Create())
            {
                myAes.Key = Key;

                var IV2 = new byte[myAes.BlockSize / 8];
                var cipherText2 = new byte[cipherTextCombined.Length - IV2.Length];
                Array.Copy(cipherTextCombined, IV2, IV2.Length);
                Array.Copy(cipherTextCombined, IV2.Length, cipherText2, 0, cipherText2.Length);

                myAes.IV = IV2;
                myAes.Mode = CipherMode.CBC;

                ICryptoTransform decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);
                using (MemoryStream msDecrypt = new MemoryStream(cipherText2))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            plainText = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return plainText;
        }

        public static byte[] ObjectToByteArray(object obj)
        {
            if (obj == null) return null;

            return System.Text.Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(obj));
        }

        public static bool ObjectToByteArrayJson(object obj, string destFile)
        {
            if (obj == null) return false;

            try
            {
                if (File.Exists(destFile)) File.Delete(destFile);
                File.WriteAllText(destFile, Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(obj))));
                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return false;
            }
        }
        public static T ByteArrayToObject<T>(byte[] arrBytes)
        {
            string json = System.Text.Encoding.Unicode.GetString(arrBytes);
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                logger.Error($"JsonConvert.DeserializeObject {json}");
                throw ex;
            }
        }
        public static T FileJsonToObject<T>(string destFile)
        {
            if (!File.Exists(destFile)) return default(T);
            return ByteArrayToObject<T>(Convert.FromBase64String(File.ReadAllText(destFile)));
        }

        public static byte[] EncodeBufferNamedPipe(params byte[][] datas)
        {
            List<byte> result = new List<byte>();

            result.Add(0xFF);
            result.Add(0xFD);  // start

            if (datas?.Length > 0)
            {
                for (int j = 0; j < datas.Length; j++)   //二次元目
                {
                    if (datas[j]?.Length > 0)
                    {
                        for (int i = 0; i < datas[j].Length; i++)   // 一次元目
                        {
                            if (datas[j][i] >= 0xFB)
                            {
                                result.Add(0xFC);
                                result.Add((byte)(datas[j][i] - 0x05));
                            }
                            else
                            {
                                result.Add(datas[j][i]);
                            }
                        }
                    }
                    result.Add(0xFB);  // seralize
                }
            }
            result.Add(0xFE); // end

            return result.ToArray();
        }
        public static byte[][] DecodeBufferNamedPipe(byte[] buffer)
        {
            List<byte[]> decodedData = new List<byte[]>();

            if (buffer?.Length > 0)
            {
                bool started = false;

                bool escaped = false;

                var currData = new List<byte>();

                for (int i = 0; i < buffer.Length; i++)
                {
                    switch (buffer[i])
                    {
                        case 0xFF:
                            if (started)
                            {
                                decodedData.Clear();
                                return decodedData.ToArray();
                            }
                            break;
                        case 0xFE:
                            if (!started)
                            {
                                decodedData.Clear();
                                return decodedData.ToArray();
                            }
                            return decodedData.ToArray();
                        case 0xFD:  // start
                            if (started)
                            {
                                decodedData.Clear();
                                return decodedData.ToArray();
                            }
                            started = true;
                            break;
                        case 0xFC:  // escape
                            if (!started)
                            {
                                decodedData.Clear();
                                return decodedData.ToArray();
                            }
                            if (escaped)
                            {
                                decodedData.Clear();
                                return decodedData.ToArray();
                            }
                            escaped = true;
                            break;
                        case 0xFB:  // seralize
                            if (!started)
                            {
                                decodedData.Clear();
                                return decodedData.ToArray();
                            }
                            if (escaped)
                            {
                                decodedData.Clear();
                                return decodedData.ToArray();
                            }
                            decodedData.Add(currData.ToArray());
                            currData.Clear();
                            break;
                        default:    // 通常データ
                            if (!started)
                            {
                                decodedData.Clear();
                                return decodedData.ToArray();
                            }
                            if (escaped)
                            {
                                if (!((buffer[i] <= 0xFA) && (buffer[i] >= 0xF6)))
                                {
                                    decodedData.Clear();
                                    return decodedData.ToArray();
                                }
                                currData.Add((byte)(buffer[i] + 0x05));
                                escaped = false;
                            }
                            else
                            {
                                currData.Add(buffer[i]);
                            }
                            break;

                    }
                }

            }
            decodedData.Clear();
            return decodedData.ToArray();
        }

        public static string EncodingByteArrayToString(byte[] data)
        {
            if (data == null || data.Length == 0) return "";
            try{
            return Encoding.Unicode.GetString(data);
            }catch(Exception ex)
            {
                logger.Error(ex.ToString());
                return "";
            }
        }
        public static byte[] EncodingStringToByteArray(string str)
        {
            if (string.IsNullOrEmpty(str)) return new byte[] { };
            try{
            return Encoding.Unicode.GetBytes(str);
            }catch(Exception ex)
            {
                logger.Error(ex.ToString());
                return new byte[] { };
            }
        }
    }

    sealed class SupportSerializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            int pos = typeName.IndexOf(',');
            if (pos > 0 && typeName.StartsWith("System.Collections.Generic.List`1[["))
            {
                typeName = typeName.Substring(0, pos) + ", " + Assembly.GetExecutingAssembly().FullName + "]]";
                return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
            }

            assemblyName = Assembly.GetExecutingAssembly().FullName;
            if (assemblyName.StartsWith("Enc,"))
            {
                assemblyName = Assembly.GetEntryAssembly().FullName;
            }
            return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
        }
    }

    public abstract class IlutonLogger
    {
        protected IlutonLogger(string name, string version = null)
        {
            Name = name;
            Version = version;
        }

        protected string Name { get; }
        protected string Version { get; }

        private string StringLogFormat(DateTime time, string log, string type, string file, int line)
        {
            if (string.IsNullOrEmpty(Version)) return $"{time:yyyy-MM-dd hh.mm.ss ffffff tt} {type} {Name} [{file} : {line}] {log}";
            return $"{time:yyyy-MM-dd hh.mm.ss ffffff tt} {type} {Name} [{file} : {line}] [{Version}] {log}";
        }
        protected abstract void WriteLog(string log);

        public void Info(string info = "")
        {
            var time = DateTime.Now;
            var st = new StackFrame(1, true);
            WriteLog(StringLogFormat(time, info, "INFO", st.GetMethod().Name, st.GetFileLineNumber()));
        }

        public void Warn(string info)
        {
            var time = DateTime.Now;
            var st = new StackFrame(1, true);
            WriteLog(StringLogFormat(time, info, "WARN", st.GetMethod().Name, st.GetFileLineNumber()));
        }

        public void Error(string info)
        {
            var time = DateTime.Now;
            var st = new StackFrame(1, true);
            WriteLog(StringLogFormat(time, info, "ERROR", st.GetMethod().Name, st.GetFileLineNumber()));
        }

        public static IlutonLogger GetLogger(string name, string version = null)
        {
            return new IlutonLoggerFile(name, version);
        }
    }
}
