/*
 * Keeps one account username and password in static memory and persists the pair to a per-user
 * file under the application-data folder, encrypted with Windows DPAPI for the current user. Every
 * public method takes a single lock. The getters and HasValidCredentials read the file when the
 * cached value is empty, so a new process picks up a pair saved earlier. Loading tries DPAPI
 * first; on a CryptographicException it reads the bytes as the earlier XOR format and, once a
 * complete pair is found, rewrites the file through DPAPI. Saving and loading swallow their own
 * errors, so the only exception a caller sees is the argument check on set.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Lanratra.VPN
{
    public static class AccountCredentialsManager
    {
        /// <summary>
        /// Guards both cached fields and the file; C# locks are reentrant, so
        /// GetCredentialsForLogging can call the getters while already holding it.
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Resolved once when the type initializes, from the running user's roaming
        /// application-data folder.
        /// </summary>
        private static readonly string CredentialsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LanratraVPN", "account_credentials.dat");

        // Store credentials in memory to avoid repeated file reads
        private static string _accountUsername;
        private static string _accountPassword;

        /// <summary>
        /// Validation runs before any state changes, so a rejected call leaves both cache and file
        /// untouched. The cache is written before the save, so if saving fails silently this
        /// process still sees the new pair while a restart loads whatever file remained.
        /// </summary>
        public static void SetAccountCredentials(string username, string password)
        {
            lock (_lockObject)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                    {
                        throw new ArgumentException("Account credentials cannot be null or empty");
                    }

                    _accountUsername = username;
                    _accountPassword = password;

                    // Save to file for persistence across service restarts
                    SaveCredentialsToFile(username, password);

                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public static string GetUsername()
        {
            lock (_lockObject)
            {
                // A null or empty value triggers a load; if the file is missing or unreadable the
                // field stays null and null is returned.
                if (string.IsNullOrEmpty(_accountUsername))
                {
                    LoadCredentialsFromFile();
                }
                return _accountUsername;
            }
        }

        public static string GetPassword()
        {
            lock (_lockObject)
            {
                if (string.IsNullOrEmpty(_accountPassword))
                {
                    LoadCredentialsFromFile();
                }
                return _accountPassword;
            }
        }

        /// <summary>
        /// The load assigns both fields together or neither, so this final check only passes when
        /// the file yielded a full pair.
        /// </summary>
        public static bool HasValidCredentials()
        {
            lock (_lockObject)
            {
                // Check in-memory credentials first
                if (!string.IsNullOrEmpty(_accountUsername) && !string.IsNullOrEmpty(_accountPassword))
                {
                    return true;
                }

                // Try to load from file if not in memory
                LoadCredentialsFromFile();

                return !string.IsNullOrEmpty(_accountUsername) &&
                       !string.IsNullOrEmpty(_accountPassword);
            }
        }

        /// <summary>
        /// Memory is cleared first, so even if the delete throws and is ignored, this process
        /// reports no credentials, though a later load could restore them from the surviving file.
        /// </summary>
        public static void ClearCredentials()
        {
            lock (_lockObject)
            {
                _accountUsername = null;
                _accountPassword = null;

                try
                {
                    if (File.Exists(CredentialsFile))
                    {
                        File.Delete(CredentialsFile);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public static string GetCredentialsForLogging()
        {
            lock (_lockObject)
            {
                // The password is reduced to "***" or "NULL"; calling the getters here may load
                // from the file.
                return $"Username={GetUsername() ?? "NULL"}, Password={(string.IsNullOrEmpty(GetPassword()) ? "NULL" : "***")}";
            }
        }

        private static void SaveCredentialsToFile(string username, string password)
        {
            try
            {
                // Ensure directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(CredentialsFile));

                // The anonymous type serializes to properties named username and password, the
                // exact names LoadCredentialsFromFile reads back.
                var credentials = new { username, password };
                string json = JsonConvert.SerializeObject(credentials);

                // Encrypt for the current Windows user to protect credentials
                byte[] encryptedData = EncryptData(Encoding.UTF8.GetBytes(json));
                File.WriteAllBytes(CredentialsFile, encryptedData);
            }
            catch (Exception)
            {
                // Non-critical error, continue anyway
            }
        }

        private static void LoadCredentialsFromFile()
        {
            try
            {
                if (!File.Exists(CredentialsFile))
                {
                    return;
                }

                byte[] encryptedData = File.ReadAllBytes(CredentialsFile);
                byte[] decryptedData;
                bool legacyFormat = false;
                // If the bytes are in neither format, the XOR output is either rejected by the
                // JSON parser, which deletes the file, or yields no usable pair and nothing is
                // loaded.
                try
                {
                    decryptedData = DecryptData(encryptedData);
                }
                catch (CryptographicException)
                {
                    // File written in the earlier XOR format
                    decryptedData = TransformLegacyData(encryptedData);
                    legacyFormat = true;
                }
                string json = Encoding.UTF8.GetString(decryptedData);

                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                try
                {
                    dynamic credentials = JsonConvert.DeserializeObject(json);
                    if (credentials != null)
                    {
                        string username = credentials.username?.ToString();
                        string password = credentials.password?.ToString();

                        // Both fields must be non-empty; a half-filled file leaves the cache as it
                        // was.
                        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                        {
                            _accountUsername = username;
                            _accountPassword = password;

                            // Rewriting through DPAPI means the next load takes the first branch;
                            // SaveCredentialsToFile takes no lock, so calling it here under the
                            // caller's lock is fine.
                            if (legacyFormat)
                            {
                                // Rewrite in the current format
                                SaveCredentialsToFile(username, password);
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                    // Delete corrupted file
                    try { File.Delete(CredentialsFile); } catch { }
                }
            }
            catch (Exception)
            {
            }
        }

        // Encryption methods to protect saved credentials
        private static byte[] EncryptData(byte[] data)
        {
            // Use Windows data protection bound to the current user
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        private static byte[] DecryptData(byte[] encryptedData)
        {
            return ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// XOR undoes itself, so this one routine decodes the earlier format. The key repeats every
        /// key.Length bytes: with the 32-byte SHA-256 key, byte 40 uses key[8].
        /// </summary>
        private static byte[] TransformLegacyData(byte[] data)
        {
            // Earlier format: XOR with a key derived from machine and user names
            byte[] key = GenerateKey();
            byte[] result = new byte[data.Length];

            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ key[i % key.Length]);
            }

            return result;
        }

        private static byte[] GenerateKey()
        {
            // Simple key generation based on machine name and user
            try
            {
                // The key depends on machine and user names, so a file in the earlier format reads
                // back only on the same machine under the same account.
                string keyString = Environment.MachineName + Environment.UserName + "LanratraVPNAccount";
                using (var sha256 = SHA256.Create())
                {
                    return sha256.ComputeHash(Encoding.UTF8.GetBytes(keyString));
                }
            }
            catch
            {
                // Used only if hashing throws; TransformLegacyData cycles over whatever length
                // this returns.
                return Encoding.UTF8.GetBytes("LanratraVPNAccountKey123456789012345678");
            }
        }
    }
}
