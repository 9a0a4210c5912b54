using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows;

namespace Lanratra.VPN
{
    /// <summary>
    /// Opens the splash, which runs the boot. Windows hide to the tray, so the application ends
    /// only through an explicit Shutdown.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The elevated copy that VpnEngine starts with --stop-tunnels stops the named services
            // and exits without starting a client, so only a normal start names the splash.
            if (e.Args.Length > 0 && e.Args[0] == "--stop-tunnels")
            {
                foreach (string name in e.Args.Skip(1))
                {
                    try
                    {
                        using (var service = new ServiceController(name))
                        {
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        }
                    }
                    catch (Exception) { }
                }
                Shutdown();
                return;
            }
            StartupUri = new Uri("SplashScreen.xaml", UriKind.Relative);
            base.OnStartup(e);
        }
    }
}
