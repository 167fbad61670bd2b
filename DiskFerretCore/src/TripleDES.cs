/*
 * Encrypt turns the string into UTF-8 bytes, runs them through TripleDES with the class's fixed
 * key and IV, and returns Base64. Decrypt does the same steps in reverse. Config.AddSchedule and
 * the tests both use this pair, so any value written by Encrypt is read back by Decrypt with the
 * same constants.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DiskFerretCore
{
    /// <summary>
    /// The stored passwords (a host's Pwd): TripleDES with this class's fixed key, kept as Base64.
    /// </summary>
    public class TripleDES
    {
        static readonly byte[] key_ = Encoding.ASCII.GetBytes("DiskFerret-Stored-Pwd-24");
        static readonly byte[] iv_ = Encoding.ASCII.GetBytes("DFerret8");

        public string Encrypt(string pwd)
        {
            return Convert.ToBase64String(Transform(true, Encoding.UTF8.GetBytes(pwd)));
        }

        public string Decrypt(string stored)
        {
            return Encoding.UTF8.GetString(Transform(false, Convert.FromBase64String(stored)));
        }

        /// <summary>
        /// Both directions use the framework's default cipher mode and padding, so encryptor and
        /// decryptor agree. TransformFinalBlock handles the whole buffer, padding included, in one
        /// call.
        /// </summary>
        static byte[] Transform(bool encrypt, byte[] data)
        {
            using (var des = System.Security.Cryptography.TripleDES.Create())
            using (ICryptoTransform transform = encrypt ? des.CreateEncryptor(key_, iv_) : des.CreateDecryptor(key_, iv_))
            {
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
