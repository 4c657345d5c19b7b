using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using QuaneTia.CommonUtils.Ad;
using QuaneTia.Uss.AdConnector;
using Xunit;

namespace QuaneTia.Tests.CommonUtils
{
    /// <summary>
    /// AdUtils, through the connector's AdUtilsWrapper, against the test DC, called the way UssAdSync calls it.
    /// </summary>
    [Collection("Samba DC")]
    public class AdUtilsTests : TestEnvironment
    {
        private const string Objects = "(|(objectclass=organizationalUnit)(objectclass=person)(objectclass=group))";
        private readonly AdUtilsWrapper _adUtils = new AdUtilsWrapper(SambaDc.Server, null, SambaDc.User, SambaDc.Password, 389, 636, TimeSpan.FromSeconds(30));

        private LdapConnection Connect()
        {
            _adUtils.AuthenticationType = AuthType.Basic;
            var connection = _adUtils.GetLdapConnection(SambaDc.Server, 389, _adUtils.Credentials, false, _adUtils.AuthenticationType);
            _adUtils.LdapConnectionBind(connection);
            return connection;
        }

        private List<Dictionary<string, string[]>> Search(LdapConnection connection, string baseDn, string filter, bool searchDeleted = false)
        {
            return _adUtils.LdapSearchEx(connection, baseDn, filter, SearchScope.Subtree, resultFilter => true,
                _adUtils.LdapSearchAttributesResultFull, new[] { "objectGUID", "distinguishedName", "member", "mail" },
                returnLinkRangeAttribute: true, searchDeleted: searchDeleted);
        }

        [Fact]
        public void NegotiationEndsOnBasicAndBinds()
        {
            var authenticationTypes = new Queue<AuthType>(new[] { AuthType.Negotiate, AuthType.Basic, AuthType.External, AuthType.Digest });
            while (true)
            {
                try
                {
                    _adUtils.AuthenticationType = authenticationTypes.Dequeue();
                    using (var connection = _adUtils.GetLdapConnection(SambaDc.Server, 389, _adUtils.Credentials, false, _adUtils.AuthenticationType))
                    {
                        _adUtils.LdapConnectionBind(connection);
                    }
                    break;
                }
                catch (DirectoryOperationException)
                {
                    if (authenticationTypes.Count == 0) throw;
                }
            }

            Assert.Equal(AuthType.Basic, _adUtils.AuthenticationType);
        }

        [Fact]
        public void WrongPasswordFailsTheBind()
        {
            var adUtils = new AdUtilsWrapper(SambaDc.Server, null, SambaDc.User, "wrong", 389, 636, TimeSpan.FromSeconds(30)) { AuthenticationType = AuthType.Basic };
            using (var connection = adUtils.GetLdapConnection(SambaDc.Server, 389, adUtils.Credentials, false, AuthType.Basic))
            {
                Assert.Throws<DirectoryOperationException>(() => adUtils.LdapConnectionBind(connection));
            }
        }

        [Fact]
        public void DirectoryDataIsRead()
        {
            using (var connection = Connect())
            {
                Assert.Equal(SambaDc.BaseDn, AdUtils.GetBaseDn(string.Empty, connection));
                Assert.Equal("OU=Other", AdUtils.GetBaseDn("OU=Other", connection));
                Assert.Equal(SambaDc.BaseDn, AdUtils.GetDomainDistinguishedName("OU=Staff, DC=qt,DC=test"));
                Assert.True(_adUtils.GetHighestCommittedUsn(connection) > 0);
                Assert.NotEqual(Guid.Empty, _adUtils.GetInvocationID(connection, null));
            }

            Assert.Equal("QT", _adUtils.GetNetBiosName());
            var controller = Assert.Single(_adUtils.GetDomainControllers(SambaDc.BaseDn));
            Assert.Equal(SambaDc.Server, controller.DNSHostName, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(SambaDc.BaseDn, controller.DefaultNamingContext);
            Assert.NotEqual(Guid.Empty, controller.InvocationId);
            Assert.True(controller.HighestCommittedUSN > 0);
        }

        [Fact]
        public void SubtreeSearchReturnsEverySeededObjectAndGroupMembers()
        {
            using (var connection = Connect())
            {
                var found = Search(connection, "OU=Staff," + SambaDc.BaseDn, Objects);

                Assert.Equal(
                    new[] { "CN=Jane Doe,OU=Staff,DC=qt,DC=test", "CN=John Roe,OU=Staff,DC=qt,DC=test", "CN=Staff Group,OU=Staff,DC=qt,DC=test", "OU=Staff,DC=qt,DC=test" },
                    found.Select(x => x["distinguishedName"][0]).OrderBy(x => x));
                Assert.All(found, x => Guid.Parse(x["objectGUID"][0]));
                Assert.Equal(2, found.Single(x => x["distinguishedName"][0].StartsWith("CN=Staff Group"))["member"].Length);

                var members = LdapSearchResultEntryHelper.AttributeRangeRetrieve(connection, "CN=Staff Group,OU=Staff,DC=qt,DC=test", "member", new List<string>());
                Assert.Equal(new[] { "CN=Jane Doe,OU=Staff,DC=qt,DC=test", "CN=John Roe,OU=Staff,DC=qt,DC=test" }, members.OrderBy(x => x));
            }
        }

        [Fact]
        public void DeletedUserIsFoundOnlyWithSearchDeleted()
        {
            SambaDc.Ldap("ldapadd", "dn: CN=Gone User,OU=Staff,DC=qt,DC=test\nobjectClass: user\nsAMAccountName: goneuser\n");
            SambaDc.Ldap("ldapdelete", "CN=Gone User,OU=Staff,DC=qt,DC=test\n");
            const string filter = "(&(objectclass=person)(isDeleted=TRUE)(sAMAccountName=goneuser))";

            using (var connection = Connect())
            {
                var deletedObjects = "CN=Deleted Objects," + SambaDc.BaseDn;
                Assert.Empty(Search(connection, deletedObjects, filter));
                var found = Search(connection, deletedObjects, filter, searchDeleted: true);
                Assert.NotEmpty(found);
                Assert.Contains("CN=Deleted Objects", found[0]["distinguishedName"][0]);
            }
        }
    }
}
