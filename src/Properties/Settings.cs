/*
 * Gives typed access to per-user settings held by the .NET settings store. Each property reads and
 * writes the store entry named after the property through the indexer, then casts the value back.
 * Each DefaultSettingValue string is what a user sees before anything has been saved. Default is
 * one shared instance, so a change made anywhere in the program is seen everywhere. A change is
 * written to disk only when Save is called, and nothing here calls it.
 */
using System.Configuration;

namespace Lanratra.VPN.Properties
{
    /// <summary>
    /// The user's settings, kept per user by the .NET settings store.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance for use from several threads. The cast is needed because
        /// Synchronized returns SettingsBase.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AdapterSetupSeen
        {
            // The cast works because the store converts the default string to the property's type.
            // Because the key is the property name, renaming a property means a value saved under
            // the old name is no longer read.
            get => (bool)this[nameof(AdapterSetupSeen)];
            set => this[nameof(AdapterSetupSeen)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AllowNotifications
        {
            get => (bool)this[nameof(AllowNotifications)];
            set => this[nameof(AllowNotifications)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutoConnectUntrustedWifi
        {
            get => (bool)this[nameof(AutoConnectUntrustedWifi)];
            set => this[nameof(AutoConnectUntrustedWifi)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public decimal CumulativeUsageGB
        {
            // Decimal adds fractional gigabytes across sessions without binary rounding error.
            get => (decimal)this[nameof(CumulativeUsageGB)];
            set => this[nameof(CumulativeUsageGB)] = value;
        }

        /// <summary>Country names joined by '|'.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string FavouriteCountries
        {
            get => (string)this[nameof(FavouriteCountries)];
            set => this[nameof(FavouriteCountries)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool KillSwitch
        {
            get => (bool)this[nameof(KillSwitch)];
            set => this[nameof(KillSwitch)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool LaunchAtSignIn
        {
            get => (bool)this[nameof(LaunchAtSignIn)];
            set => this[nameof(LaunchAtSignIn)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool MarketingOptIn
        {
            get => (bool)this[nameof(MarketingOptIn)];
            set => this[nameof(MarketingOptIn)] = value;
        }

        /// <summary>Country names joined by '|', newest first.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RecentCountries
        {
            get => (string)this[nameof(RecentCountries)];
            set => this[nameof(RecentCountries)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("Automatic")]
        public string SelectedProtocol
        {
            // Kept as text, so the reader of this setting must turn the name into a protocol;
            // "Automatic" is the starting value.
            get => (string)this[nameof(SelectedProtocol)];
            set => this[nameof(SelectedProtocol)] = value;
        }

        /// <summary>One app a line: name|path|1 to bypass the VPN, 0 to go through it.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SplitTunnelApps
        {
            // For example, the line Mail|C:\Apps\mail.exe|1 lets that program bypass the VPN,
            // while ending it in 0 sends it through.
            get => (string)this[nameof(SplitTunnelApps)];
            set => this[nameof(SplitTunnelApps)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SplitTunnelingEnabled
        {
            // Independent of SplitTunnelApps, so the app list is kept whether this is on or off.
            get => (bool)this[nameof(SplitTunnelingEnabled)];
            set => this[nameof(SplitTunnelingEnabled)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool StartMinimisedToTray
        {
            get => (bool)this[nameof(StartMinimisedToTray)];
            set => this[nameof(StartMinimisedToTray)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double WindowHeight
        {
            // Starts at zero, which is under the size floor noted on WindowWidth, so a saved
            // height is not used before one has really been stored.
            get => (double)this[nameof(WindowHeight)];
            set => this[nameof(WindowHeight)] = value;
        }

        /// <summary>A negative position means none was saved.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public double WindowLeft
        {
            // The -1 default is negative, so before any save the position is treated as not saved.
            get => (double)this[nameof(WindowLeft)];
            set => this[nameof(WindowLeft)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WindowMaximised
        {
            get => (bool)this[nameof(WindowMaximised)];
            set => this[nameof(WindowMaximised)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public double WindowTop
        {
            // Uses the same -1 "not saved" default as WindowLeft.
            get => (double)this[nameof(WindowTop)];
            set => this[nameof(WindowTop)] = value;
        }

        /// <summary>Sizes below 900 x 600 are not used.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double WindowWidth
        {
            // Starts at zero like WindowHeight, so a size is used only after both have been saved
            // at 900 x 600 or more.
            get => (double)this[nameof(WindowWidth)];
            set => this[nameof(WindowWidth)] = value;
        }
    }
}
