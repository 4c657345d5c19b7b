// Stand-in for AutoUpdater.NET, which is not served here: what the tray calls. Start reads the
// XML update feed (<item><version/><url/><mandatory/></item>, http or file), compares its version
// with the running program's and raises CheckForUpdateEvent; DownloadUpdate downloads the feed's
// url into DownloadPath and then raises ApplicationExitEvent, as the real updater does before its
// installer runs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public enum Mode
    {
        Normal,
        Forced,
        ForcedDownload
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        public Version InstalledVersion { get; internal set; }
        public Version CurrentVersion { get; internal set; }
        public bool Mandatory { get; internal set; }
        public bool IsUpdateAvailable { get; internal set; }
        public string DownloadURL { get; internal set; }
    }

    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

        public delegate void ApplicationExitEventHandler();

        private static UpdateInfoEventArgs _update;

        public static Mode UpdateMode { get; set; }

        public static string DownloadPath { get; set; }

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static event ApplicationExitEventHandler ApplicationExitEvent;

        /// <summary>
        /// Reads the feed; the event gets null when it can't be read.
        /// </summary>
        public static void Start(string appCast)
        {
            UpdateInfoEventArgs update;
            try
            {
                var item = XDocument.Load(appCast).Descendants("item").First();
                var installed = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version;
                var current = new Version(item.Element("version").Value.Trim());
                update = new UpdateInfoEventArgs
                {
                    InstalledVersion = installed,
                    CurrentVersion = current,
                    Mandatory = bool.Parse(item.Element("mandatory")?.Value.Trim() ?? "false"),
                    IsUpdateAvailable = current > installed,
                    DownloadURL = item.Element("url").Value.Trim()
                };
            }
            catch (Exception)
            {
                update = null;
            }
            _update = update;
            CheckForUpdateEvent?.Invoke(update);
        }

        public static bool DownloadUpdate()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(_update.DownloadURL, Path.Combine(DownloadPath ?? Path.GetTempPath(), Path.GetFileName(_update.DownloadURL)));
                }
            }
            catch (Exception)
            {
                return false;
            }
            ApplicationExitEvent?.Invoke();
            return true;
        }
    }
}
