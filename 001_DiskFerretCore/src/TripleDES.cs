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

        public string Decrypt(string stored)
        {
            using (var des = System.Security.Cryptography.TripleDES.Create())
            using (ICryptoTransform decryptor = des.CreateDecryptor(key_, iv_))
            {
                byte[] data = Convert.FromBase64String(stored);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
