using System;
using System.Security.Cryptography;
using System.Text;

namespace FenmeLia
{
    /// <summary>AES-256-CBC helpers: packet payloads and the cloud copy of the client list.</summary>
    public static class CryptoHelper
    {
        /// <summary>Returns IV (16 bytes) + ciphertext.</summary>
        public static byte[] EncryptBytes(byte[] key32, byte[] plain)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key32;
                aes.GenerateIV();
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    byte[] cipher = enc.TransformFinalBlock(plain ?? new byte[0], 0, plain == null ? 0 : plain.Length);
                    byte[] result = new byte[16 + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, 16);
                    Buffer.BlockCopy(cipher, 0, result, 16, cipher.Length);
                    return result;
                }
            }
        }

        public static byte[] DecryptBytes(byte[] key32, byte[] data)
        {
            if (data == null || data.Length < 32 || data.Length % 16 != 0)
                throw new CryptographicException("Dados cifrados inválidos.");
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key32;
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(data, 16, data.Length - 16);
            }
        }

        public static string EncryptCloudJson(string email, string passHash, string json)
        {
            byte[] enc = EncryptBytes(CloudKey(email, passHash), Encoding.UTF8.GetBytes(json ?? ""));
            return Convert.ToBase64String(enc);
        }

        public static string DecryptCloudJson(string email, string passHash, string b64)
        {
            if (string.IsNullOrEmpty(b64))
                return "";
            byte[] plain = DecryptBytes(CloudKey(email, passHash), Convert.FromBase64String(b64.Trim()));
            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] CloudKey(string email, string passHash)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes((email ?? "") + "|" + (passHash ?? "")));
        }
    }
}
