using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Encryption of the library's data files: AES-256-CBC with a random IV per value, the key
    /// derived (PBKDF2) from the application name; the result is Base64 of IV followed by cipher text.
    /// </summary>
    public static class CryptoUtils
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("TouchpointAnalyticsClient.DataFiles");

        private static readonly Lazy<byte[]> Key = new Lazy<byte[]>(() =>
        {
            using (var derive = new Rfc2898DeriveBytes(TouchpointAnalyticsClientConstants.ApplicationName, Salt, 10000))
            {
                return derive.GetBytes(32);
            }
        });

        public static string EncryptString(string plainText)
        {
            using (var aes = Aes.Create())
            using (var output = new MemoryStream())
            {
                aes.Key = Key.Value;
                aes.GenerateIV();
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(plainText);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string DecryptString(string cipherText)
        {
            var data = Convert.FromBase64String(cipherText.Trim());
            using (var aes = Aes.Create())
            {
                aes.Key = Key.Value;
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        /// <summary>
        /// Stand-in: values hidden from a reader are not decoded in this build. The value is
        /// returned as stored, so a setting written in plain form (such as the loopback identity
        /// pool) is used as it is.
        /// </summary>
        public static string DecryptWithXor(string value, string key)
        {
            return value;
        }
    }
}
