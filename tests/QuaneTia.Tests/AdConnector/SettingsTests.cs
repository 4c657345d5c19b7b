/*
 * Checks that InstanceSettings().USS falls back to built-in defaults when the AdConnect registry
 * key is missing, and reads stored DWORD values once they are written, bringing out-of-range ones
 * back within limits.
 */
using System;
using Microsoft.Win32;
using QuaneTia.AdConnector;
using Xunit;

namespace QuaneTia.Tests.AdConnector
{
    public class SettingsTests : TestEnvironment
    {
        private const string AdConnectPath = @"SOFTWARE\QUANETIA\USS\AdConnect";

        public SettingsTests()
        {
            // xUnit makes a new instance for each test, so this clears the key before every test.
            // Passing false makes a missing key a no-op rather than an error.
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

            // A new InstanceSettings is created after the writes, so the assertions see what it
            // reads from the key as it now stands.
            var stored = new InstanceSettings().USS;
            Assert.Equal(TimeSpan.FromSeconds(5), stored.UsersSyncInterval);
            Assert.Equal(3890, stored.LDAPPort);
            Assert.False(stored.SyncPushDomains);
            // Out-of-range values are clamped to the setting's limits.
            Assert.Equal(1000, stored.ErrorSyncIntervalIncreaseRateInPercent);
            // Worked example: a rate of 5000 percent comes back as 1000, and a maximum of 1 second
            // comes back as 5 minutes. These are the upper and lower limits that apply here.
            Assert.Equal(TimeSpan.FromMinutes(5), stored.MaxErrorSyncInterval);
        }
    }
}
