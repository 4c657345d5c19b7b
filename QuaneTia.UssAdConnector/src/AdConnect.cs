/*
 * Formats connector data as text for trace logs and runs a system-tray application that opens a
 * setup tool and keeps itself updated. TraceHelper turns sync objects, raw attribute dictionaries,
 * domain collections and sync statuses into multi-line strings; domains are dumped by reflection
 * with any property named password left out. TrayBase uses a machine-wide named event so that only
 * the process that created it runs the tray, and a waiting thread lets Close, from any process,
 * end that tray. TrayApplicationContext builds the icon and menu, reports a just-finished update,
 * and schedules checks through AutoUpdater.NET with two one-shot timers. The check handler removes
 * itself after one call, prompts, downloads, and stores the installer path in the registry so that
 * a start after an update can delete it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using QuaneTia.Aspects;
using QuaneTia.CommonUtils.String;
using QuaneTia.Uss.AdConnector.Logging;
using QuaneTia.Uss.ConnectorCommon.Models;
using Microsoft.Win32;
using Timer = System.Timers.Timer;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace QuaneTia.Uss.AdConnector
{
    public static class TraceHelper
    {
        /// <summary>
        /// Printed after the header and after every entry; it ends in a bare "\n", not
        /// Environment.NewLine.
        /// </summary>
        private const string Separator = "----------------------------------\n";

        /// <summary>
        /// Writes a count header and then one pipe-separated line per object; a null Member list
        /// prints as an empty field. A null array throws on the Length read.
        /// </summary>
        public static string UssObjectsToString(UssAdObject[] ussAdObjects)
        {
            string result = $"Number of objects: {ussAdObjects.Length}{Environment.NewLine}";

            foreach (UssAdObject ussAdObject in ussAdObjects)
            {
                result += $"Dn:{ussAdObject.DistinguishedName}"
                          + $"|Guid:{ussAdObject.ObjectGuid}"
                          + $"|Ou:{ussAdObject.Ou}"
                          + $"|Sam:{ussAdObject.SamAccountName}"
                          + $"|Member:{ussAdObject.Member?.Flatten(",")}"
                          + $"|Phone:{ussAdObject.PhoneNumber}"
                          + $"|Email:{ussAdObject.Email}"
                          + $"{Environment.NewLine}";
            }

            return result;
        }

        /// <summary>
        /// Each dictionary becomes one line of "key: values" entries joined by "| ", and a null
        /// value array prints as empty. For an empty list only the count header comes back, with no
        /// separators.
        /// </summary>
        public static string RawAdObjsToString(List<Dictionary<string, string[]>> rawObjs)
        {
            string result = $"Number of objects in list: {rawObjs.Count}";
            if (rawObjs.Count > 0)
            {
                result += $"{Environment.NewLine}{Separator}";

                foreach (Dictionary<string, string[]> dictSourceData in rawObjs)
                {
                    var dataBuilder = new List<string>();
                    foreach (KeyValuePair<string, string[]> objPropsAndValues in dictSourceData)
                    {
                        dataBuilder.Add($"{objPropsAndValues.Key}: " + $"{objPropsAndValues.Value?.Flatten(',')} ");
                    }
                    result += $"{dataBuilder.Flatten("| ")}{Environment.NewLine}";
                }

                result += Separator;
            }

            return result;
        }

        /// <summary>
        /// The interval prints as TotalMinutes, so a 90-second interval shows as 1.5. Each domain's
        /// dump is followed by a separator.
        /// </summary>
        public static string DomainCollectionToString(DomainSyncInfoCollection domainCollection)
        {
            string result = $"Number of domains in collection: {domainCollection.Domains.Count}{Environment.NewLine}";
            result += $"Account Name: {domainCollection.AccountName}{Environment.NewLine}";
            result += $"Sync interval: {domainCollection.DomainsSyncInterval.TotalMinutes} minutes";

            if (domainCollection.Domains.Count > 0)
            {
                result += $"{Environment.NewLine}{Separator}";

                foreach (DomainSyncInfo domainSyncInfo in domainCollection.Domains)
                {
                    result += DomainToString(domainSyncInfo.Domain);
                    result += Separator;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads every public property through reflection. The password check lower-cases the name
        /// and compares the whole of it, so "Password" and "PASSWORD" are skipped but a name like
        /// "UserPassword" is printed.
        /// </summary>
        public static string DomainToString(Domain domain)
        {
            string result = "";
            PropertyInfo[] domainProps = domain.GetType().GetProperties();
            foreach (PropertyInfo domainProp in domainProps)
            {
                if (domainProp.CanRead && domainProp.Name.ToLower() != "password")
                {
                    result += $"{domainProp.Name}: {domainProp.GetValue(domain, null)}";
                    result += Environment.NewLine;
                }
            }

            return result;
        }

        public static string SyncStatusToString(SyncStatus syncStatus)
        {
            return $"Code:{syncStatus.StatusCode}" + $"| Msg:{syncStatus.StatusMessage}";
        }
    }
}

namespace QuaneTia.Uss.AdConnector
{
    class TrayBase
    {
        /// <summary>
        /// Shared by Run and Close; every OpenEvent call replaces it with a new handle to the same
        /// named event.
        /// </summary>
        static EventWaitHandle ExitEvent;

        /// <summary>
        /// Shows the tray only when this call created the named event. If the event already
        /// existed, another tray holds it, and Run returns without any UI.
        /// </summary>
        public static void Run(bool isNew, bool isFail)
        {
            try
            {
                bool createdNew;
                OpenEvent(out createdNew);

                if (ExitEvent != null && createdNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    var trayAppContext = new TrayApplicationContext(isNew, isFail);

                    // Blocks until the event is set, either by Close in another process or by the
                    // Set after the message loop, and then calls Exit on the context.
                    Thread thrWait = new Thread(delegate()
                    {
                        ExitEvent.WaitOne();
                        trayAppContext.Exit(null, null);
                    });

                    thrWait.Start();

                    // Blocks until Application.Exit is called from Exit.
                    Application.Run(trayAppContext);

                    // Releases the waiting thread after the loop ends. New threads are foreground
                    // by default, so a thread left blocked on WaitOne would keep the process
                    // alive.
                    ExitEvent.Set();
                    ExitEvent.Close();
                }
            }
            catch (Exception ex)
            {
                EventLogHelper.Instance.UpdateError(null, "Could not create tray object.", ex);
            }
        }

        /// <summary>
        /// Opens or creates the same global event and sets it, which wakes the waiting thread in
        /// the running tray. If no tray holds the event, it is created, set and closed here, and it
        /// disappears once its last handle closes.
        /// </summary>
        public static void Close()
        {
            try
            {
                bool created;
                OpenEvent(out created);

                if (ExitEvent != null)
                {
                    ExitEvent.Set();
                    ExitEvent.Close();
                }
            }
            catch (Exception ex)
            {
                EventLogHelper.Instance.UpdateError(null, "Could not close tray object.", ex);
            }
        }

        /// <summary>
        /// The event name comes from the assembly's GuidAttribute; a Guid value g gives
        /// "Global\{g}", because the doubled braces in the format string print single braces. The
        /// Global prefix shares the name across sessions. The World SID rule lets processes under
        /// other accounts open and set it.
        /// </summary>
        private static void OpenEvent(out bool createdNew)
        {
            string guid = Assembly.GetExecutingAssembly().GetCustomAttribute<GuidAttribute>().Value;
            string eventName = string.Format("Global\\{{{0}}}", guid);

            var securitySettings = new EventWaitHandleSecurity();
            securitySettings.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                                         EventWaitHandleRights.FullControl, AccessControlType.Allow));

            // Manual reset keeps the event signalled once set, so every waiter is released, not
            // just one.
            ExitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, eventName, out createdNew, securitySettings);
        }
    }

    public class TrayApplicationContext : ApplicationContext
    {
        /// <summary>
        /// HKLM key under which the path of a downloaded update file is kept until the next start
        /// after an update.
        /// </summary>
        private static readonly string registryKeyPath = @"SOFTWARE\QuaneTia\USS\" + QuaneTia.Aspects.Component.AdConnect.DisplayName();
        private const string registryUpdateFileValue = "UpdateFilePath";

        /// <summary>
        /// Set while the About box is open. MessageBox pumps messages, so the menu could otherwise
        /// open a second box.
        /// </summary>
        private bool _showAbout = false;
        /// <summary>
        /// Setup tool process started by this tray, or null when none is being tracked.
        /// </summary>
        private Process _instance = null;
        /// <summary>
        /// One-shot timer for the regular update check; it is restarted in the check handler's
        /// finally block.
        /// </summary>
        private Timer _checkTimer = null;
        /// <summary>
        /// One-shot timer that repeats the check after the user declines an update. It is started
        /// only at that point.
        /// </summary>
        private Timer _remindTimer = null;
        private NotifyIcon _trayIcon;

        private readonly EventLogHelper _eventLog = EventLogHelper.Instance;

        /// <summary>
        /// Brings the setup tool's main window to the front when it is already running.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SwitchToThisWindow")]
        internal static extern bool SwitchToThisWindow(IntPtr hWnd, bool fUnknown);

        public TrayApplicationContext(bool isNew, bool isFail)
        {
            _trayIcon = new NotifyIcon()
            {
                Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location),
                ContextMenu = new ContextMenu(new[]
                {
                    new MenuItem("Open Setup Tool", OpenSetupTool),
                    new MenuItem("Update", Update),
                    new MenuItem("About", About),
                    new MenuItem("Exit", Exit)
                }),
                Visible = true,
                Text = QuaneTia.Aspects.Component.AdConnect.DisplayName()
            };

            // A click on the icon also opens the setup tool. OpenSetupTool ignores buttons other
            // than left, so a right click only shows the context menu.
            _trayIcon.MouseClick += OpenSetupTool;

            // When both flags are true, the failure text wins because it is assigned last.
            if (isNew || isFail)
            {
                string notifyText = string.Empty;

                #region notify
                if (isNew)
                {
                    _eventLog.UpdateInformation("Update successfully installed.");
                    notifyText = "New version of " + QuaneTia.Aspects.Component.AdConnect.DisplayName()
                        + " successfully installed";
                }

                if (isFail)
                {
                    _eventLog.UpdateError(null, "Failed to install update.", null);

                    notifyText = "Unable to install the " + QuaneTia.Aspects.Component.AdConnect.DisplayName()
                        + " update due to an unexpected error";
                }
                #endregion

                // The timeout of 5 seconds is passed as 5000 milliseconds.
                _trayIcon?.ShowBalloonTip((int)TimeSpan.FromSeconds(5).TotalMilliseconds, QuaneTia.Aspects.Component.AdConnect.DisplayName(),
                                        notifyText, ToolTipIcon.None);

                // Deletes the update file saved by the check handler. A missing key makes
                // OpenSubKey return null and the GetValue call throw. A process without write
                // access to HKLM also fails here. Both cases are logged by the catch.
                try
                {
                    using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryKeyPath, true))
                    {
                        string updateFile = registryKey.GetValue(registryUpdateFileValue)?.ToString();
                        if (!String.IsNullOrEmpty(updateFile) && File.Exists(updateFile))
                        {
                            File.Delete(updateFile);
                            // The value is removed only together with an existing file. If the
                            // file is already gone, the stored path stays.
                            registryKey.DeleteValue(registryUpdateFileValue);
                        }
                    }
                }
                catch (Exception e)
                {
                    _eventLog.UpdateError(null, "There is no stored file path after update.", e);
                }
            }

            // A null sender marks an automatic start, so this only schedules quiet timer checks
            // and does not check at once.
            Update(null, null);
        }

        /// <summary>
        /// The variable is declared before the lambda is assigned so that the lambda can hand a
        /// reference to itself to the handler. The handler then unsubscribes it, which makes each
        /// subscription one-shot and lets it carry its own hideNoUpdate.
        /// </summary>
        private void SubscribeCheckForUpdate(bool hideNoUpdate)
        {
            AutoUpdaterDotNET.AutoUpdater.CheckForUpdateEventHandler updateEvent = null;
            updateEvent = args => AutoUpdaterOnCheckForUpdateEvent(args, hideNoUpdate, ref updateEvent);

            AutoUpdaterDotNET.AutoUpdater.CheckForUpdateEvent += updateEvent;
        }

        /// <summary>
        /// The default interval is the hard-coded hour count, overridden by
        /// UpdateCheckIntervalMinutes when that parses to a positive number. A missing setting
        /// falls back to "60", which gives 3,600,000 ms. Only a present but unparsable or
        /// non-positive value keeps the hard-coded hours.
        /// </summary>
        private void StartTimer(string updateUrl, bool hideNoUpdate)
        {
            #region updateTimer
            double updateInterval = TimeSpan.FromHours(HardcodedSettings.USS_CONNECTOR_UPDATE_INTERVAL_HOURS).TotalMilliseconds;
            double updateMinutes;
            if (double.TryParse((ConfigurationManager.AppSettings["UpdateCheckIntervalMinutes"] ?? "60"), out updateMinutes)
                && updateMinutes > 0)
            {
                updateInterval = TimeSpan.FromMinutes(updateMinutes).TotalMilliseconds;
            }

            // AutoReset false fires the timer once. The check handler restarts it, so a new check
            // cannot start while the previous one's dialog is still open.
            _checkTimer = new Timer()
            {
                AutoReset = false,
                Interval = updateInterval
            };

            _checkTimer.Elapsed += (e, a) =>
            {
                SubscribeCheckForUpdate(hideNoUpdate);
                AutoUpdaterDotNET.AutoUpdater.Start(updateUrl);
            };

            _checkTimer.Start();
            #endregion

            #region remindTimer
            // Same parsing as above. A missing UpdateReminderIntervalMinutes also yields 60
            // minutes, and a present bad value keeps the one-hour default.
            double reminderInterval = TimeSpan.FromHours(1).TotalMilliseconds;
            double reminderMinutes;
            if (double.TryParse((ConfigurationManager.AppSettings["UpdateReminderIntervalMinutes"] ?? "60"), out reminderMinutes)
                && reminderMinutes > 0)
            {
                reminderInterval = TimeSpan.FromMinutes(reminderMinutes).TotalMilliseconds;
            }

            _remindTimer = new Timer()
            {
                AutoReset = false,
                Interval = reminderInterval
            };

            // Runs the same one-shot check as the check timer. The handler it starts then restarts
            // the check timer, because this timer's Enabled is false after it fires once.
            _remindTimer.Elapsed += (e, a) =>
            {
                SubscribeCheckForUpdate(hideNoUpdate);
                AutoUpdaterDotNET.AutoUpdater.Start(updateUrl);
            };
            #endregion
        }

        /// <summary>
        /// Called both by the constructor, with a null sender, and by the Update menu item. The URL
        /// comes from UssConnectorUpdateAddress, or the constant when that setting is absent.
        /// Downloads go to the user's temp folder.
        /// </summary>
        private void Update(object sender, EventArgs e)
        {
            try
            {
                const string serverUrl = "https://downloads.updates.example/adconnect/config.xml";
                string updateUrl = ConfigurationManager.AppSettings["UssConnectorUpdateAddress"] ??
                    serverUrl;
                AutoUpdaterDotNET.AutoUpdater.UpdateMode = AutoUpdaterDotNET.Mode.ForcedDownload;
                AutoUpdaterDotNET.AutoUpdater.DownloadPath = Path.GetTempPath();
                // Removed first, so clicking Update again doesn't add the handler twice.
                AutoUpdaterDotNET.AutoUpdater.ApplicationExitEvent -= ApplicationExit;
                AutoUpdaterDotNET.AutoUpdater.ApplicationExitEvent += ApplicationExit;

                // Automatic runs stay silent when no update is available or the server can't be
                // reached. A menu click checks at once and reports either outcome in a dialog.
                bool hideNoUpdate = (sender == null);

                if (hideNoUpdate)
                {
                    // Each automatic call creates new timers and replaces the fields.
                    StartTimer(updateUrl, hideNoUpdate);
                }
                else
                {
                    SubscribeCheckForUpdate(hideNoUpdate);
                    AutoUpdaterDotNET.AutoUpdater.Start(updateUrl);
                }
            }
            catch (Exception ex)
            {
                _eventLog.UpdateError(null, "Failed initialize update.", ex);
            }
        }

        /// <summary>
        /// Stops both timers for the length of the dialogs and removes its own subscription through
        /// the ref. A null args means the server could not be reached. A mandatory update gets an
        /// OK-only box, and OK counts as consent just like Yes.
        /// </summary>
        private void AutoUpdaterOnCheckForUpdateEvent(AutoUpdaterDotNET.UpdateInfoEventArgs args, bool hideNoUpdate
                                                      , ref AutoUpdaterDotNET.AutoUpdater.CheckForUpdateEventHandler updateEvent)
        {
            try
            {
                _checkTimer?.Stop();
                _remindTimer?.Stop();

                AutoUpdaterDotNET.AutoUpdater.CheckForUpdateEvent -= updateEvent;
                if (args != null)
                {
                    _eventLog.UpdateInformation($"Trying checking new version.\n                                                    " +
                                                $"Installed version {args.InstalledVersion}.\n                                                    " +
                                                $"Available version {args.CurrentVersion}.\n                                                    " +
                                                $"Mandatory is {args.Mandatory}.");
                    if (args.IsUpdateAvailable)
                    {
                        DialogResult updateDialog;
                        if (args.Mandatory)
                        {
                            updateDialog = MessageBox.Show(
                                $@"A new version {args.CurrentVersion} of {QuaneTia.Aspects.Component.AdConnect.DisplayName()} is available. Existing version is {args.InstalledVersion}. Press OK to install the update.",
                                $@"Update available", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            updateDialog = MessageBox.Show(
                                $@"A new version {args.CurrentVersion} of {QuaneTia.Aspects.Component.AdConnect.DisplayName()} is available. Existing version is {args.InstalledVersion}. Install the update now?",
                                $@"Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        }

                        if (updateDialog.Equals(DialogResult.Yes) || updateDialog.Equals(DialogResult.OK))
                        {
                            string downloadFilePath = string.Empty;
                            bool downloadResult = false;
                            bool fileExist = false;
                            try
                            {
                                _eventLog.UpdateInformation("Downloading of new version");

                                downloadResult = AutoUpdaterDotNET.AutoUpdater.DownloadUpdate();
                                // The expected file is the download folder plus the file name of
                                // DownloadURL, for example temp folder T and ".../setup.msi" give
                                // T\setup.msi.
                                downloadFilePath = Path.Combine(AutoUpdaterDotNET.AutoUpdater.DownloadPath,
                                    Path.GetFileName(args.DownloadURL));
                                fileExist = File.Exists(downloadFilePath);
                                if (downloadResult)
                                {
                                    if (fileExist)
                                    {
                                        _eventLog.UpdateInformation("Update file is downloaded and now start update process");
                                    }
                                    else
                                    {
                                        _eventLog.UpdateInformation("Update file was not downloaded");
                                    }
                                }
                                else
                                {
                                    _eventLog.UpdateError(null, "Failed to download update.", null);
                                }
                            }
                            catch (Exception exception)
                            {
                                _eventLog.UpdateError(null, "Update download error.", exception);
                                MessageBox.Show(exception.Message, exception.GetType().ToString(), MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                            }

                            #region save for next
                            // Stored only when the download reported success and the file exists.
                            // Registry.SetValue creates the key if it is missing, and the
                            // constructor reads this value on a start after an update.
                            if (downloadResult && fileExist)
                                Microsoft.Win32.Registry.SetValue(
                                    $@"HKEY_LOCAL_MACHINE\{registryKeyPath}",
                                    registryUpdateFileValue, downloadFilePath, Microsoft.Win32.RegistryValueKind.String);
                            #endregion
                        }
                        else
                        {
                            // The user declined, so the reminder takes over. The finally block
                            // sees it enabled and leaves the check timer stopped.
                            _remindTimer?.Start();
                        }
                    }
                    else if (!hideNoUpdate)
                    {
                        MessageBox.Show(
                            $@"The latest version of {QuaneTia.Aspects.Component.AdConnect.DisplayName()} is already installed. Please try again later.",
                            $@"Update unavailable", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    _eventLog.UpdateError(null, "There is a problem connecting to the update server. Please check your Internet connection or try again later.", null);
                    if (!hideNoUpdate)
                    {
                        MessageBox.Show(
                            @"There is a problem connecting to the update server. Please check your Internet connection or try again later.",
                            @"Update check failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                _eventLog.UpdateError(null, "Failed to check, download or install for available update.", ex);
            }
            finally
            {
                // A null reminder timer compares as not true, so the check timer restarts. The
                // result is that only one of the two timers is running after a check.
                if (_remindTimer?.Enabled != true)
                    _checkTimer?.Start();
            }
        }

        /// <summary>
        /// Menu clicks pass plain EventArgs and icon clicks pass MouseEventArgs; only left clicks
        /// continue. The tool is looked for next to the entry assembly, and the runas verb with
        /// shell execute asks for elevation.
        /// </summary>
        private void OpenSetupTool(object sender, EventArgs e)
        {
            try
            {
                if (e is MouseEventArgs me && me.Button != MouseButtons.Left)
                    return;

                string curDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string exePath = Path.Combine(curDir, "QuaneTia.AdConnectSetupTool.exe");

                if (_instance == null)
                {
                    _instance = new Process();
                    _instance.StartInfo.UseShellExecute = true;
                    _instance.StartInfo.Verb = "runas";
                    _instance.StartInfo.FileName = exePath;
                    // Without EnableRaisingEvents the Exited handler below would never run.
                    _instance.EnableRaisingEvents = true;
                    _instance.Exited += ExitSetupTool;
                    _instance.Start();
                }
                else
                {
                    try
                    {
                        // Refresh drops cached process data so MainWindowHandle is read again.
                        _instance.Refresh();
                        SwitchToThisWindow(_instance.MainWindowHandle, true);
                    }
                    catch (InvalidOperationException)
                    {
                        ExitSetupTool(null, null);
                        OpenSetupTool(sender, e);
                    }
                }
            }
            catch (Exception ex)
            {
                _eventLog.UpdateError(null, "Failed to open setup tool.", ex);
            }
        }

        /// <summary>
        /// Also runs as the process's Exited handler. Clearing the field makes the next open start
        /// a fresh process.
        /// </summary>
        private void ExitSetupTool(object sender, EventArgs e)
        {
            if (_instance != null)
            {
                _instance.Close();
                _instance.Dispose();
                _instance = null;
            }
        }

        /// <summary>
        /// Menu handler; the flag keeps a second About box from stacking on the first.
        /// </summary>
        public void About(object sender, EventArgs e)
        {
            if (!_showAbout)
            {
                _showAbout = true;
                MessageBox.Show($"{QuaneTia.Aspects.Component.AdConnect.DisplayName()} version {Application.ProductVersion}",
                    $"About", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _showAbout = false;
            }
        }

        /// <summary>
        /// Matches AutoUpdater's parameterless ApplicationExitEvent, so an updater-requested exit
        /// takes the same path as the Exit menu item.
        /// </summary>
        private void ApplicationExit()
        {
            Exit(null, null);
        }

        public void Exit(object sender, EventArgs e)
        {
            // Hide tray icon, otherwise it will remain shown until user mouses over it
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Icon = null;
                _trayIcon.Dispose();
            }

            // Stops pending checks so no update dialog opens during shutdown. Application.Exit
            // then ends the Application.Run call in TrayBase.Run.
            _checkTimer?.Stop();
            _remindTimer?.Stop();
            // Quit without further ado
            Application.Exit();
        }
    }
}
