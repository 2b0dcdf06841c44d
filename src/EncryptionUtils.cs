/*
 * Builds and reads encrypted text envelopes. Each builder serializes a small JSON object
 * compactly, encrypts it with AES in ECB mode under a key made from a fresh random ten-character
 * prefix plus a fixed suffix, and returns the prefix followed by Base64 ciphertext. The two
 * decoders reverse this by splitting off the first ten characters to rebuild the key. The suffix
 * pairs builders with decoders: the login, save-login and re-login builders match GetDecryptData,
 * while GetUpdataInfo and GetNooneLoginText match GetDecryptInfoData. Each public wrapper turns
 * any exception into an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PeldaVio
{
    internal class EncryptionUtils
    {
        /// <summary>
        /// Returns the prefix followed by the ciphertext. For example, cpuId "a" and diskId "b"
        /// give the 26-byte JSON {"cpuId":"a","diskId":"b"}, which is padded to 32 bytes and
        /// Base64-encoded as 44 characters, so the result is 54 characters if the prefix is ten.
        /// </summary>
        public static string GetLoginText(string cpuId, string diskId)
        {
            string result;
            try
            {
                // The prefix is sent in clear at the front of the result because the reader needs
                // it to rebuild the key. ECB uses no IV, so this prefix is the only value that
                // changes per call.
                string str = CryptoRandomStringGenerator.Generate(10);
                // The UTF-8 byte length of prefix plus suffix must be 16, 24 or 32, or the Aes.Key
                // setter throws and the catch returns an empty string.
                string key = str + "<KEY1>";
                JObject jobject = new JObject();
                jobject["cpuId"] = cpuId;
                jobject["diskId"] = diskId;
                // Formatting.None keeps the JSON on one line with properties in insertion order,
                // so the reader gets exactly these keys in this order.
                string jsonString = jobject.ToString(Formatting.None);
                string cipherText = EncryptionUtils.AESEncrypt(jsonString, key);
                result = str + cipherText;
            }
            catch
            {
                // Any failure, such as a bad key size, reaches the caller only as an empty string.
                result = "";
            }
            return result;
        }

        public static string GetSaveLoginText(string cpuId, string diskId, string token, string userId)
        {
            string result;
            try
            {
                string str = CryptoRandomStringGenerator.Generate(10);
                string key = str + "<KEY1>";
                JObject jobject = new JObject();
                jobject["cpuId"] = cpuId;
                jobject["diskId"] = diskId;
                // Property order here is token then userId, the reverse of GetAppReLoginText, so
                // the two produce different plaintext for the same values.
                jobject["token"] = token;
                jobject["userId"] = userId;
                string jsonString = jobject.ToString(Formatting.None);
                string cipherText = EncryptionUtils.AESEncrypt(jsonString, key);
                result = str + cipherText;
            }
            catch
            {
                result = "";
            }
            return result;
        }

        public static string GetAppReLoginText(string cpuId, string diskId, string userId, string token)
        {
            string result;
            try
            {
                string str = CryptoRandomStringGenerator.Generate(10);
                string key = str + "<KEY1>";
                JObject jobject = new JObject();
                jobject["cpuId"] = cpuId;
                jobject["diskId"] = diskId;
                jobject["userId"] = userId;
                jobject["token"] = token;
                string jsonString = jobject.ToString(Formatting.None);
                string cipherText = EncryptionUtils.AESEncrypt(jsonString, key);
                result = str + cipherText;
            }
            catch
            {
                result = "";
            }
            return result;
        }

        public static string GetAppToWebText(string cpuId, string diskId, string userId, string token)
        {
            string result;
            try
            {
                string str = CryptoRandomStringGenerator.Generate(10);
                // Only the suffix differs from GetAppReLoginText, and a reader must append this
                // same suffix to the prefix to decrypt.
                string key = str + "<KEY2>";
                JObject jobject = new JObject();
                jobject["cpuId"] = cpuId;
                jobject["diskId"] = diskId;
                jobject["userId"] = userId;
                jobject["token"] = token;
                string jsonString = jobject.ToString(Formatting.None);
                string cipherText = EncryptionUtils.AESEncrypt(jsonString, key);
                result = str + cipherText;
            }
            catch
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Encrypts the caller's whole JSON object rather than building one. A null root throws
        /// inside the try and yields an empty string.
        /// </summary>
        public static string GetUpdataInfo(JObject root)
        {
            string result;
            try
            {
                string str = CryptoRandomStringGenerator.Generate(10);
                string key = str + "<KEY3>";
                string plainText = root.ToString(Formatting.None);
                string cipherText = EncryptionUtils.AESEncrypt(plainText, key);
                result = str + cipherText;
            }
            catch
            {
                result = "";
            }
            return result;
        }

        public static string GetNooneLoginText(string cpuId, string diskId)
        {
            string result;
            try
            {
                string str = CryptoRandomStringGenerator.Generate(10);
                string key = str + "<KEY3>";
                JObject jobject = new JObject();
                jobject["cpuId"] = cpuId;
                jobject["diskId"] = diskId;
                string jsonString = jobject.ToString(Formatting.None);
                string cipherText = EncryptionUtils.AESEncrypt(jsonString, key);
                result = str + cipherText;
            }
            catch
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Expects the builders' layout: the first ten characters are the key prefix and the rest
        /// is Base64 ciphertext. Input shorter than ten characters, non-Base64 text, a wrong key or
        /// bad padding makes a call below throw, and the result is then an empty string.
        /// </summary>
        public static string GetDecryptData(string data)
        {
            string result;
            try
            {
                string key = data.Substring(0, 10) + "<KEY1>";
                string cipherText = data.Substring(10);
                result = EncryptionUtils.AESDecrypt(cipherText, key);
            }
            catch
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Uses the same split as GetDecryptData but with the third suffix, matching GetUpdataInfo
        /// and GetNooneLoginText.
        /// </summary>
        public static string GetDecryptInfoData(string data)
        {
            string result;
            try
            {
                string key = data.Substring(0, 10) + "<KEY3>";
                string cipherText = data.Substring(10);
                result = EncryptionUtils.AESDecrypt(cipherText, key);
            }
            catch
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes of plainText with ECB and PKCS7 padding, then Base64-encodes
        /// them. The byte length is rounded up to the next multiple of 16, with a full extra block
        /// when it is already a multiple. Exceptions are not caught here.
        /// </summary>
        public static string AESEncrypt(string plainText, string key)
        {
            string result;
            using (Aes aes = Aes.Create())
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                aes.Key = keyBytes;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {
                    byte[] cipherBytes;
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                        // FlushFinalBlock writes the padded last block before ToArray reads the
                        // stream. Without it, the final block would be missing from the
                        // ciphertext.
                        cryptoStream.FlushFinalBlock();
                        cipherBytes = memoryStream.ToArray();
                    }
                    result = Convert.ToBase64String(cipherBytes);
                }
            }
            return result;
        }

        /// <summary>
        /// Reverses AESEncrypt under the same key-size rules. A FormatException from bad Base64 or
        /// a CryptographicException from a wrong key or bad padding propagates to the caller.
        /// </summary>
        public static string AESDecrypt(string cipherText, string key)
        {
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            string result;
            using (Aes aes = Aes.Create())
            {
                byte[] keyBytes = Encoding.UTF8.GetBytes(key);
                aes.Key = keyBytes;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {
                    byte[] plainBytes;
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
                        cryptoStream.FlushFinalBlock();
                        plainBytes = memoryStream.ToArray();
                    }
                    // Decoding assumes the plaintext was UTF-8, as AESEncrypt produces.
                    result = Encoding.UTF8.GetString(plainBytes);
                }
            }
            return result;
        }
    }
}
