using MSMQEmailService_Belverex.Utility;
using System;
using System.Security.Cryptography;
using System.Text;

namespace CryptoLib
{
    /// <summary>
    /// AES-256-CBC with the key of the cryptoKey setting (Base64); a cipher text is the Base64 of the 16-byte IV followed by the encrypted bytes
    /// </summary>
    public static class Crypto
    {
        public static string DecryptString(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] iv = new byte[16];
            Array.Copy(data, iv, iv.Length);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Convert.FromBase64String(Config.CryptoKey), iv))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
            }
        }
    }
}
