/*
 * Fixes the equality rules of the connector models and the port choice of Domain. UssAdObject
 * equality follows attributes and email but not the change type. Domain equality follows
 * connection settings but not the fields a sync fills in. ResolvedPort takes the default port from
 * the protocol and SSL flag unless an explicit port is set.
 */
using System.Collections.Generic;
using QuaneTia.CommonUtils.Enum;
using QuaneTia.Uss.ConnectorCommon.Models;
using Xunit;

namespace QuaneTia.Tests.ConnectorCommon
{
    public class ModelsTests
    {
        /// <summary>
        /// Each call builds new arrays, so the objects under test share no attribute data. A false
        /// withMember leaves out the member attribute entirely.
        /// </summary>
        private static Dictionary<string, string[]> GroupEntry(bool withMember)
        {
            var entry = new Dictionary<string, string[]>
            {
                { "distinguishedName", new[] { "CN=Staff Group,OU=Staff,DC=qt,DC=test" } },
                { "objectGUID", new[] { "9dc93fdd-14c7-4bf5-98f0-66de678619aa" } },
                { "objectClass", new[] { "top", "group" } },
                { "sAMAccountName", new[] { "staffgroup" } },
                { "cn", new[] { "Staff Group" } }
            };
            if (withMember)
            {
                entry["member"] = new[] { "CN=Jane Doe,OU=Staff,DC=qt,DC=test" };
            }
            return entry;
        }

        [Fact]
        public void UssAdObjectEqualityTellsAChangedAttribute()
        {
            // Every object gets the same first argument, 7, so only the differences set up below
            // vary.
            var original = new UssAdObject(7, GroupEntry(true));
            var same = new UssAdObject(7, GroupEntry(true)) { AdObjectChangeType = AdObjectChangeType.Modified };
            var renamed = new UssAdObject(7, GroupEntry(true));
            // Changing Attributes after construction must change equality, so equality reads the
            // current attribute values.
            renamed.Attributes["cn"] = new[] { "Other Group" };
            var otherMembers = new UssAdObject(7, GroupEntry(false));
            var otherEmail = new UssAdObject(7, GroupEntry(true)) { Email = "staff@qt.test" };

            Assert.Equal(original, same);
            Assert.NotEqual(original, renamed);
            Assert.NotEqual(original, otherMembers);
            Assert.NotEqual(original, otherEmail);
        }

        [Fact]
        public void DomainEqualityIgnoresWhatASyncFillsIn()
        {
            // Each call makes a new instance, so every comparison is between two distinct objects
            // judged by value.
            Domain Make() => new Domain { DomainId = 1, DnsName = "qt.test", Server = "qtdc.qt.test", User = "Administrator", Password = "pw" };

            var found = Make();
            found.BaseDn = "DC=qt,DC=test";
            found.NetBiosName = "QT";
            found.SyncStatus = -1;
            found.SyncDateTime = System.DateTime.UtcNow;
            var newPassword = Make();
            newPassword.Password = "new";

            // BaseDn, NetBiosName, SyncStatus and SyncDateTime differ here, yet the domains
            // compare equal. A changed password does not.
            Assert.Equal(Make(), found);
            Assert.NotEqual(Make(), newPassword);
        }

        /// <summary>
        /// Worked cases: LDAP gives 389, or 636 with SSL; GC gives 3268, or 3269 with SSL; an
        /// explicit 10389 wins even with SSL.
        /// </summary>
        [Theory]
        [InlineData(AdProtocol.LDAP, false, null, 389)]
        [InlineData(AdProtocol.LDAP, true, null, 636)]
        [InlineData(AdProtocol.GC, false, null, 3268)]
        [InlineData(AdProtocol.GC, true, null, 3269)]
        [InlineData(AdProtocol.LDAP, true, 10389, 10389)]
        public void ResolvedPort(AdProtocol protocol, bool useSsl, int? port, int expected)
        {
            Assert.Equal(expected, new Domain { Protocol = protocol, UseSSL = useSsl, Port = port }.ResolvedPort);
        }
    }
}
