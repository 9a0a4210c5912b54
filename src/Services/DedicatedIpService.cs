using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Lanratra.VPN.Models;

namespace Lanratra.VPN.Services
{
    // Mirrors what the server says about the user's dedicated IP and what one would cost.
    // The auth/me response and the /dedicated-ip check are what keep it current.
    internal static class DedicatedIpService
    {
        private const string TAG = "[DedicatedIp]";

        // Where someone buys one, in the browser.
        internal const string BuyUrl = "https://dash.fortisvpn.example/subscription#dedicated-ip";

        private static DedicatedIpInfo _current;
        private static DedicatedIpOffer _offer;

        // Set while waiting for the app to be activated again after the purchase page was opened.
        private static bool _watching;

        internal static event Action Changed;

        internal static DedicatedIpInfo Current { get { return _current; } }

        // What the server offered on the last fetch.
        internal static DedicatedIpOffer Offer { get { return _offer; } }

        internal static bool HasIp
        {
            get { return _current != null && _current.Enabled && !string.IsNullOrEmpty(_current.IpAddress); }
        }

        /// <summary>
        /// Replaces the mirrored state, even with null, and raises Changed on the caller's thread.
        /// After a fetch that is a thread-pool thread, because of ConfigureAwait(false).
        /// </summary>
        internal static void Update(DedicatedIpInfo info)
        {
            _current = info;

            var changed = Changed;
            if (changed != null)
                changed();
        }

        // What auth/me just reported about whether the user has a dedicated IP. When it
        // differs from what is known here, the full details are fetched.
        internal static void NoteFromAuthMe(DedicatedIpInfo summary)
        {
            if (summary == null)
                return;

            bool enabled = summary.Enabled && !string.IsNullOrEmpty(summary.IpAddress);
            // A fetch starts when the has-an-IP state flips, or when the address itself changed.
            // The task is not awaited, so its result and timing are ignored here.
            if (enabled != HasIp || (enabled && summary.IpAddress != (_current == null ? null : _current.IpAddress)))
                RefreshAsync();
        }

        // Asks the server for the current dedicated IP and offer. A purchase made in the
        // browser only shows up in the app through this.
        internal static async Task<bool> RefreshAsync()
        {
            // Without a token the endpoint cannot be asked, so nothing changes and the caller gets
            // false.
            if (string.IsNullOrEmpty(AuthTokenManager.CurrentToken))
                return false;

            try
            {
                using (var response = await ApiClient.GetAsync(ApiConfig.ApiBaseUrl + "/dedicated-ip").ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        return false;

                    var result = Newtonsoft.Json.JsonConvert.DeserializeObject<DedicatedIpResponse>(
                        await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    var data = result == null ? null : result.Data;
                    if (data == null)
                        return false;

                    // The offer is whatever the server is offering today.
                    _offer = data.Offer;

                    // A null DedicatedIP in a successful answer clears Current, so HasIp turns
                    // false.
                    Update(data.DedicatedIP);
                    return true;
                }
            }
            catch (Exception)
            {
                // Network or JSON failures leave the last known state in place.
                return false;
            }
        }

        internal static string Title
        {
            get
            {
                if (HasIp)
                    return "Dedicated IP (" + (_current.CountryName ?? _current.Country) + ") – " + _current.IpAddress;

                // The server refuses the purchase to users without a paid plan.
                if (_offer != null && !_offer.CanBuy && _offer.Reason == "PAID_PLAN_REQUIRED")
                    return "Dedicated IP needs a paid plan";

                return "Get a Dedicated IP";
            }
        }

        internal static string Subline
        {
            get
            {
                if (HasIp)
                {
                    // An IP that renews by itself, or has no end date, shows no date.
                    if (_current.AutoRenew || _current.ExpiryDate == null)
                        return "Only you use this IP";

                    // Only "d MMM" is shown, so the year never appears. For example, 2025-03-07
                    // gives "7 Mar".
                    return "Ends on " + _current.ExpiryDate.Value.ToLocalTime().ToString("d MMM", CultureInfo.InvariantCulture);
                }

                // What it costs, before anyone is sent off to buy it.
                return PriceText ?? "Your own IP address, only for you";
            }
        }

        // The price with its currency symbol and billing period.
        internal static string PriceText
        {
            get
            {
                if (_offer == null)
                    return null;

                string symbol;
                if (string.Equals(_offer.Currency, "eur", StringComparison.OrdinalIgnoreCase))
                    symbol = "€";
                else if (string.Equals(_offer.Currency, "usd", StringComparison.OrdinalIgnoreCase))
                    symbol = "$";
                else
                    symbol = (_offer.Currency ?? "").ToUpperInvariant() + " ";

                var period = string.Equals(_offer.BillingPeriod, "monthly", StringComparison.OrdinalIgnoreCase)
                    ? "month"
                    : _offer.BillingPeriod;

                // The invariant culture always puts a dot before two decimals, so 4.5 becomes
                // "4.50".
                return symbol + _offer.Price.ToString("0.00", CultureInfo.InvariantCulture) + "/" + period;
            }
        }

        // False only when the server has an offer that the user cannot buy.
        internal static bool Available
        {
            get { return HasIp || _offer == null || _offer.CanBuy; }
        }

        // The row shows once the user has an IP or there is an offer to show.
        internal static bool ShowRow
        {
            get { return HasIp || _offer != null; }
        }

        internal static void OpenBuyPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = BuyUrl, UseShellExecute = true });

                // The cached account details would otherwise hide the purchase.
                SubscriptionService.ExpireVpnAccountRefresh();
                // Only after the browser has started. If Process.Start throws, no watch is set up
                // and the cache is not expired.
                WatchForReturn();
            }
            catch (Exception)
            {
            }
        }

        // The purchase happens in the browser, so the app coming back to the front
        // is what triggers a new fetch.
        private static void WatchForReturn()
        {
            var app = Application.Current;
            // The _watching flag makes sure the handler is attached at most once.
            if (_watching || app == null)
                return;

            _watching = true;
            app.Activated += App_Activated;
        }

        // Forgets everything known about the current user's dedicated IP.
        internal static void Clear()
        {
            _current = null;
            _offer = null;

            // The handler is detached here as well, so a cleared user's pending purchase watch
            // cannot fetch for the next one.
            if (_watching)
            {
                _watching = false;

                var app = Application.Current;
                if (app != null)
                    app.Activated -= App_Activated;
            }

            var changed = Changed;
            if (changed != null)
                changed();
        }

        /// <summary>
        /// Because this is async void, anything it throws would take down the dispatcher, so
        /// everything is caught.
        /// </summary>
        private static async void App_Activated(object sender, EventArgs e)
        {
            // Keeps fetching on every activation until the purchase shows up.
            try
            {
                SubscriptionService.ExpireVpnAccountRefresh();

                await RefreshAsync();
                // _watching is checked again because Clear may have run during the await. Without
                // a purchase, the handler stays attached for later activations.
                if (HasIp && _watching)
                {
                    _watching = false;
                    Application.Current.Activated -= App_Activated;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
