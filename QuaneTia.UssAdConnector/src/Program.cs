/*
 * Chooses by command-line switch between running the tray icon, closing a running tray, and
 * running the Windows service. The service builds an AdConnectorLauncher at start from the
 * configured or built-in API address, then forwards stop, pause and continue to it.
 */
using System;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using QuaneTia.AdConnector;
using QuaneTia.Aspects;

namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// The AD Connect program: with no arguments the Windows service; -tray [-new|-fail] the tray
    /// icon; -closetray closes a running tray.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Switches are found anywhere in args, so their order doesn't matter, and -tray wins
            // over -closetray when both are given.
            if (args.Contains("-tray"))
            {
                TrayBase.Run(isNew: args.Contains("-new"), isFail: args.Contains("-fail"));
            }
            else if (args.Contains("-closetray"))
            {
                TrayBase.Close();
            }
            else
            {
                // ServiceBase.Run blocks while the service control manager drives the service.
                ServiceBase.Run(new AdConnectService());
            }
        }
    }

    /// <summary>
    /// The service: it starts, pauses, continues and stops the launcher.
    /// </summary>
    internal class AdConnectService : ServiceBase
    {
        private const int PauseTimeoutSeconds = 60;

        private AdConnectorLauncher _launcher;

        public AdConnectService()
        {
            ServiceName = Component.AdConnect.DisplayName();
            // Without this flag the service control manager never calls OnPause or OnContinue.
            CanPauseAndContinue = true;
        }

        protected override void OnStart(string[] args)
        {
            // An UssConnectorApiAddress entry in the app config overrides the built-in URL.
            var url = ConfigurationManager.AppSettings["UssConnectorApiAddress"] ?? HardcodedSettings.USS_CONNECTOR_API_URL;
            _launcher = new AdConnectorLauncher(new InstanceSettings(), url);
            _launcher.Start();
        }

        protected override void OnStop()
        {
            _launcher.Stop();
        }

        protected override void OnPause()
        {
            _launcher.Pause(PauseTimeoutSeconds);
        }

        protected override void OnContinue()
        {
            _launcher.Resume(TimeSpan.Zero, TimeSpan.Zero);
        }
    }
}
