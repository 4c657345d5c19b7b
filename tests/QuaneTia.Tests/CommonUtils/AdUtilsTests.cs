/*
 * Binds to the Samba test DC with basic authentication through AdUtilsWrapper, then reads the
 * seeded Staff group's member attribute by ranged retrieval and expects exactly the two seeded
 * users.
 */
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
        [Fact]
        public void AttributeRangeRetrieveReadsTheGroupMembers()
        {
            var adUtils = new AdUtilsWrapper(SambaDc.Server, null, SambaDc.User, SambaDc.Password, 389, 636, TimeSpan.FromSeconds(30)) { AuthenticationType = AuthType.Basic };
            using (var connection = adUtils.GetLdapConnection(SambaDc.Server, 389, adUtils.Credentials, false, adUtils.AuthenticationType))
            {
                adUtils.LdapConnectionBind(connection);

                var members = LdapSearchResultEntryHelper.AttributeRangeRetrieve(connection, "CN=Staff Group,OU=Staff,DC=qt,DC=test", "member", new List<string>());

                // The members are sorted before comparing, so the order in which the server
                // returns values does not matter.
                Assert.Equal(new[] { "CN=Jane Doe,OU=Staff,DC=qt,DC=test", "CN=John Roe,OU=Staff,DC=qt,DC=test" }, members.OrderBy(x => x));
            }
        }
    }
}
