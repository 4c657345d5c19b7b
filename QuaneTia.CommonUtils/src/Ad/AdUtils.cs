/*
 * Wraps one domain's Active Directory over LDAP. Connections are built by GetLdapConnection from
 * the stored port, SSL flag, credentials, auth type, protocol version and timeout, and
 * OpenConnection binds them. LdapSearchEx pages through a search with a reused page control until
 * the server returns no cookie. The domain-level readers mostly query the rootDSE through
 * ReadRootDse. GetDomainControllers first asks the configured server for controller host names,
 * then opens a separate connection to each one to read its own naming context, USN and invocation
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using QuaneTia.CommonUtils.Constants;
using QuaneTia.CommonUtils.String;

namespace QuaneTia.CommonUtils.Ad
{
    /// <summary>
    /// LDAP access to one domain's Active Directory: connections, paged searches and the
    /// directory's own data (base DN, USN, invocation ID, NetBIOS name, domain controllers).
    /// </summary>
    public class AdUtils
    {
        private const int PageSize = 500;
        /// <summary>
        /// Base of every ReadRootDse search.
        /// </summary>
        private const string RootDse = "";

        /// <summary>
        /// Host used by GetNetBiosName and by the host-name lookup in GetDomainControllers.
        /// </summary>
        private readonly string _server;
        private readonly int _ldapPort;
        private readonly int _ldapsPort;
        private readonly TimeSpan _ldapTimeout;
        /// <summary>
        /// Picks both the port (_ldapsPort or _ldapPort) and SessionOptions.SecureSocketLayer for
        /// connections opened by OpenConnection.
        /// </summary>
        private readonly bool _useSSL;

        public AdUtils(string server, string domain, string user, string password, int ldapPort, int ldapsPort, TimeSpan ldapTimeout, bool useSSL = false)
        {
            _server = server;
            _ldapPort = ldapPort;
            _ldapsPort = ldapsPort;
            _ldapTimeout = ldapTimeout;
            _useSSL = useSSL;
            // An empty or null user leaves Credentials null, and that null is handed to every
            // LdapConnection as is.
            Credentials = user.IsNullOrEmpty() ? null : new NetworkCredential(user, password, domain);
            // Negotiate and LDAP version 3 are defaults. Both properties are settable and are read
            // each time a connection is built, so changes affect only later connections.
            AuthenticationType = AuthType.Negotiate;
            ProtocolVersion = 3;
        }

        /// <summary>
        /// The credentials for every connection, or null when no user was given.
        /// </summary>
        public NetworkCredential Credentials { get; }

        public AuthType AuthenticationType { get; set; }

        public int ProtocolVersion { get; set; }

        public string ServiceUser { get; set; }

        /// <summary>
        /// Returns a configured connection that is not bound yet.
        /// </summary>
        public LdapConnection GetLdapConnection(string server, int port, NetworkCredential credentials, bool useSSL, AuthType authType)
        {
            // Server, port, credentials, SSL and auth type come from the arguments, while protocol
            // version and timeout come from this instance.
            var connection = new LdapConnection(new LdapDirectoryIdentifier(server, port), credentials, authType);
            connection.SessionOptions.ProtocolVersion = ProtocolVersion;
            connection.SessionOptions.SecureSocketLayer = useSSL;
            // The timeout applies to each request sent on this connection, including every page of
            // LdapSearchEx.
            connection.Timeout = _ldapTimeout;
            return connection;
        }

        /// <summary>
        /// Binds the connection; a failed bind is reported as DirectoryOperationException.
        /// </summary>
        public void LdapConnectionBind(LdapConnection connection)
        {
            try
            {
                connection.Bind();
            }
            catch (LdapException e)
            {
                // Only the message of the LdapException is carried over.
                // DirectoryOperationException is a DirectoryException, so the catch in
                // GetDomainControllers also covers failed binds.
                throw new DirectoryOperationException("Bind failed: " + e.Message);
            }
        }

        /// <summary>
        /// Paged search. Entries that pass resultFilter are turned into dictionaries by attributeResult.
        /// A ranged attribute (member;range=0-1499) keeps its ranged name with returnLinkRangeAttribute,
        /// else its values are all fetched and returned under the plain name.
        /// </summary>
        public List<Dictionary<string, string[]>> LdapSearchEx(LdapConnection ldapConnection, string baseDn, string filter, SearchScope scope,
                                                               Func<SearchResultAttributeCollection, bool> resultFilter,
                                                               Func<string[], SearchResultEntry, Dictionary<string, string[]>> attributeResult, string[] attributes,
                                                               bool returnLinkRangeAttribute = true, bool searchDeleted = false)
        {
            var result = new PagedSearchResult<Dictionary<string, string[]>>(baseDn, filter);
            var request = new SearchRequest(baseDn, filter, scope, attributes);
            // The same page control stays on the request for every round, and its Cookie is
            // replaced after each response, so resending the request fetches the next page.
            var pageControl = new PageResultRequestControl(PageSize);
            request.Controls.Add(pageControl);
            if (searchDeleted)
            {
                // With this control, deleted objects are included in the search.
                request.Controls.Add(new ShowDeletedControl());
            }

            do
            {
                var response = (SearchResponse)ldapConnection.SendRequest(request);
                result.LdapResultCode = response.ResultCode;
                foreach (SearchResultEntry entry in response.Entries)
                {
                    // Entries rejected by resultFilter are skipped before attributeResult runs, so
                    // they never reach the ranged-attribute handling.
                    if (!resultFilter(entry.Attributes))
                    {
                        continue;
                    }
                    var item = attributeResult(attributes, entry);
                    if (!returnLinkRangeAttribute)
                    {
                        // ToList takes a snapshot of the keys, because entries are removed and
                        // added while looping. For "member;range=0-1499", the key is removed and
                        // all values of "member" are fetched through AttributeRangeRetrieve and
                        // stored under "member".
                        foreach (var rangedName in item.Keys.Where(x => x.Contains(";range=")).ToList())
                        {
                            var name = rangedName.Substring(0, rangedName.IndexOf(';'));
                            item.Remove(rangedName);
                            item[name] = LdapSearchResultEntryHelper.AttributeRangeRetrieve(ldapConnection, entry.DistinguishedName, name, new List<string>()).ToArray();
                        }
                    }
                    result.Items.Add(item);
                }

                // A missing page control or an empty cookie ends the loop. With 1200 matches the
                // pages hold 500, 500 and 200 entries, and the third response carries an empty
                // cookie, which sets SearchDone.
                var pageResponse = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                pageControl.Cookie = pageResponse?.Cookie;
                result.PagedResultCode = pageResponse?.Cookie != null && pageResponse.Cookie.Length > 0 ? PagedResultCode.SearchMore : PagedResultCode.SearchDone;
            }
            while (result.PagedResultCode == PagedResultCode.SearchMore);

            // Only the items are returned; the result codes stay inside PagedSearchResult.
            return result.Items;
        }

        /// <summary>
        /// Every returned attribute as strings; objectGUID as its Guid text.
        /// </summary>
        public Dictionary<string, string[]> LdapSearchAttributesResultFull(string[] attributes, SearchResultEntry entry)
        {
            // The lookup ignores case, so callers find an attribute whatever case the server used
            // for its name.
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in entry.Attributes.AttributeNames)
            {
                var attribute = entry.Attributes[name];
                // The GUID attribute is read as raw byte arrays and turned into Guid text, while
                // every other attribute is read as strings.
                result[name] = string.Equals(name, AdAttributes.USER_GUID, StringComparison.OrdinalIgnoreCase)
                    ? attribute.GetValues(typeof(byte[])).Select(x => new Guid((byte[])x).ToString()).ToArray()
                    : attribute.GetValues(typeof(string)).Cast<string>().ToArray();
            }
            return result;
        }

        /// <summary>
        /// The given base DN, else the directory's default naming context.
        /// </summary>
        public static string GetBaseDn(string baseDn, LdapConnection connection)
        {
            // For a null or empty baseDn, the directory's default naming context is read, which is
            // null when the rootDSE search returns no single entry.
            return !baseDn.IsNullOrEmpty() ? baseDn : ReadRootDse(connection, AdAttributes.DEFAULT_NAMING_CONTEXT);
        }

        /// <summary>
        /// The DC= part of a distinguished name.
        /// </summary>
        public static string GetDomainDistinguishedName(string dn)
        {
            // Parts are trimmed before the case-insensitive "DC=" test, so " dc=example" still
            // counts, and CN= and OU= parts are dropped before the remainder is passed to Flatten
            // with a comma.
            return dn.Split(',').Select(x => x.Trim()).Where(x => x.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Flatten(",");
        }

        public static bool CheckSearchResponseResultCode(ResultCode resultCode)
        {
            return resultCode == ResultCode.Success;
        }

        public long GetHighestCommittedUsn(LdapConnection connection)
        {
            // The rootDSE value arrives as text and is parsed as a long.
            return long.Parse(ReadRootDse(connection, AdAttributes.HIGHEST_COMMITTED_USN));
        }

        /// <summary>
        /// The invocationId of the NTDS Settings object the DC's dsServiceName names.
        /// </summary>
        public Guid GetInvocationID(LdapConnection connection, string dsServerName)
        {
            // A given server name saves one rootDSE read; GetDomainControllers passes the name it
            // has already read.
            var dsServiceName = dsServerName.IsNullOrEmpty() ? ReadRootDse(connection, AdAttributes.DS_SERVICE_NAME) : dsServerName;
            var response = (SearchResponse)connection.SendRequest(new SearchRequest(dsServiceName, "(objectClass=*)", SearchScope.Base, "invocationId"));
            var value = response.Entries.Count == 1 ? LdapSearchResultEntryHelper.GetAttribute<byte[]>(response.Entries[0], "invocationId", null) : null;
            // Guid.Empty stands for no single entry or no invocationId value.
            return value == null ? Guid.Empty : new Guid(value);
        }

        /// <summary>
        /// The nETBIOSName of the domain's crossRef under CN=Partitions.
        /// </summary>
        public string GetNetBiosName()
        {
            // This opens its own bound connection to the configured server and disposes it before
            // returning.
            using (var connection = OpenConnection(_server))
            {
                var domainDn = ReadRootDse(connection, AdAttributes.DEFAULT_NAMING_CONTEXT);
                var partitions = "CN=Partitions," + ReadRootDse(connection, "configurationNamingContext");
                // Only crossRef objects directly under CN=Partitions that have a NetBIOS name are
                // requested, together with nCName, the naming context each one refers to.
                var response = (SearchResponse)connection.SendRequest(new SearchRequest(partitions, "(&(objectClass=crossRef)(nETBIOSName=*))", SearchScope.OneLevel, "nETBIOSName", "nCName"));
                var domains = response.Entries.Cast<SearchResultEntry>().Select(x => new CrossRefDomain
                {
                    NetBiosName = LdapSearchResultEntryHelper.GetPropertyString(x, AdAttributes.NET_BIOS_NAME),
                    DistinguishedName = LdapSearchResultEntryHelper.GetPropertyString(x, "nCName")
                });
                // The crossRef whose nCName matches the default naming context, compared without
                // case, gives the answer; null when none matches.
                return domains.FirstOrDefault(x => string.Equals(x.DistinguishedName, domainDn, StringComparison.OrdinalIgnoreCase))?.NetBiosName;
            }
        }

        /// <summary>
        /// Each domain controller of the domain, read from the controller itself; one that can't be
        /// reached is left out.
        /// </summary>
        public DomainControllerInfo[] GetDomainControllers(string domainDistinguishedName)
        {
            string[] hostNames;
            using (var connection = OpenConnection(_server))
            {
                var response = (SearchResponse)connection.SendRequest(new SearchRequest(domainDistinguishedName,
                    "(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))", SearchScope.Subtree, "dNSHostName"));
                // Only dNSHostName is requested, and entries without a host name are dropped
                // before any controller is contacted.
                hostNames = response.Entries.Cast<SearchResultEntry>().Select(x => LdapSearchResultEntryHelper.GetPropertyString(x, "dNSHostName"))
                    .Where(x => !x.IsNullOrEmpty()).ToArray();
            }

            var result = new List<DomainControllerInfo>();
            foreach (var hostName in hostNames)
            {
                try
                {
                    // The watch starts before the connection is opened. Constructor arguments are
                    // evaluated before the initializers, so ConnectionTime covers the bind plus
                    // the default-naming-context read.
                    var watch = Stopwatch.StartNew();
                    using (var connection = OpenConnection(hostName))
                    {
                        var info = new DomainControllerInfo(ReadRootDse(connection, AdAttributes.DEFAULT_NAMING_CONTEXT), hostName)
                        {
                            ConnectionTime = watch.ElapsedMilliseconds,
                            DsServerName = ReadRootDse(connection, AdAttributes.DS_SERVICE_NAME),
                            HighestCommittedUSN = GetHighestCommittedUsn(connection)
                        };
                        // This runs after DsServerName is set, so GetInvocationID skips its own
                        // rootDSE read.
                        info.InvocationId = GetInvocationID(connection, info.DsServerName);
                        result.Add(info);
                    }
                }
                catch (DirectoryException)
                {
                }
            }
            // Controllers appear in the order of the host-name search, minus the ones that failed
            // with a DirectoryException.
            return result.ToArray();
        }

        private LdapConnection OpenConnection(string server)
        {
            // With _useSSL, the LDAPS port and SSL are used; otherwise the plain LDAP port.
            var connection = GetLdapConnection(server, _useSSL ? _ldapsPort : _ldapPort, Credentials, _useSSL, AuthenticationType);
            LdapConnectionBind(connection);
            return connection;
        }

        private static string ReadRootDse(LdapConnection connection, string attribute)
        {
            var response = (SearchResponse)connection.SendRequest(new SearchRequest(RootDse, "(objectClass=*)", SearchScope.Base, attribute));
            // Null unless exactly one entry came back, so a missing attribute and a failed match
            // look the same to callers.
            return response.Entries.Count == 1 ? LdapSearchResultEntryHelper.GetPropertyString(response.Entries[0], attribute) : null;
        }
    }
}
