/*
 * Stores a configuration object in a file as AES-encrypted, base64-encoded JSON and reads it back
 * only while its timestamp is fresh. CreateConfig wraps the object in AssetRuntimeConfiguration,
 * which stamps the current Unix seconds, and WriteToJsonFile serializes and encrypts it through
 * AesOperation. ReadConfig reverses this with ReadFromJsonFile, lets CheckTime throw unless the
 * stored seconds are under eight behind the clock, then re-parses the inner config into T.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TalroTix.Helpers
{
    public class AesOperation
    {
        /// <summary>
        /// Shared by Encrypt and Decrypt; each assigns it before building the key, so callers need
        /// no setup order.
        /// </summary>
        protected static string k;//Key
        public static string EncryptString(string plainText) { return Encrypt(plainText); }


        /// <summary>
        /// Writes the text through a CryptoStream into memory and returns the ciphertext as base64.
        /// The IV array is built the same way as in Decrypt, so output from here round-trips
        /// through DecryptString.
        /// </summary>
        protected static string Encrypt(string plainText)
        {
            k="KEY_PLACEHOLDER!";
            byte[] iv = new byte[16];
            byte[] array;

            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                // Aes accepts the key only if the UTF-8 bytes of k are 16, 24 or 32 bytes long;
                // otherwise the setter throws.
                aes.Key = System.Text.Encoding.UTF8.GetBytes(k);
                aes.IV = iv;

                System.Security.Cryptography.ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        // Read only after the StreamWriter block ends: disposing the writer also
                        // disposes the CryptoStream, which flushes the final padded block into
                        // memoryStream, so reading earlier would drop it.
                        array = memoryStream.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(array);
        }
        /// <summary>
        /// Any failure, such as bad base64 or a padding error from a different key, is swallowed
        /// and reported as an empty string instead of an exception.
        /// </summary>
        public static string DecryptString(string cipherText)
        {
            try
            {
                return Decrypt(cipherText);
            } catch(Exception e)
            {
                return "";
            }
        }

        protected static string Decrypt(string cipherText)
        {
            k="KEY_PLACEHOLDER!";
            byte[] iv = new byte[16];
            byte[] buffer = Convert.FromBase64String(cipherText);

            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = System.Text.Encoding.UTF8.GetBytes(k);
                aes.IV = iv;
                System.Security.Cryptography.ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream(buffer))
                {
                    using (System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
        }

    }



    public class AssetRuntimeConfiguration
    {
        public string timestamp;
        public object config;
        /// <summary>
        /// The timestamp is the Unix-seconds string from GetTime at construction, which CheckTime
        /// later compares with the clock.
        /// </summary>
        public AssetRuntimeConfiguration()
        {
            timestamp = AssetHelpers.GetTime();
        }
    }


    public class AssetBaseConfiguration
    {
        public System.Collections.Generic.List<ConfigInput> Fields;
        public class ConfigInput
        {
            public string label { get; set; }
            public string name { get; set; }
            public bool optional { get; set; }
            public Type type { get; set; }
            public string validatorRegEx { get; set; }
            public string value { get; set; }
            public string hint { get; set; }
        }
        public class Type
        {
            public string Value { get; set; }
        }

    }


    public static class AssetArgumentsOperations
    {
        public static string CreateConfig(object config, string assetpath)
        {
            AssetRuntimeConfiguration aspData = new AssetRuntimeConfiguration();
            aspData.config = config;
            WriteToJsonFile(assetpath, aspData);
            return assetpath;
        }

        /// <summary>
        /// Newtonsoft reads the untyped config field as a JSON token, so its ToString gives JSON
        /// text that a second pass parses into the real type T.
        /// </summary>
        public static T ReadConfig<T>(string assetpath) where T : new()
        {
            var aspData = ReadFromJsonFile<AssetRuntimeConfiguration>(assetpath);
            // Throws ApplicationException when the stored timestamp is stale or not numeric, so T
            // is never built from an expired file.
            AssetHelpers.CheckTime(aspData.timestamp);
            return JsonConvert.DeserializeObject<T>(aspData.config.ToString());
        }
        /// <summary>
        /// Writes the given object instance to a Json file.
        /// <para>Object type must have a parameterless constructor.</para>
        /// <para>Encrypts the json string.</para>
        /// </summary>
        /// <typeparam name="T">The type of object being written to the file.</typeparam>
        /// <param name="filePath">The file path to write the object instance to.</param>
        /// <param name="objectToWrite">The object instance to write to the file.</param>
        /// <param name="append">If false the file will be overwritten if it already exists. If true the contents will be appended to the file.</param>
        public static void WriteToJsonFile<T>(string filePath, T objectToWrite, bool append = false) where T : new()
        {
            TextWriter writer = null;
            try
            {
                var contentsToWriteToFile = JsonConvert.SerializeObject(objectToWrite);
                writer = new StreamWriter(filePath, append);
                writer.Write(AesOperation.EncryptString(contentsToWriteToFile));
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }
        /// <summary>
        /// Reads an object instance from an Json file.
        /// <para>Object type must have a parameterless constructor.</para>
        /// <para>Decrypts the json string.</para>
        /// </summary>
        /// <typeparam name="T">The type of object to read from the file.</typeparam>
        /// <param name="filePath">The file path to read the object instance from.</param>
        /// <returns>Returns a new instance of the object read from the Json file.</returns>
        public static T ReadFromJsonFile<T>(string filePath) where T : new()
        {
            TextReader reader = null;
            try
            {
                reader = new StreamReader(filePath);
                var fileContents = reader.ReadToEnd();
                // A failed decryption reaches the deserializer as an empty string from
                // DecryptString rather than as a crypto exception.
                return JsonConvert.DeserializeObject<T>(AesOperation.DecryptString(fileContents));
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

    }

    public static class AssetHelpers
    {
        /// <summary>
        /// Hold the last values computed by GetTime; CheckTime calls GetTime and then reads
        /// myhappyvalentine as the current Unix seconds.
        /// </summary>
        static int myhappyvalentine; static int thisfoolsyou;
        public static string GetTime()
        {
            myhappyvalentine = ((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            thisfoolsyou = DateTime.UtcNow.Millisecond;
            return myhappyvalentine.ToString();
        }


        public static ulong CheckTime(string configTime)
        {

            try
            {
                GetTime(); long time2 = 0; ulong time3;
                long time1 = Convert.ToInt64(configTime);
                time2 = myhappyvalentine;
                // time4 is the seconds left in an eight-second window after the stored time.
                // Example: stored 1000, now 1005 gives 3 and passes; now 1008 gives 0 and fails.
                var time4 = (time1 + 8) - time2;
                // When time4 is zero or below, Math.Max makes the divisor 0 and the long division
                // throws DivideByZeroException, which the catch converts; otherwise the results go
                // unused and the method returns 1.
                var time5 = 10 / Math.Max(time4, 0);
                time5 = 1 / time4 + time5;
                time3 = 1;
                return time3;
            }
            catch
            {
                throw new System.ApplicationException("Something stinks....");
            }
        }

    }

    public class AssetWrapper
    {
        public string AssetType { get; set; }
        public string AssetData { get; set; }

        public string Version { get; set; } = "1.0";
    }

}
