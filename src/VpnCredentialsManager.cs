using System;

namespace Lanratra.VPN
{
    /// <summary>
    /// The VPN account (username and password) the SDK dials with, as received from /auth/me.
    /// Held in memory; the copy that survives a restart is AccountCredentialsManager's
    /// DPAPI-protected file, which TryRehydrateCredentials reads back.
    /// Process-wide state; every member holds _lockObject.
    /// </summary>
    public static class VpnCredentialsManager
    {
        private static readonly object _lockObject = new object();
        private static string _username;
        private static string _password;

        public static void SetCredentials(string username, string password)
        {
            lock (_lockObject)
            {
                _username = username;
                _password = password;

                try
                {
                    AccountCredentialsManager.SetAccountCredentials(username, password);
                }
                catch (ArgumentException)
                {
                    // Blank values are not stored; the in-memory pair still stands for this run.
                }
            }
        }

        /// <summary>True only for the pair held in memory; the stored copy is not read.</summary>
        public static bool HasValidCredentials()
        {
            lock (_lockObject)
            {
                return !string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_password);
            }
        }

        /// <summary>
        /// After a restart, takes the stored pair back into memory. Returns whether a pair is held
        /// afterwards.
        /// </summary>
        public static bool TryRehydrateCredentials()
        {
            lock (_lockObject)
            {
                if (!AccountCredentialsManager.HasValidCredentials())
                    return HasValidCredentials();

                _username = AccountCredentialsManager.GetUsername();
                _password = AccountCredentialsManager.GetPassword();
                return HasValidCredentials();
            }
        }

        public static string GetUsername()
        {
            lock (_lockObject)
            {
                return _username;
            }
        }

        public static string GetPassword()
        {
            lock (_lockObject)
            {
                return _password;
            }
        }

        /// <summary>Forgets the pair, in memory and on disk, so no later start can rehydrate it.</summary>
        public static void ClearCredentials()
        {
            lock (_lockObject)
            {
                _username = null;
                _password = null;
                AccountCredentialsManager.ClearCredentials();
            }
        }
    }
}
