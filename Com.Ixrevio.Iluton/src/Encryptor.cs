using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Com.Ixrevio.Iluton
{
    static public class Encryptor
    {
        //警告：跟机密有关的代码，请使用Aes一族的Managed算法！
        private static IlutonLogger logger = IlutonLogger.GetLogger("Encryptor");

        private static readonly byte[] Key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] IV = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        ///<summary>A general decryptor method that deserializes an encrypted object to T type. This method should only be called when the passed parameters are all legitimate. This method needs a FullTrust level.</summary>
        /// <param name="file">The file that holds the encrypted data.</param>
        /// <returns>T type object that contains the data in the passed file.</returns>
        public static T DecryptObjectFromFile<T>(String file)
        {
            try
            {
                // Create an Aes object with the specified key and IV. 
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key;
                    aes.IV = IV;
                    aes.Padding = PaddingMode.Zeros;
                    aes.Mode = CipherMode.CBC;

                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                    // Create the streams used for decryption.
                    using (FileStream fsDecrypt = new FileStream(file, FileMode.Open, FileAccess.Read))
                    using (CryptoStream csDecrypt = new CryptoStream(fsDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        //反序列化遇到了版本问题
                        bf.Binder = new SupportSerializationBinder();
                        var res = bf.Deserialize(csDecrypt);
                        if (res is T)
                        {
                            var obj = (T)res;
                            return obj;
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

        /// 解密Json字符串，因为基本上是非敏感信息，所以用了最简单的方法
        public static object DecryptStringFromFile(string file)
        {
            try
            {
                string s;
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    s = sr.ReadToEnd();
                    var b = Convert.FromBase64String(s);
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = Key;
                        aes.IV = IV;
                        aes.Padding = PaddingMode.PKCS7;
                        aes.Mode = CipherMode.CBC;

                        // Create a decrytor to perform the stream transform.
                        ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                        // Create the streams used for decryption.
                        using (MemoryStream ms = new MemoryStream(b))
                        using (CryptoStream csDecrypt = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        using (StreamReader reader = new StreamReader(csDecrypt))
                        {
                            return JsonConvert.DeserializeObject(reader.ReadToEnd());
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

        /// <summary>A general encryptor method that serializes an object of type T to a file.</summary>
        /// <param name="obj">Type T object.</param>
        /// <param name="destFile">The destination file to store the object.</param>
        public static void EncryptObjectToFile<T>(T obj, String destFile)
        {
            if (System.IO.File.Exists(destFile))
                System.IO.File.Delete(destFile);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;    //两个独立的类，Aes和Rijndael(Aes是Rijndael中的AesManaged类)，需要确保使用同样的Key和IV，才能与另一方兼容，具体说明见https://blog.grio.com/2013/08/why-interoperating-aes-rijndael-encryption-across-microsoft-and-net-platforms-can-lead-to-padding-errors.html
                aes.IV = IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.Zeros;

                // Create a encrytor to perform the stream transform.
                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                // Create the streams used for encryption.
                using (FileStream fs = new FileStream(destFile, FileMode.Create, FileAccess.Write))
                using (CryptoStream cs = new CryptoStream(fs, encryptor, CryptoStreamMode.Write))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    //反序列化遇到了版本问题
                    bf.Binder = new SupportSerializationBinder();
                    bf.Serialize(cs, obj);
                }
            }
        }

        #region STRING

        /// <summary>Encrypt the given string with AES and then generate a byte array.</summary>
        /// <param name="plainText">The plain text that is going to be encrypted.</param>
        /// <returns>Byte array that contains the IV and cipher text.</returns>
        public static byte[] EncryptStringToBytes_Aes(string plainText)
        {

            byte[] encrypted;
            byte[] iv;
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                // Create new unique IV for each encryption
                aes.GenerateIV();
                iv = aes.IV;

                aes.Mode = CipherMode.CBC;

                // Create an encrytor to perform the stream transform.
                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {

                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // combine IV and encrypted text so it can be decrypted. The byte array returned from this function can be used for file export
            var combinedIvCt = new byte[iv.Length + encrypted.Length];
            Array.Copy(iv, 0, combinedIvCt, 0, iv.Length);
            Array.Copy(encrypted, 0, combinedIvCt, iv.Length, encrypted.Length);

            return combinedIvCt;

        }

        /// <summary>Decrypt the given byte array (contains <c>IV</c> and cipher text) with AES. The byte array is usually stored through the EncryptStringToBytes_aes method.</summary>
        /// <param name="cipherTextCombined">The cipher text that contains IV and key of the message. This cipher text is deemed to be the incoming byte array store 
        /// the IV and cipher tect, this byte array is usually created by the EncryptStringToBytes_aes method.</param>
        /// <returns>The decrypted text.</returns>
        public static string DecryptStringFromBytes_Aes(byte[] cipherTextCombined)
        {

            string decrypted = null;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;

                var iv = new byte[aes.BlockSize / 8];
                var cipherText = new byte[cipherTextCombined.Length - iv.Length];

                Array.Copy(cipherTextCombined, iv, iv.Length);
                Array.Copy(cipherTextCombined, iv.Length, cipherText, 0, cipherText.Length);

                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            //Read the decrypted bytes from the decrypted stream and place them in a string.
                            decrypted = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return decrypted;

        }
        #endregion STRING

        #region 序列化解序列化


        public static byte[] ObjectToByteArray(Object obj)
        {
            if (obj == null)
                return null;
            return Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(obj));
        }

        public static bool ObjectToByteArrayJson(Object obj, string destFile)
        {
            if (obj == null)
                return false;

            try
            {
                if (System.IO.File.Exists(destFile))
                    System.IO.File.Delete(destFile);

                System.IO.File.WriteAllText(destFile, Convert.ToBase64String(Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(obj))));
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
            var s = Encoding.Unicode.GetString(arrBytes);
            try
            {
                return JsonConvert.DeserializeObject<T>(s);
            }
            catch(Exception ex)
            {
                logger.Error("JsonConvert.DeserializeObject failed, length " + s.Length);
                throw ex;
            }
        }

        public static T FileJsonToObject<T>(string destFile)
        {
            if (!System.IO.File.Exists(destFile))
                return default(T);

            return ByteArrayToObject<T>(Convert.FromBase64String(System.IO.File.ReadAllText(destFile)));
        }

        #endregion 序列化解序列化

        #region 管道流通信专用

        /* 设计
         * 0xff 0xfd 为起始，0xfe 为结束，每一个子元素后面用 0xfb 切分
         * 0xff 0xfd data(bytes形式) 0xfb ...(data 0xfb)... 0xfe
         * 
         * 子元素中 >= 0xfb 的字节，前面加上一个 0xfc，并 -5 存放
         * 解码时 0xfc 后面的字节 +5 还原
         * 
         * 并不支持分片
         * */

        public static byte[] EncodeBufferNamedPipe(params byte[][] datas)
        {
            List<byte> result = new List<byte>();
            result.Add(0xff);
            result.Add(0xfd);
            if (datas != null && datas.Length > 0)
            {
                for (int i = 0; i < datas.Length; i++)
                {
                    if (datas[i] != null && datas[i].Length > 0)
                    {
                        for (int j = 0; j < datas[i].Length; j++)
                        {
                            if (datas[i][j] >= 0xfb)
                            {
                                result.Add(0xfc);
                                result.Add((byte)(datas[i][j] - 0x05));
                            }
                            else
                            {
                                result.Add(datas[i][j]);
                            }
                        }
                    }
                    result.Add(0xfb);
                }
            }
            result.Add(0xfe);
            return result.ToArray();
        }

        public static byte[][] DecodeBufferNamedPipe(byte[] buffer)
        {
            /*
             * 异常规则
             * 每一个起始标志只能出现一个
             * 每一个结果标志只能出现一个
             * 每一个分隔符后面若有-5修正，只能出现一次
             */
            List<byte[]> result = new List<byte[]>();
            if (buffer != null && buffer.Length > 0)
            {
                bool begin = false;
                bool addfive = false;
                List<byte> datacache = new List<byte>();
                for (int i = 0; i < buffer.Length; i++)
                {
                    switch (buffer[i])
                    {
                        case 0xff:
                            if (begin)
                            {
                                result.Clear();
                                return result.ToArray();
                            }
                            break;
                        case 0xfe:
                            if (!begin)
                            {
                                result.Clear();
                                return result.ToArray();
                            }

                            return result.ToArray();
                        case 0xfd:
                            if (begin)
                            {
                                result.Clear();
                                return result.ToArray();
                            }
                            begin = true;
                            break;
                        case 0xfc:
                            if (!begin)
                            {
                                result.Clear();
                                return result.ToArray();
                            }

                            if (addfive)
                            {
                                result.Clear();
                                return result.ToArray();
                            }
                            addfive = true;
                            break;
                        case 0xfb:
                            if (!begin)
                            {
                                result.Clear();
                                return result.ToArray();
                            }

                            if (addfive)
                            {
                                result.Clear();
                                return result.ToArray();
                            }
                            result.Add(datacache.ToArray());
                            datacache.Clear();
                            break;
                        default:
                            if (!begin)
                            {
                                result.Clear();
                                return result.ToArray();
                            }

                            if (addfive)
                            {
                                if (buffer[i] > 0xfa || buffer[i] < 0xf6)
                                {
                                    result.Clear();
                                    return result.ToArray();
                                }
                                datacache.Add((byte)(buffer[i] + 0x05));
                                addfive = false;
                            }
                            else
                            {
                                datacache.Add(buffer[i]);
                            }
                            break;
                    }
                }
            }
            result.Clear();
            return result.ToArray();
        }

        public static string EncodingByteArrayToString(byte[] data)
        {
            if (data == null || data.Length == 0)
                return "";

            try
            {
                return Encoding.Unicode.GetString(data);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return "";
            }
        }

        public static byte[] EncodingStringToByteArray(string str)
        {
            if (string.IsNullOrEmpty(str))
                return new byte[0];

            try
            {
                return Encoding.Unicode.GetBytes(str);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return new byte[0];
            }
        }

        #endregion 管道流通信专用
    }


    /*
    * Java和C#的一样，会对结构变化非常敏感，对于经常变化的Class文件，Windows提供了Ngen，这是一个后台，会在程序运行过程中以优化众多方法为目的来即时编译Class文件
    * 可是此后台权限很高，暂定不使用。
    * 
    * 反序列化遇到了版本问题，出现异常错误的部分
    * Assembly(元数据) 变了
    * Module（类型） 变了 不管是否启用Ngen
    * 只有类型变了，才会导致 异常错误
    */
    // Only types of this assembly (and lists of them) are bound: any other type throws, so the
    // formatter never falls back to loading the type that the file names.
    internal sealed class SupportSerializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            int i = typeName.IndexOf(',');
            if (i > 0 && typeName.StartsWith("System.Collections.Generic.List`1[["))
            {
                typeName = typeName.Substring(0, i) + ", " + Assembly.GetExecutingAssembly().FullName + "]]";
                return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName), true);
            }
            else
            {
                assemblyName = Assembly.GetExecutingAssembly().FullName;
                if (assemblyName.StartsWith("Enc,"))
                {
                    assemblyName = Assembly.GetEntryAssembly().FullName;
                }
                return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName), true);
            }
        }
    }
}
