using System;
using System.Collections.Generic;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Utils
{
    /// <summary>
    /// In-memory answers kept for the signed-in session, each for a number of minutes. A missing
    /// or expired entry reads as default (null for classes), so callers fetch again. Cleared on
    /// logout; nothing is written to disk.
    /// </summary>
    public static class SessionCacheManager
    {
        // The account's subscription, as last seen by a subscription or entitlement check.
        private const string SubscriptionKey = "subscription";

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        private sealed class Entry
        {
            public object Value;
            public DateTime ExpiresUtc;
        }

        public static T Get<T>(string key)
        {
            lock (_lock)
            {
                if (!_entries.TryGetValue(key, out Entry entry))
                    return default;

                if (DateTime.UtcNow >= entry.ExpiresUtc)
                {
                    _entries.Remove(key);
                    return default;
                }

                // A value stored under another type reads as a miss rather than throwing.
                return entry.Value is T value ? value : default;
            }
        }

        /// <summary>Replaces any earlier entry; zero or fewer minutes stores nothing usable.</summary>
        public static void Set<T>(string key, T value, int minutes)
        {
            Store(key, value, DateTime.UtcNow.AddMinutes(minutes));
        }

        public static void Remove(string key)
        {
            lock (_lock)
            {
                _entries.Remove(key);
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                _entries.Clear();
            }
        }

        /// <summary>
        /// Keeps the latest subscription for the rest of the session: each check overwrites it and
        /// logout clears it.
        /// </summary>
        public static void SetSubscription(SubscriptionData subscription)
        {
            Store(SubscriptionKey, subscription, DateTime.MaxValue);
        }

        private static void Store(string key, object value, DateTime expiresUtc)
        {
            lock (_lock)
            {
                _entries[key] = new Entry { Value = value, ExpiresUtc = expiresUtc };
            }
        }
    }
}
