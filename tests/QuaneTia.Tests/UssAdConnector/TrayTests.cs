using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using QuaneTia.Uss.AdConnector;
using Xunit;

namespace QuaneTia.Tests.UssAdConnector
{
    /// <summary>
    /// The tray as -tray -new / -tray -fail start it, under Xvfb.
    /// </summary>
    public class TrayTests : TestEnvironment
    {
        private const string UpdateKey = @"SOFTWARE\QuaneTia\USS\AD Connect";

        private static int EntryCount()
        {
            var folder = Path.Combine(Root, "eventlog", "AD Connect");
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0;
        }

        private static string[] EntriesSince(int count)
        {
            var folder = Path.Combine(Root, "eventlog", "AD Connect");
            return !Directory.Exists(folder) ? new string[0] : Directory.GetFiles(folder)
                .OrderBy(x => int.Parse(Path.GetFileNameWithoutExtension(x))).Skip(count).Select(File.ReadAllText).ToArray();
        }

        /// <summary>
        /// Under Mono a second tray in the same process does not end on Close, so one run is
        /// started with both -new and -fail, which the tray handles one after the other, and
        /// TrayBase.Close from the test thread ends it.
        /// </summary>
        [Fact]
        public void AfterAnUpdateTheInstallerIsRemovedBothOutcomesAreLoggedAndCloseEndsTheTray()
        {
            var installer = Path.Combine(Root, "AdConnectSetup.msi");
            File.WriteAllText(installer, "installer");
            using (var key = Registry.LocalMachine.CreateSubKey(UpdateKey))
            {
                key.SetValue("UpdateFilePath", installer);
            }
            var entries = EntryCount();

            var tray = new Thread(() => TrayBase.Run(isNew: true, isFail: true));
            tray.Start();
            ConnectorRun.WaitFor(() => !File.Exists(installer) && EntriesSince(entries).Length >= 2, "the tray to start", 30);
            // The entries are written before the tray's message loop starts; give it time to start.
            Thread.Sleep(2000);
            TrayBase.Close();

            Assert.True(tray.Join(TimeSpan.FromSeconds(30)), "TrayBase.Close did not end the tray");
            Assert.Contains(EntriesSince(entries), x => x.Contains("Update successfully installed."));
            Assert.Contains(EntriesSince(entries), x => x.Contains("Failed to install update."));
            using (var key = Registry.LocalMachine.OpenSubKey(UpdateKey))
            {
                Assert.Null(key.GetValue("UpdateFilePath"));
            }
        }
    }
}
