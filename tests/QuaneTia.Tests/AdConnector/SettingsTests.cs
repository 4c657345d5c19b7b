using System;
using System.Linq;
using Microsoft.Win32;
using QuaneTia.AdConnector;
using QuaneTia.CommonUtils.Extenders;
using Xunit;

namespace QuaneTia.Tests.AdConnector
{
    public class SettingsTests : TestEnvironment
    {
        private const string AdConnectPath = @"SOFTWARE\QUANETIA\USS\AdConnect";

        public SettingsTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(AdConnectPath, false);
        }

        [Fact]
        public void UssSettingsReadDefaultsWhenEmptyAndStoredValuesWhenSet()
        {
            var empty = new InstanceSettings().USS;
            Assert.Equal(TimeSpan.FromSeconds(15), empty.UsersSyncInterval);
            Assert.Equal(TimeSpan.FromMinutes(30), empty.DomainsSyncInterval);
            Assert.Equal(TimeSpan.FromHours(24), empty.MaxErrorSyncInterval);
            Assert.Equal(389, empty.LDAPPort);
            Assert.True(empty.SyncPushDomains);
            Assert.Equal(TimeSpan.FromMinutes(40), empty.TokenRenewalBuffer);

            using (var key = Registry.LocalMachine.CreateSubKey(AdConnectPath))
            {
                key.SetValue("UsersSyncInterval", 5, RegistryValueKind.DWord);
                key.SetValue("LDAPPort", 3890, RegistryValueKind.DWord);
                key.SetValue("SyncPushDomains", 0, RegistryValueKind.DWord);
                key.SetValue("ErrorSyncIntervalIncreaseRateInPercent", 5000, RegistryValueKind.DWord);
                key.SetValue("MaxErrorSyncIntervalInSeconds", 1, RegistryValueKind.DWord);
            }

            var stored = new InstanceSettings().USS;
            Assert.Equal(TimeSpan.FromSeconds(5), stored.UsersSyncInterval);
            Assert.Equal(3890, stored.LDAPPort);
            Assert.False(stored.SyncPushDomains);
            // Out-of-range values are clamped to the setting's limits.
            Assert.Equal(1000, stored.ErrorSyncIntervalIncreaseRateInPercent);
            Assert.Equal(TimeSpan.FromMinutes(5), stored.MaxErrorSyncInterval);
        }

        [Fact]
        public void AccountTokensRoundTripAndNoPlainPasswordIsStored()
        {
            var accounts = new[]
            {
                new AccountToken("first@example.com", "pä\nss;wörd\u00a0#1".ConvertToSecureString(), 42),
                new AccountToken("second", "secret-two".ConvertToSecureString(), null)
            };
            var settings = new InstanceSettings();
            settings.USS.UssAccounts.Default.Token = accounts.Select(x => x.ToSecureString()).ToArray();

            var read = new InstanceSettings().USS.UssAccounts.Default.Token.Select(x => new AccountToken(x)).ToArray();

            Assert.Equal(new[] { "first@example.com", "second" }, read.Select(x => x.UserName));
            Assert.Equal(new[] { "pä\nss;wörd\u00a0#1", "secret-two" }, read.Select(x => x.Password.ConvertToUnsecureString()));
            Assert.Equal(new long?[] { 42, null }, read.Select(x => x.AccountId));

            using (var key = Registry.LocalMachine.OpenSubKey(AdConnectPath + @"\UssAccounts"))
            {
                var raw = (string[])key.GetValue("Token");
                Assert.Equal(2, raw.Length);
                Assert.DoesNotContain(raw, x => x.Contains("secret-two") || x.Contains("second"));
            }
        }

        [Fact]
        public void AccountNamesWorkForAnAccountWithNoKeyYet()
        {
            var accountNames = new InstanceSettings().UssAccountDomains.AccountNames;

            Assert.False(accountNames.HasItem("77"));
            Assert.True(accountNames["77"].SyncAllDomains);
            Assert.Null(accountNames["77"].Domains);

            accountNames["77"].SyncAllDomains = false;
            accountNames["77"].Domains = new[] { "1", "3" };

            Assert.True(accountNames.HasItem("77"));
            Assert.False(accountNames["77"].SyncAllDomains);
            Assert.Equal(new[] { "1", "3" }, accountNames["77"].Domains);

            accountNames.RemoveItem("77");
            Assert.False(accountNames.HasItem("77"));
            Assert.True(accountNames["77"].SyncAllDomains);
        }
    }
}
