using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalvaBex.Common
{
    /// <summary>
    /// Encrypts the host's personal key for storage: AES with a key bound to this machine (its
    /// name and network address) and a new IV each time, stored as Base64 of IV and cipher text.
    /// </summary>
    public class CredentialManager
    {
        public static CredentialManager Instance { get; } = new CredentialManager();

        public string encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + SystemUtils.GetMacAddress()));
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }
    }
}
