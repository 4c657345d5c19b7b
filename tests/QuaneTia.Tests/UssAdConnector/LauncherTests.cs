/*
 * Runs the connector launcher end to end and checks what it leaves behind: event-log entries, the
 * requests the USS API server recorded, and that server's domain state. Each test opens a
 * ConnectorRun under its own OU name so the tests' directory objects stay apart. It then blocks in
 * ConnectorRun.WaitFor until an expected entry or request appears, because the launcher works on
 * its own threads, and asserts only after that. Disposing the run stops the launcher, which is
 * what StopReleasesTheLocks relies on. Membership of the "Samba DC" collection keeps these tests
 * from running in parallel with others in that collection.
 */
using System;
using System.Linq;
using QuaneTia.AdConnector;
using Xunit;

namespace QuaneTia.Tests.UssAdConnector
{
    /// <summary>
    /// The jobs of the AD Connect program, through AdConnectorLauncher as the service starts it,
    /// against the test DC and the USS API stand-in.
    /// </summary>
    [Collection("Samba DC")]
    public class LauncherTests : TestEnvironment
    {
        /// <summary>
        /// Text of the entry that closes a successful full sync; run.Entries selects entries
        /// containing the given text, so a prefix is enough.
        /// </summary>
        private const string FullSyncDone = "Result: Success (";

        [Fact]
        public void StartFetchesDomainsAndInitialisesThem()
        {
            using (var run = new ConnectorRun("t1"))
            {
                // The launcher initialises asynchronously, so the assertions below would race it
                // without this wait.
                ConnectorRun.WaitFor(() => run.Entries("Domain Initialization").Any(), "domain initialisation");

                // Assert.Single also proves that startup fetched the domain settings only once in
                // this window.
                var fetched = Assert.Single(run.Entries("Fetching domain settings from USS"));
                Assert.Contains("qt.test: (active)", fetched);
                Assert.Contains("Result: Success", run.Entries("Domain Initialization").Single());
                // The launcher reports the NetBIOS name found in AD back to the API's domain
                // record.
                Assert.Equal("QT", run.Domain.NetBiosName);
            }
        }

        [Fact]
        public void FullSyncSendsTheDirectory()
        {
            using (var run = new ConnectorRun("t2"))
            {
                ConnectorRun.WaitFor(() => run.Entries(FullSyncDone).Any(), "the full sync");

                // ToDictionary throws on a repeated distinguished name, so this also checks that
                // no object was sent twice.
                var objects = run.Domain.Objects.Values.ToDictionary(x => x.DistinguishedName);
                // Four objects: the OU, Jane, John and the group.
                Assert.Equal(4, objects.Count);
                var jane = objects["CN=Jane Doe,OU=t2,DC=qt,DC=test"];
                Assert.Equal("+45 555 1234567", jane.PhoneNumber);
                Assert.Equal("jane.doe@qt.test", jane.Email);
                // John Roe reaches the API with no phone number.
                Assert.Null(objects["CN=John Roe,OU=t2,DC=qt,DC=test"].PhoneNumber);
                // The group is expected to arrive with two members.
                Assert.Equal(2, objects["CN=Staff Group,OU=t2,DC=qt,DC=test"].Member.Length);
                // The OU object carries its own name, t2, in the Ou field.
                Assert.Equal("t2", objects["OU=t2,DC=qt,DC=test"].Ou);

                // Exactly one validation entry is expected, and it names the phone value that was
                // rejected.
                Assert.Contains("Invalid format of phone number: call me maybe", run.Entries("LDAP attribute validation").Single());
                Assert.NotEmpty(run.Entries("Start of AD synchronization"));
                // The first full sync after start gives "Service start" as its reason.
                Assert.Contains("Full sync (reason: Service start)", run.Entries(FullSyncDone).Single());
            }
        }

        [Fact]
        public void IncrementalSyncSendsChangesAndDeletions()
        {
            using (var run = new ConnectorRun("t3"))
            {
                ConnectorRun.WaitFor(() => run.Entries(FullSyncDone).Any(), "the full sync");

                // Paused, so both changes reach the same run.
                run.Launcher.Pause(30);
                // Mail change on Jane; with the launcher paused, this and the deletion below wait
                // for the same run.
                SambaDc.Ldap("ldapmodify", "dn: CN=Jane Doe,OU=t3,DC=qt,DC=test\nchangetype: modify\nreplace: mail\nmail: jane.new@qt.test\n");
                SambaDc.Ldap("ldapdelete", "CN=John Roe,OU=t3,DC=qt,DC=test\n");
                // Zero delays make the first run after Resume start at once, so it picks up both
                // edits.
                run.Launcher.Resume(TimeSpan.Zero, TimeSpan.Zero);
                // A PUT to adobjects/1 is the incremental upload for domain 1, unlike the POST
                // that carries a full sync.
                ConnectorRun.WaitFor(() => run.Requests.Any(x => x.StartsWith("PUT /api/v1/adobjects/1")), "the incremental upload");

                var upload = run.Requests.Single(x => x.StartsWith("PUT /api/v1/adobjects/1"));
                Assert.Contains("CN=Jane Doe,OU=t3,DC=qt,DC=test [Modified]", upload);
                Assert.Contains("[Deleted]", upload);
                // The API's copy of Jane now holds the new mail address.
                Assert.Equal("jane.new@qt.test", run.Domain.Objects.Values.Single(x => x.SamAccountName == "t3jdoe").Email);
                // The deletion removed John from the API's object set.
                Assert.DoesNotContain(run.Domain.Objects.Values, x => x.SamAccountName == "t3jroe");

                ConnectorRun.WaitFor(() => run.Entries("Changes detected (Incremental sync)").Any(), "the incremental success entry");
                // Entries are counted first so that the wait below only matches a later run, which
                // must find nothing new after the two edits.
                var entries = run.Entries().Count;
                ConnectorRun.WaitFor(() => run.Entries().Skip(entries).Any(x => x.Contains("Outcome: No changes")), "a run with no change");
            }
        }

        [Fact]
        public void ChangedOuTurnsTheNextRunIntoAFullSync()
        {
            using (var run = new ConnectorRun("t4"))
            {
                ConnectorRun.WaitFor(() => run.Entries(FullSyncDone).Any(), "the full sync");

                // Changes the OU object itself rather than an object inside it.
                SambaDc.Ldap("ldapmodify", "dn: OU=t4,DC=qt,DC=test\nchangetype: modify\nreplace: displayName\ndisplayName: Staff (moved)\n");

                ConnectorRun.WaitFor(() => run.Entries("Full sync (reason: OU change)").Any(), "the OU change full sync");
                // Two full-sync uploads: the one at start and the one triggered by the OU change.
                Assert.Equal(2, run.Requests.Count(x => x.StartsWith("POST /api/v1/adobjects/1")));
            }
        }

        [Fact]
        public void SyncsGoOnWhenTheOnlySyncThreadWasBusy()
        {
            // Runs before the launcher starts, so it only ever sees a single sync thread.
            Action oneThread = () =>
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\QUANETIA\USS\AdConnect"))
                {
                    key.SetValue("MaxNumberOfSyncThreads", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            };

            using (var run = new ConnectorRun("t12", beforeStart: oneThread))
            {
                // The full sync's upload is held back, so the ticks meanwhile find the thread busy
                // and delay the domain.
                run.Api.RequestLogged += line => System.Threading.Thread.Sleep(line.StartsWith("POST /api/v1/adobjects") ? 5000 : 0);
                // Waits past the held-back upload; the ticks that arrive meanwhile should have
                // found the thread busy.
                ConnectorRun.WaitFor(() => run.Entries(FullSyncDone).Any(), "the full sync");
                var entries = run.Entries().Count;
                // The larger limit (30) covers the 5000 ms hold on each upload; a later "No
                // changes" run shows the delayed domain was still synced.
                ConnectorRun.WaitFor(() => run.Entries().Skip(entries).Any(x => x.Contains("Outcome: No changes")), "a run after the full sync", 30);
            }
        }

        [Fact]
        public void DomainLockedByAnotherConnectorIsDisabled()
        {
            using (var run = new ConnectorRun("t5"))
            {
                ConnectorRun.WaitFor(() => run.Entries("Domain Initialization").Any(), "domain initialisation");
                // Giving the API's domain lock to another holder makes the next lock check fail.
                run.Domain.LockHolder = "another-connector";

                ConnectorRun.WaitFor(() => run.Entries("Synchronization was taken by another AD Connect.").Any(), "the lock entry");
                // A 4000 ms window in which any further sync would show up in the assertions
                // below.
                System.Threading.Thread.Sleep(4000);

                // Once the lock is lost, no object upload may happen.
                Assert.DoesNotContain(run.Requests, x => x.Contains("/api/v1/adobjects/"));
                // At most the one synchronization start from before the lock was taken.
                Assert.Empty(run.Entries("Start of AD synchronization").Skip(1));
            }
        }

        [Fact]
        public void WrongAdPasswordFailsTheDomainInitialisation()
        {
            // Only the AD password in the API's domain data is wrong, so signing in to USS still
            // works.
            using (var run = new ConnectorRun("t6", data => data.Accounts[0].Domains[0].Password = "wrong"))
            {
                ConnectorRun.WaitFor(() => run.Entries("Result: Failure").Any(), "the failure entry");

                Assert.Contains("Domain Initialization", run.Entries("Result: Failure").First());
                // Failed initialisation leaves the domain with status -1, which is also sent to
                // the API.
                Assert.Equal(-1, run.Domain.SyncStatus);
                Assert.Contains(run.Requests, x => x.StartsWith("PUT /api/v2/domain/1/") && x.Contains("status -1"));
            }
        }

        [Fact]
        public void WrongUssPasswordGivesTheAuthenticationWarning()
        {
            // Wrong stored USS password, so signing in fails before any domain is fetched.
            using (var run = new ConnectorRun("t7", storedPassword: "wrong"))
            {
                ConnectorRun.WaitFor(() => run.Entries("Authentication error").Any(), "the authentication warning");

                // The warning names the USS user whose sign-in failed.
                Assert.Contains("Username: " + ConnectorRun.UssUser, run.Entries("Authentication error").First());
                // Without a token, the launcher never reaches the domain endpoint.
                Assert.DoesNotContain(run.Requests, x => x.StartsWith("GET /api/v2/domain"));
            }
        }

        [Fact]
        public void RegistryDomainSelectionSkipsOtherDomains()
        {
            // Adds a second domain, id 2, to the same account.
            Action<UssConnectorApi.ApiData> twoDomains = data => data.Accounts[0].Domains.Add(new UssConnectorApi.ApiDomain { DomainId = 2, DnsName = "other.test", Server = "other.test" });
            Action selectFirst = () =>
            {
                // Runs before start: account 1001 is limited to domain "1" in the registry
                // settings.
                var accountNames = new InstanceSettings().UssAccountDomains.AccountNames;
                accountNames["1001"].SyncAllDomains = false;
                accountNames["1001"].Domains = new[] { "1" };
            };

            using (var run = new ConnectorRun("t8", twoDomains, beforeStart: selectFirst))
            {
                ConnectorRun.WaitFor(() => run.Entries("Fetching domain settings from USS").Any(), "the domain settings entry");

                var fetched = run.Entries("Fetching domain settings from USS").Single();
                Assert.Contains("qt.test: (active)", fetched);
                // The second domain is listed but reported as skipped because of those settings.
                Assert.Contains("other.test: (skipped due to settings in the AD Connect Setup Tool)", fetched);
            }
        }

        [Fact]
        public void PauseStopsSyncingAndResumeStartsAgain()
        {
            using (var run = new ConnectorRun("t9"))
            {
                ConnectorRun.WaitFor(() => run.Entries(FullSyncDone).Any(), "the full sync");

                // After Pause, the entry count must not grow over 5000 ms.
                run.Launcher.Pause(30);
                var paused = run.Entries().Count;
                System.Threading.Thread.Sleep(5000);
                Assert.Equal(paused, run.Entries().Count);

                run.Launcher.Resume(TimeSpan.Zero, TimeSpan.Zero);
                // More than one new entry proves that syncing really restarted, not just that a
                // single entry was written.
                ConnectorRun.WaitFor(() => run.Entries().Count > paused + 1, "syncing after resume");
                // The runs after Resume begin again by fetching domain settings.
                Assert.Contains(run.Entries().Skip(paused), x => x.Contains("Fetching domain settings from USS"));
            }
        }

        [Fact]
        public void StopReleasesTheLocks()
        {
            // Not a using block, because the assertions must run after Dispose.
            var run = new ConnectorRun("t10");
            ConnectorRun.WaitFor(() => run.Entries(FullSyncDone).Any(), "the full sync");
            // A running full sync holds the domain lock on the API side.
            Assert.NotNull(run.Domain.LockHolder);

            run.Dispose();

            // Dispose freed the lock and sent the DELETE for it.
            Assert.Null(run.Domain.LockHolder);
            Assert.Contains(run.Requests, x => x.StartsWith("DELETE /api/v1/adconnectorlock/"));
        }

        [Fact]
        public void PipeEndpointAnswersAsStartWiresIt()
        {
            using (var run = new ConnectorRun("t11"))
            {
                ConnectorRun.WaitFor(() => run.Entries(FullSyncDone).Any(), "the full sync");
                // A freshly built endpoint answers, so its answers come from state that the
                // running launcher set up.
                var endpoint = new QuaneTia.Uss.AdConnector.WcfInterface.WcfAdConnectorCommunication();

                Assert.Equal("SUCCESS", endpoint.PingApi());
                Assert.Equal("SUCCESS", endpoint.VerifyCredentials(ConnectorRun.UssUser));
                Assert.Equal("SUCCESS", endpoint.RefreshDomainSettings());
                var domains = endpoint.GetDomains(ConnectorRun.UssUser);
                Assert.Equal("1001", domains.AccountId);
                // Domains are listed as id and name pairs; only domain 1 is expected.
                Assert.Equal(new[] { "1:qt.test" }, domains.Domains.Select(x => x.Id + ":" + x.Name));
                Assert.Equal(1001, endpoint.GetAccountId(ConnectorRun.UssUser));

                // Counted before DeleteAccountInfo so that the sign-in that follows it can be
                // measured.
                var tokensIssued = run.Requests.Count(x => x.StartsWith("POST /api/v1/token"));
                Assert.Equal("SUCCESS", endpoint.DeleteAccountInfo(ConnectorRun.UssUser));
                // Deleting the account info also frees the domain lock.
                Assert.Null(run.Domain.LockHolder);
                // The token was cleared, so the refresh signs in anew.
                Assert.Equal(tokensIssued + 1, run.Requests.Count(x => x.StartsWith("POST /api/v1/token")));

                // With the API server gone, PingApi returns a failure text instead of throwing.
                run.Api.Dispose();
                Assert.StartsWith("Failure: No connection to the QuaneTia USS cloud service", endpoint.PingApi());
            }
        }
    }
}
