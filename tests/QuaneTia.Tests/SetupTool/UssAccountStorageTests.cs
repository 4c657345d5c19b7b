/*
 * Tests UssAccountStorage over the registry. It covers adding versus updating by case-insensitive
 * name, refusing an empty name or password, listing through a fresh storage that reads what an
 * earlier one saved, and deleting an account together with its domain selection in
 * InstanceSettings.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using QuaneTia.AdConnector;
using QuaneTia.CommonUtils.Extenders;
using QuaneTia.Uss.AdConnectorSetupTool.Model;
using Xunit;

namespace QuaneTia.Tests.SetupTool
{
    public class UssAccountStorageTests : TestEnvironment
    {
        public UssAccountStorageTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\QUANETIA\USS\AdConnect", false);
        }

        private static UssAccount Account(string name, string password, long? id = null)
        {
            return new UssAccount { Name = name, Password = password.ConvertToSecureString(), AccountId = id };
        }

        [Fact]
        public void AddUpdateListAndRefuse()
        {
            var storage = new UssAccountStorage(new InstanceSettings());
            storage.GetAll();

            Assert.True(storage.AddOrUpdate(Account("first@qt.test", "one")));
            Assert.True(storage.AddOrUpdate(Account("second@qt.test", "two")));
            Assert.False(storage.AddOrUpdate(Account("FIRST@qt.test", "changed")));
            // Assert.Throws matches the exact type, so this passes only if the storage throws a
            // plain Exception, not a subclass.
            Assert.Throws<Exception>(() => storage.AddOrUpdate(Account("", "pw")));
            Assert.Throws<Exception>(() => storage.AddOrUpdate(Account("third@qt.test", "")));

            // A new storage over new settings lists what was persisted, not what the first
            // instance holds.
            var listed = new UssAccountStorage(new InstanceSettings()).GetAll().ToList();
            Assert.Equal(new[] { "first@qt.test", "second@qt.test" }, listed.Select(x => x.Name.ToLowerInvariant()).OrderBy(x => x));
            Assert.Equal("changed", listed.Single(x => x.Name == "FIRST@qt.test").Password.ConvertToUnsecureString());
        }

        [Fact]
        public void DeleteRemovesTheAccountAndItsDomainSelection()
        {
            var settings = new InstanceSettings();
            var storage = new UssAccountStorage(settings);
            storage.GetAll();
            storage.AddOrUpdate(Account("first@qt.test", "one", 1001));
            storage.AddOrUpdate(Account("second@qt.test", "two", 1002));
            settings.UssAccountDomains.AccountNames["1001"].SyncAllDomains = false;

            storage.Delete("first@qt.test");

            Assert.False(settings.UssAccountDomains.AccountNames.HasItem("1001"));
            Assert.Equal(new[] { "second@qt.test" }, new UssAccountStorage(new InstanceSettings()).GetAll().Select(x => x.Name));
        }
    }
}
