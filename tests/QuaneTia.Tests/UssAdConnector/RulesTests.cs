/*
 * Tests single parts of the connector directly, without the launcher: full-sync backoff after
 * errors, phone and email validation, the object cache, the domain filter, the token store, stage
 * timing, and RestHttpClient's retry and stop rules. Several of these parts read InstanceSettings,
 * which takes its values from the AdConnect registry key. The constructor therefore deletes that
 * key before each test, and tests that need other values write them first. A small scripted HTTP
 * server supplies the status codes that drive the client's retries, and the USS API server plays
 * the case of an unsupported version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using Microsoft.Win32;
using QuaneTia.AdConnector;
using QuaneTia.Uss.AdConnector;
using QuaneTia.Uss.AdConnector.Logging;
using QuaneTia.Uss.AdConnector.TokenStorage;
using QuaneTia.Uss.ConnectorCommon.Models;
using Xunit;
using Token = QuaneTia.Uss.AdConnector.TokenStorage.Token;

namespace QuaneTia.Tests.UssAdConnector
{
    /// <summary>
    /// The rules the connector's jobs rest on.
    /// </summary>
    public class RulesTests : TestEnvironment
    {
        private const string AdConnectPath = @"SOFTWARE\QUANETIA\USS\AdConnect";

        public RulesTests()
        {
            // xUnit builds a new instance for each test, so each one starts with default settings;
            // false means no error if the key is absent.
            Registry.LocalMachine.DeleteSubKeyTree(AdConnectPath, false);
        }

        /// <summary>
        /// A minimal AD object for domain 1 with only a distinguished name and a GUID, so the tests
        /// vary just the phone and email.
        /// </summary>
        private static UssAdObject User(string guid, string phone = null, string email = null)
        {
            return new UssAdObject(1, new Dictionary<string, string[]>
            {
                { "distinguishedName", new[] { "CN=" + guid + ",DC=qt,DC=test" } },
                { "objectGUID", new[] { guid } }
            }) { PhoneNumber = phone, Email = email };
        }

        [Fact]
        public void FullSyncOnErrorHandlerBacksOff()
        {
            // Start at 100, increase by 100 percent, cap at 600: this gives a sequence that
            // doubles and then stops at the cap.
            using (var key = Registry.LocalMachine.CreateSubKey(AdConnectPath))
            {
                key.SetValue("InitialFullSyncIntervalAfterError", 100, RegistryValueKind.DWord);
                key.SetValue("ErrorSyncIntervalIncreaseRateInPercent", 100, RegistryValueKind.DWord);
                key.SetValue("MaxErrorSyncIntervalInSeconds", 600, RegistryValueKind.DWord);
            }
            // The handler reads the values just written, through the USS settings.
            var handler = new FullSyncOnErrorHandler(new InstanceSettings().USS);

            // SetTrigger(true) sets the trigger as already timed out, so the full sync may run at
            // once without waiting.
            handler.SetTrigger(true);
            Assert.True(handler.IsTriggerSet && handler.IsTimeout);
            Assert.False(handler.IsTriggerWaiting);

            var announced = new List<double>();
            // Each pass records the current interval and then grows it: 100, 200, 400, and then
            // 800 is capped to 600.
            for (var i = 0; i < 4; i++)
            {
                announced.Add(handler.FullSyncIntervalAfterErrorInSeconds);
                handler.SetTriggerAndIncreaseWait();
            }
            Assert.Equal(new double[] { 100, 200, 400, 600 }, announced);
            Assert.True(handler.IsTriggerWaiting);
            // After an increase the trigger waits and is not yet timed out.
            Assert.False(handler.IsTimeout);

            // The reset goes back to the initial 100, and ResetTrigger clears both flags.
            handler.ResetWaitInterval();
            Assert.Equal(100, handler.FullSyncIntervalAfterErrorInSeconds);
            handler.ResetTrigger();
            Assert.False(handler.IsTriggerSet || handler.IsTriggerWaiting);
        }

        [Fact]
        public void ValidatorCleansPhoneAndEmail()
        {
            // Passed by ref so that the warnings collect across all the calls.
            var warnings = new List<Validator.Warning>();
            var local = User("8e0d8e1c-0000-0000-0000-000000000001", " 12345678 ", " jane@qt.test ");
            var international = User("8e0d8e1c-0000-0000-0000-000000000002", "+47 12345678", "   ");
            var malformed = User("8e0d8e1c-0000-0000-0000-000000000003", "12a45", "not-an-email");

            // The prefix " +45 " is trimmed and placed before the trimmed local number: " 12345678
            // " becomes "+45 12345678".
            Validator.ValidateUssAdObject(ref local, " +45 ", ref warnings);
            // A number that already has its own prefix (+47) keeps it, and an email of only spaces
            // becomes null.
            Validator.ValidateUssAdObject(ref international, "+45", ref warnings);
            // Invalid values are set to null, with one warning for each, in the order phone then
            // email.
            Validator.ValidateUssAdObject(ref malformed, "+45", ref warnings);

            Assert.Equal("+45 12345678", local.PhoneNumber);
            Assert.Equal("jane@qt.test", local.Email);
            Assert.Equal("+47 12345678", international.PhoneNumber);
            Assert.Null(international.Email);
            Assert.Null(malformed.PhoneNumber);
            Assert.Null(malformed.Email);
            Assert.Equal(new[] { "Invalid format of phone number: 12a45", "Invalid format of email: not-an-email" }, warnings.Select(x => x.Message));

            var noPrefix = User("8e0d8e1c-0000-0000-0000-000000000004", "+4512345678");
            // A blank default prefix gives a null phone and a warning, even for this number that
            // starts with "+".
            Validator.ValidateUssAdObject(ref noPrefix, " ", ref warnings);
            Assert.Null(noPrefix.PhoneNumber);
            Assert.Contains("No default phone prefix", warnings.Last().Message);
        }

        [Fact]
        public void AdObjectCacheSendsOnlyChangedObjectsAndKnownDeletions()
        {
            var cache = new AdObjectCache();
            cache.AddObjects(new[] { User("8e0d8e1c-0000-0000-0000-000000000001", email: "a@qt.test"), User("8e0d8e1c-0000-0000-0000-000000000002") });

            // GUID 1 has a changed email and GUID 3 is new; GUID 2 is unchanged and is left out.
            var changed = cache.GetChangedObjects(new[]
            {
                User("8e0d8e1c-0000-0000-0000-000000000001", email: "b@qt.test"),
                User("8e0d8e1c-0000-0000-0000-000000000002"),
                User("8e0d8e1c-0000-0000-0000-000000000003")
            });
            // Only the objects the cache already holds come back: 2 does, 9 does not.
            var known = cache.GetCached(new[] { User("8e0d8e1c-0000-0000-0000-000000000002"), User("8e0d8e1c-0000-0000-0000-000000000009") });

            Assert.Equal(new[] { "8e0d8e1c-0000-0000-0000-000000000001", "8e0d8e1c-0000-0000-0000-000000000003" }, changed.Select(x => x.ObjectGuid));
            Assert.Equal(new[] { "8e0d8e1c-0000-0000-0000-000000000002" }, known.Select(x => x.ObjectGuid));
            // The same object again yields nothing, so GetChangedObjects stored the new email.
            Assert.Empty(cache.GetChangedObjects(new[] { User("8e0d8e1c-0000-0000-0000-000000000001", email: "b@qt.test") }));
        }

        [Fact]
        public void DomainFilterNeedsTheApiAndTheRegistryToAllowADomain()
        {
            var settings = new InstanceSettings().UssAccountDomains;
            var machine = new MachineIdentifier();
            var filter = new DomainFilter(machine, settings);
            var syncInfo = new DomainSyncInfoCollection { AccountId = "7", AccountName = "Account" };
            // Domain ids follow the count at the time of each add: 1 has no connector, 2 this
            // machine's fingerprint, 3 another machine.
            foreach (var connector in new[] { null, machine.GetFingerprint(), "other-machine" })
            {
                syncInfo.Domains.Add(new DomainSyncInfo { Domain = new Domain { DomainId = syncInfo.Domains.Count + 1, DnsName = "d" + (syncInfo.Domains.Count + 1) }, ConnectorId = connector });
            }

            // Free domains and the ones held by this machine are active; domain 3 is occupied.
            Assert.Equal(new long[] { 1, 2 }, filter.FilterDomains(syncInfo).GetActive().Select(x => x.DomainId));
            Assert.Equal("(skipped, occupied by another AD Connect)", filter.FilterDomains(syncInfo).GetAll().Last().GetStateString());

            settings.AccountNames["7"].SyncAllDomains = false;
            // With SyncAllDomains off and no list of domains, every domain is dropped.
            Assert.Empty(filter.FilterDomains(syncInfo).GetActive());
            settings.AccountNames["7"].Domains = new[] { "2", "3" };
            // The list admits 2 and 3, but 3 is still occupied, so only 2 stays active.
            Assert.Equal(new long[] { 2 }, filter.FilterDomains(syncInfo).GetActive().Select(x => x.DomainId));
            Assert.Equal("(skipped due to settings in the AD Connect Setup Tool)", filter.FilterDomains(syncInfo).GetAll().First().GetStateString());
        }

        [Fact]
        public void TokenStoreForgetsExpiredTokensAndAsksToRenewSoon()
        {
            // Three tokens: one expiring in two hours, one in ten minutes, and one already
            // expired.
            var store = new TokenStore(new InstanceSettings().USS);
            store.SaveToken("fresh", new Token("a", DateTime.UtcNow.AddHours(2)));
            store.SaveToken("soon", new Token("b", DateTime.UtcNow.AddMinutes(10)));
            store.SaveToken("expired", new Token("c", DateTime.UtcNow.AddSeconds(-1)));

            // The lookup ignores case: "FRESH" finds "fresh".
            Assert.False(store.GetToken("FRESH").ShouldRenew);
            Assert.True(store.GetToken("soon").ShouldRenew);
            // Ten minutes left is inside the default renewal window but outside an explicit
            // five-minute one.
            Assert.False(store.GetToken("soon", TimeSpan.FromMinutes(5)).ShouldRenew);
            // Expired and unknown names both give null.
            Assert.Null(store.GetToken("expired"));
            Assert.Null(store.GetToken("unknown"));

            store.UpdateToken("soon", new Token("d", DateTime.UtcNow.AddHours(2)));
            Assert.Equal("d", store.GetToken("soon").AccessToken);
            store.ClearToken("fresh");
            // ClearExpiredTokens leaves the two-hour token "soon" in place.
            store.ClearExpiredTokens();
            Assert.Null(store.GetToken("fresh"));
            Assert.NotNull(store.GetToken("soon"));
        }

        [Fact]
        public void StageDurationsCountOnlyFinishedStages()
        {
            var start = new DateTime(2026, 1, 1, 10, 0, 0);
            // Stage numbers start at 1. Stage 2 has not finished (end is MinValue), stage 3 ends
            // before it starts, and stage 5 does not exist, so each of these counts as zero.
            var stages = new StagesEventLogInfo(new List<Tuple<DateTime, DateTime>>
            {
                Tuple.Create(start, start.AddSeconds(90)),
                Tuple.Create(start.AddSeconds(90), DateTime.MinValue),
                Tuple.Create(start.AddSeconds(100), start.AddSeconds(95)),
                Tuple.Create(start, start.AddMilliseconds(1500))
            });

            Assert.Equal("00:01:30.000", stages.StageDurationString(1));
            Assert.Equal("00:00:00.000", stages.StageDurationString(2));
            Assert.Equal("00:00:00.000", stages.StageDurationString(3));
            Assert.Equal("00:00:00.000", stages.StageDurationString(5));
            // 90 s + 0 + 0 + 1.5 s = 91.5 s, shown as "00:01:31.500".
            Assert.Equal("00:01:31.500", stages.CombinedStageDurationString(new[] { 1, 2, 3, 4 }));
        }

        /// <summary>
        /// An HTTP server that answers with the given status codes in turn and counts the requests.
        /// </summary>
        private sealed class ScriptedServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// The server thread writes this and the test thread reads it, hence
            /// Interlocked.Increment.
            /// </summary>
            public int Requests;

            public ScriptedServer(string prefix, params int[] statuses)
            {
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                // A background thread answers one request for each scripted status and then stops
                // accepting.
                new Thread(() =>
                {
                    foreach (var status in statuses)
                    {
                        HttpListenerContext context;
                        try { context = _listener.GetContext(); }
                        catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException) { return; } // closed before the client used every status
                        Interlocked.Increment(ref Requests);
                        context.Response.StatusCode = status;
                        // The body is the JSON string "OK", which Ping returns on success.
                        var body = System.Text.Encoding.UTF8.GetBytes("\"OK\"");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                // Closing the listener makes a waiting GetContext throw, which ends the thread.
                _listener.Close();
            }
        }

        private static RestHttpClient Client(string prefix, int attempts)
        {
            var settings = new InstanceSettings().USS;
            // A new token store for each client, a 10-second timeout, and the number of attempts
            // the test chooses.
            return new RestHttpClient(new Uri(prefix), new TokenStore(settings), settings, new MachineIdentifier(), TimeSpan.FromSeconds(10), attempts);
        }

        [Fact]
        public void RestHttpClientRetriesFailedRequests()
        {
            using (var server = new ScriptedServer("http://127.0.0.1:5171/", 500, 503, 200))
            {
                // Two failures followed by a 200 fit within three attempts, so the third request
                // succeeds.
                Assert.Equal("OK", Client("http://127.0.0.1:5171/", 3).Ping());
                Assert.Equal(3, server.Requests);
            }
            using (var server = new ScriptedServer("http://127.0.0.1:5172/", 500, 500, 200))
            {
                // With two attempts both requests fail; Assert.Throws requires exactly Exception,
                // and the server saw only two requests.
                Assert.Throws<Exception>(() => Client("http://127.0.0.1:5172/", 2).Ping(rethrow: true));
                Assert.Equal(2, server.Requests);
            }
        }

        [Fact]
        public void RestHttpClientStopsAtOnceOnRefusedCredentialsAndOldVersions()
        {
            // Stores credentials for "user" so that Authenticate has something to send.
            new InstanceSettings().USS.UssAccounts.Default.Token = new[] { new AccountToken("user", QuaneTia.CommonUtils.Extenders.SecureStringExtender.ConvertToSecureString("pw"), null).ToSecureString() };
            using (var server = new ScriptedServer("http://127.0.0.1:5173/", 401, 401, 401))
            {
                Assert.Null(Client("http://127.0.0.1:5173/", 3).Authenticate("user"));
                // A 401 ends the attempts at once: one request out of three allowed.
                Assert.Equal(1, server.Requests);
            }

            var data = System.IO.Path.Combine(Root, "old-version.json");
            // A minimum version of 999.0 is above the client's own version.
            System.IO.File.WriteAllText(data, "{ \"MinimumVersion\": \"999.0\", \"Accounts\": [ { \"UserName\": \"user\", \"Password\": \"pw\" } ] }");
            using (var api = new UssConnectorApi.UssConnectorApiServer(data, "http://127.0.0.1:5174/"))
            {
                api.Start();
                // Files are counted first, then read in numeric name order, so only entries
                // written by this Authenticate call are checked.
                var entries = System.IO.Directory.GetFiles(System.IO.Path.Combine(Root, "eventlog", "AD Connect")).Length;
                Assert.Null(Client("http://127.0.0.1:5174/", 3).Authenticate("user"));
                var written = System.IO.Directory.GetFiles(System.IO.Path.Combine(Root, "eventlog", "AD Connect"))
                    .OrderBy(x => int.Parse(System.IO.Path.GetFileNameWithoutExtension(x))).Skip(entries).Select(System.IO.File.ReadAllText);
                Assert.Contains(written, x => x.Contains("This version of the AD Connect is no longer supported"));
            }
        }
    }
}
