using System;

namespace Lanratra.VPN
{
    /// <summary>
    /// API configuration. The base URL is chosen by <see cref="CurrentEnvironment"/>;
    /// Development and Production both point at the production backend, Staging at
    /// the staging one.
    /// </summary>
    public static class ApiConfig
    {
        public enum Environment
        {
            Development,
            Staging,
            Production
        }
        
        // This is the default environment and sets the Production URL
        public static Environment CurrentEnvironment = Environment.Production;

        public static string BaseUrl
        {
            get
            {
                // appSettings ApiBaseUrl, when set, points the client at another backend.
                string configured = null;
                try
                {
                    configured = System.Configuration.ConfigurationManager.AppSettings["ApiBaseUrl"];
                }
                catch
                {
                }

                if (!string.IsNullOrWhiteSpace(configured))
                    return configured.Trim().TrimEnd('/');

                // Development and Production share a URL; only Staging points elsewhere.
                switch (CurrentEnvironment)
                {
                    case Environment.Development:
                        return "https://dash.provider.example";
                    case Environment.Staging:
                        return "https://staging.provider.example";
                    case Environment.Production:
                        return "https://dash.provider.example"; // Production URL
                    default:
                        return "https://dash.provider.example";
                }
            }
        }

        public static string ApiBaseUrl => BaseUrl + "/api";
        /// <summary>
        /// Missing, blank or unreadable settings all yield an empty string, never null, and the
        /// value is trimmed.
        /// </summary>
        public static string AtomSdkSecretKey
        {
            get
            {
                string key = null;
                try
                {
                    key = System.Configuration.ConfigurationManager.AppSettings["AtomSdkSecretKey"];
                }
                catch
                {
                }

                if (string.IsNullOrWhiteSpace(key))
                    return string.Empty;

                return key.Trim();
            }
        }

        /// <summary>
        /// Takes effect on the next BaseUrl read, since every URL is computed on access rather than
        /// stored.
        /// </summary>
        public static void SetEnvironment(Environment environment)
        {
            CurrentEnvironment = environment;
        }

        public static class Timeouts
        {
            public static TimeSpan Connect = TimeSpan.FromSeconds(15);
            public static TimeSpan Read = TimeSpan.FromSeconds(20);
            public static TimeSpan Write = TimeSpan.FromSeconds(15);
        }
    }
}
