using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenmeLia
{
    /// <summary>Local settings, stored as config.json by ClientStore.</summary>
    public sealed class AppConfig
    {
        private const string PasswordChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// JavaScriptSerializer runs this constructor and then sets only the fields present in the
        /// file.
        /// </summary>
        public AppConfig()
        {
            // Values that stay when a field is missing from config.json.
            AccessPassword = "";
            UnattendedPassword = "";
            SharedFolder = "";
            PreferredTcpPort = Protocol.DefaultTcpPort;
            TechnicianName = "";
            RelayServerAddress = "";
            CloudAccountUser = "";
            CloudAccountKey = "";
            CloudLastSync = "";
            AutoStartWithWindows = false;
            MinimizeToTrayOnClose = true;
        }

        public string AccessPassword { get; set; }
        public string UnattendedPassword { get; set; }
        public string SharedFolder { get; set; }
        public int PreferredTcpPort { get; set; }
        public string TechnicianName { get; set; }
        public string RelayServerAddress { get; set; }
        public string CloudAccountUser { get; set; }
        public string CloudAccountKey { get; set; }
        public string CloudLastSync { get; set; }
        public bool AutoStartWithWindows { get; set; }
        public bool MinimizeToTrayOnClose { get; set; }

        /// <summary>First-run settings: a random access password and the default folder.</summary>
        public static AppConfig CreateDefault()
        {
            AppConfig config = new AppConfig();
            // Six characters from 62 give 62^6 possible passwords, about 5.7e10.
            config.AccessPassword = GenerateRandomPassword(6);
            config.SharedFolder = GetDefaultSharedFolder();
            return config;
        }

        public static string GetDefaultSharedFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FenmeLia");
        }

        /// <summary>
        /// A length of zero or less returns an empty string.
        /// </summary>
        public static string GenerateRandomPassword(int length)
        {
            StringBuilder sb = new StringBuilder(length);
            byte[] buffer = new byte[1];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                while (sb.Length < length)
                {
                    rng.GetBytes(buffer);
                    // Bytes at or above 248 (= 4 * 62) are skipped so every character is equally likely.
                    if (buffer[0] < 248)
                    {
                        // For example, byte 70 gives index 8, which is 'I'. Each index is reached
                        // by exactly four byte values.
                        sb.Append(PasswordChars[buffer[0] % PasswordChars.Length]);
                    }
                }
            }
            return sb.ToString();
        }
    }
}
