using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace Lanratra.VPN.Tests
{
    /// <summary>
    /// Gives the program a home folder of its own (its data files go under ApplicationData and
    /// LocalApplicationData) and a fixed culture, before any test runs.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "lanratra-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Path.Combine(Home, ".config"));
            Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        }
    }
}
