using System;
using System.Threading.Tasks;
using Lanratra.VPN.Logging;
using Lanratra.VPN.Models;
using Lanratra.VPN.Properties;

namespace Lanratra.VPN.Services
{
    public class DataUsageTracker
    {
        private const string TAG = "[DataUsageTracker]";
        private readonly UsageService _usageService;
        private readonly SubscriptionService _subscriptionService;
        private long _lastBytesReceived;
        private long _lastBytesSent;
        private const decimal TRIAL_DATA_LIMIT_GB = 5.0m; // 5 GB
        private const int UPDATES_PER_SAVE = 5; // Save every 5 stat updates
        
        private decimal _packetTotalGB = 0; // In-memory only — not yet persisted
        private int _updateCounter = 0;
        private bool _isTracking = false;
        private bool _limitReached = false;

        public event EventHandler<DataLimitReachedEventArgs> DataLimitReached;

        public DataUsageTracker()
        {
            _usageService = new UsageService();
            _subscriptionService = new SubscriptionService();
        }

        /// <summary>
        /// Accumulated cumulative usage — reads from persisted storage
        /// </summary>
        public decimal CurrentUsageGB
        {
            get => Settings.Default.CumulativeUsageGB;
            private set
            {
                Settings.Default.CumulativeUsageGB = value;
                Settings.Default.Save(); // Persist immediately
            }
        }

        /// <summary>
        /// Clears the session counters and the limit flag; the persisted cumulative total is kept.
        /// </summary>
        public void StartTracking()
        {
            _isTracking = true;
            _lastBytesReceived = 0;
            _lastBytesSent = 0;
            _packetTotalGB = 0;
            _updateCounter = 0;
            _limitReached = false;
        }

        /// <summary>
        /// Stops tracking and flushes any un-persisted _packetTotalGB into CumulativeUsageGB,
        /// then best-effort syncs the total to the backend. The byte counters are reset
        /// regardless.
        /// </summary>
        public async Task StopTrackingAsync(string token, bool isTrial)
        {
            // Tracking stops first, so nothing adds to the session total while it is being saved.
            _isTracking = false;

            // Flush any un-persisted packets into cumulative usage so the end of the
            // session is not lost.
            if (_packetTotalGB > 0)
            {
                await SaveAndSyncUsageAsync(token, isTrial);
            }

            // Cleared even when the save failed, so a session's bytes are never counted twice on
            // the next start.
            _lastBytesReceived = 0;
            _lastBytesSent = 0;
            _packetTotalGB = 0; // Discard now-saved packets
            _updateCounter = 0;
        }

        /// <summary>
        /// Takes the tunnel's running byte totals. The first reading of a session is its baseline,
        /// and totals that fall (a new adapter) start a new one. Every UPDATES_PER_SAVE readings
        /// the session's data joins the saved total; a trial that reaches its cap raises
        /// DataLimitReached once.
        /// </summary>
        public void UpdateStats(long bytesReceived, long bytesSent, bool isTrial)
        {
            if (!_isTracking) return;

            bool baseline = (_lastBytesReceived == 0 && _lastBytesSent == 0)
                || bytesReceived < _lastBytesReceived || bytesSent < _lastBytesSent;
            if (!baseline)
                _packetTotalGB += BytesToGB(bytesReceived - _lastBytesReceived + bytesSent - _lastBytesSent);
            _lastBytesReceived = bytesReceived;
            _lastBytesSent = bytesSent;

            if (++_updateCounter >= UPDATES_PER_SAVE)
            {
                CurrentUsageGB += _packetTotalGB;
                _packetTotalGB = 0;
                _updateCounter = 0;
            }

            if (isTrial && !_limitReached && CurrentUsageGB + _packetTotalGB >= TRIAL_DATA_LIMIT_GB)
            {
                _limitReached = true;
                OnDataLimitReached(CurrentUsageGB + _packetTotalGB, TRIAL_DATA_LIMIT_GB);
            }
        }

        /// <summary>
        /// Zeroes the persisted total too, and saves it at once through the setter.
        /// </summary>
        public void ResetUsage()
        {
            CurrentUsageGB = 0;
            _packetTotalGB = 0;
            _updateCounter = 0;
            _limitReached = false;
        }

        /// <summary>
        /// Called when VPN disconnects. Commits _packetTotalGB to CumulativeUsageGB
        /// and syncs that cumulative value to the backend.
        /// </summary>
        private async Task SaveAndSyncUsageAsync(string token, bool isTrial)
        {
            try
            {
                // Commit session packets to cumulative total
                var updatedUsage = CurrentUsageGB + _packetTotalGB;
                // Saved locally before any network call, so the total survives an offline or
                // failed sync.
                CurrentUsageGB = updatedUsage; // Persists to Settings

                // Best-effort sync to backend
                if (isTrial && !string.IsNullOrEmpty(token))
                {
                    var userResponse = await _subscriptionService.GetCurrentUserAsync(token);
                    if (userResponse?.Success == true && userResponse.Data != null)
                    {
                        var userId = userResponse.Data.Id;
                        // Sync cumulative total, not isolated session
                        await _usageService.UpdateUsageAsync(userId, updatedUsage, TRIAL_DATA_LIMIT_GB);
                    }
                }

                _packetTotalGB = 0;
                _updateCounter = 0;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called on connect/login to sync the local cumulative counter from the
        /// backend. If the backend reports MORE consumed, the local counter is raised
        /// to it. Best-effort: on failure the local counter is kept.
        /// </summary>
        /// <param name="token">auth token (not used)</param>
        public async Task RefreshUsageFromBackendAsync(string token)
        {
            try
            {
                var usage = await _usageService.GetUsageAsync();
                if (usage?.Success == true && usage.Data != null)
                {
                    // Take the larger of local vs backend so neither an offline-saved
                    // session nor the backend's total is lost.
                    var merged = Math.Max(usage.Data.Used, CurrentUsageGB);
                    // Writes only on change, since each set saves the settings file.
                    if (merged != CurrentUsageGB)
                    {
                        CurrentUsageGB = merged;
                    }
                }
            }
            catch (Exception)
            {
                // Best-effort: keep the locally persisted counter on any failure.
            }
        }

        private decimal BytesToGB(long bytes)
        {
            // Binary gigabytes: 1,073,741,824 bytes give exactly 1 GB; 536,870,912 give 0.5.
            return (decimal)bytes / (1024 * 1024 * 1024);
        }

        private void OnDataLimitReached(decimal usedGB, decimal limitGB)
        {
            DataLimitReached?.Invoke(this, new DataLimitReachedEventArgs
            {
                UsedGB = usedGB,
                LimitGB = limitGB
            });
        }
    }

    public class DataLimitReachedEventArgs : EventArgs
    {
        public decimal UsedGB { get; set; }
        public decimal LimitGB { get; set; }
    }
}
