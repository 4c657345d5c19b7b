using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using QuaneTia.AdConnector;
using QuaneTia.CommonUtils.Extenders;
using QuaneTia.Uss.AdConnector;
using UssConnectorApi;
using Xunit;

namespace QuaneTia.Tests.UssAdConnector
{
    /// <summary>
    /// One run of the AD Connect program as the service starts it: the USS API stand-in in-process
    /// with one account and one domain (the test DC, its own OU as base DN), the account stored in
    /// the registry, short sync intervals, and the real AdConnectorLauncher.
    /// </summary>
    internal sealed class ConnectorRun : IDisposable
    {
        public const string UssUser = "connector@qt.test";
        public const string UssPassword = "Uss-Pass1";
        /// <summary>
        /// Interlocked.Increment makes the first run use 5181 and the next 5182, so every run in
        /// the process listens on its own port.
        /// </summary>
        private static int _nextPort = 5180;

        private readonly List<string> _requests = new List<string>();
        /// <summary>
        /// Field initializers run before the constructor body, so this counts the event log files
        /// that existed before the run. Entries skips that many.
        /// </summary>
        private readonly int _firstEntry = EntryFiles().Count();

        /// <summary>
        /// configure edits the API data before it is written. storedPassword can make the stored
        /// token differ from the API's password. beforeStart runs after the token is stored and
        /// just before launch.
        /// </summary>
        public ConnectorRun(string ou, Action<ApiData> configure = null, string storedPassword = UssPassword, Action beforeStart = null)
        {
            var baseDn = SambaDc.SeedOu(ou);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\QUANETIA\USS\AdConnect", false);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\QUANETIA\USS\AdConnect"))
            {
                // 2 is in seconds: SettingsTests shows a stored 5 read back as 5 seconds.
                key.SetValue("UsersSyncInterval", 2, RegistryValueKind.DWord);
                key.SetValue("InitialFullSyncIntervalAfterError", 1, RegistryValueKind.DWord);
            }

            var data = new ApiData();
            data.Accounts.Add(new ApiAccount
            {
                UserName = UssUser, Password = UssPassword, AccountId = 1001, AccountName = "Account " + ou,
                DomainsSyncInterval = TimeSpan.FromMinutes(1)
            });
            data.Accounts[0].Domains.Add(new ApiDomain
            {
                DomainId = 1, DnsName = "qt.test", Server = SambaDc.Server, User = SambaDc.User, Password = SambaDc.Password, BaseDn = baseDn,
                PhoneNumberDefaultPrefix = "+45", LdapAttributePhoneNumber = "telephoneNumber", LdapAttributeEmail = "mail"
            });
            // Runs after the defaults are set and before serialization, so its changes are what
            // the server loads.
            configure?.Invoke(data);
            var file = Path.Combine(TestEnvironment.Root, ou + ".json");
            File.WriteAllText(file, JsonConvert.SerializeObject(data));

            var prefix = "http://127.0.0.1:" + Interlocked.Increment(ref _nextPort) + "/";
            Api = new UssConnectorApiServer(file, prefix);
            // Requests may be logged from server threads, so the list is guarded by a lock and
            // Requests returns a copy.
            Api.RequestLogged += line => { lock (_requests) _requests.Add(line); };
            Api.Start();

            // The token is saved through its own InstanceSettings. The launcher's new instance
            // below reads it back from the registry.
            new InstanceSettings().USS.UssAccounts.Default.Token = new[] { new AccountToken(UssUser, storedPassword.ConvertToSecureString(), null).ToSecureString() };
            beforeStart?.Invoke();
            Launcher = new AdConnectorLauncher(new InstanceSettings(), prefix);
            // Mono keeps a closed named mutex until its owner thread ends, so Start runs on a thread
            // of its own and the next run's single-instance check finds the name free again.
            Exception failure = null;
            var starter = new Thread(() =>
            {
                try
                {
                    Launcher.Start();
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            starter.Start();
            starter.Join();
            if (failure != null)
            {
                // A failure in Start is rethrown on the test thread, so the constructor fails
                // instead of yielding a half-started run.
                throw failure;
            }
        }

        public UssConnectorApiServer Api { get; }
        public AdConnectorLauncher Launcher { get; }
        public ApiDomain Domain => Api.Data.Accounts[0].Domains[0];

        public List<string> Requests
        {
            get { lock (_requests) return _requests.ToList(); }
        }

        /// <summary>The event log entries written since this run started.</summary>
        public List<string> Entries()
        {
            return EntryFiles().Skip(_firstEntry).Select(File.ReadAllText).ToList();
        }

        public List<string> Entries(string text)
        {
            return Entries().Where(x => x.Contains(text)).ToList();
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 200 ms until the condition holds or the deadline passes. The final check
            // also passes a condition that became true just at the deadline.
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(200);
            }
            Assert.True(condition(), "Timed out waiting for " + what);
        }

        public void Dispose()
        {
            try
            {
                Launcher.Stop();
            }
            finally
            {
                // The API server is disposed even when Stop throws, which frees the port.
                Api.Dispose();
            }
        }

        private static IEnumerable<string> EntryFiles()
        {
            var folder = Path.Combine(TestEnvironment.Root, "eventlog", "AD Connect");
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.log").OrderBy(x => int.Parse(Path.GetFileNameWithoutExtension(x)))
                : Enumerable.Empty<string>();
        }
    }
}
