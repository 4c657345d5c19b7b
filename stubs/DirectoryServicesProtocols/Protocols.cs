// Stand-in for System.DirectoryServices.Protocols: Mono ships the assembly, but every call in it
// throws NotImplementedException. These are the types and members the connector uses, behaving as
// the framework's do, with the LDAP work handed on to Novell.Directory.Ldap from Debian's Mono packages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Text;
using NovellLdap = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType { Anonymous, Basic, Negotiate, Ntlm, Digest, Sicily, Dpa, Msn, External, Kerberos }

    public enum SearchScope { Base, OneLevel, Subtree }

    public enum ResultCode
    {
        Success = 0, OperationsError = 1, ProtocolError = 2, TimeLimitExceeded = 3, SizeLimitExceeded = 4,
        CompareFalse = 5, CompareTrue = 6, AuthMethodNotSupported = 7, StrongAuthRequired = 8, Referral = 10,
        AdminLimitExceeded = 11, UnavailableCriticalExtension = 12, ConfidentialityRequired = 13,
        SaslBindInProgress = 14, NoSuchAttribute = 16, UndefinedAttributeType = 17, InappropriateMatching = 18,
        ConstraintViolation = 19, AttributeOrValueExists = 20, InvalidAttributeSyntax = 21, NoSuchObject = 32,
        AliasProblem = 33, InvalidDNSyntax = 34, AliasDereferencingProblem = 36, InappropriateAuthentication = 48,
        InsufficientAccessRights = 50, Busy = 51, Unavailable = 52, UnwillingToPerform = 53, LoopDetect = 54,
        NamingViolation = 64, ObjectClassViolation = 65, NotAllowedOnNonLeaf = 66, NotAllowedOnRdn = 67,
        EntryAlreadyExists = 68, ObjectClassModificationsProhibited = 69, ResultsTooLarge = 70,
        AffectsMultipleDsas = 71, VirtualListViewError = 76, Other = 80
    }

    public class DirectoryException : Exception
    {
        public DirectoryException(string message) : base(message) { }
    }

    /// <summary>Connecting or binding failed; ErrorCode is the LDAP result code.</summary>
    public class LdapException : DirectoryException
    {
        public LdapException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    /// <summary>A request ended in a result code that is not success.</summary>
    public class DirectoryOperationException : DirectoryException
    {
        public DirectoryOperationException(string message) : base(message) { }

        public DirectoryOperationException(DirectoryResponse response, string message) : base(message)
        {
            Response = response;
        }

        public DirectoryResponse Response { get; }
    }

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server, int portNumber)
        {
            Servers = new[] { server };
            PortNumber = portNumber;
        }

        public string[] Servers { get; }
        public int PortNumber { get; }
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; } = 3;
        public bool SecureSocketLayer { get; set; }
    }

    public class DirectoryControl
    {
        /// <summary>
        /// The serverSide argument is dropped and no ServerSide property is kept, unlike the
        /// framework's DirectoryControl, which stores that flag and exposes it as ServerSide.
        /// </summary>
        public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide)
        {
            Type = type;
            Value = value;
            IsCritical = isCritical;
        }

        public string Type { get; }
        public bool IsCritical { get; set; }
        protected byte[] Value { get; set; }

        public virtual byte[] GetValue()
        {
            return Value;
        }
    }

    public class ShowDeletedControl : DirectoryControl
    {
        public ShowDeletedControl() : base("1.2.840.113556.1.4.417", null, true, true) { }
    }

    /// <summary>Asks for one page of results (RFC 2696).</summary>
    public class PageResultRequestControl : DirectoryControl
    {
        internal const string Oid = "1.2.840.113556.1.4.319";

        public PageResultRequestControl(int pageSize) : base(Oid, null, true, true)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; set; }
        public byte[] Cookie { get; set; } = new byte[0];

        public override byte[] GetValue()
        {
            return Ber.Sequence(Ber.Integer(PageSize), Ber.OctetString(Cookie ?? new byte[0]));
        }
    }

    public class PageResultResponseControl : DirectoryControl
    {
        internal PageResultResponseControl(bool critical, byte[] value) : base(PageResultRequestControl.Oid, value, critical, true)
        {
            var fields = Ber.ReadSequence(value);
            TotalCount = (int)fields[0].Aggregate(0L, (n, b) => (n << 8) | b);
            Cookie = fields[1];
        }

        public byte[] Cookie { get; }
        public int TotalCount { get; }
    }

    public class DirectoryControlCollection : List<DirectoryControl>
    {
    }

    public abstract class DirectoryRequest
    {
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            if (attributeList != null)
            {
                Attributes.AddRange(attributeList);
            }
        }

        public string DistinguishedName { get; set; }
        public object Filter { get; set; }
        public SearchScope Scope { get; set; }
        public StringCollection Attributes { get; } = new StringCollection();
    }

    public abstract class DirectoryResponse
    {
        internal DirectoryResponse(ResultCode resultCode, DirectoryControl[] controls)
        {
            ResultCode = resultCode;
            Controls = controls;
        }

        public virtual ResultCode ResultCode { get; }
        public virtual DirectoryControl[] Controls { get; }
    }

    public class SearchResponse : DirectoryResponse
    {
        internal SearchResponse(ResultCode resultCode, DirectoryControl[] controls, List<SearchResultEntry> entries)
            : base(resultCode, controls)
        {
            Entries = new SearchResultEntryCollection(entries);
        }

        public SearchResultEntryCollection Entries { get; }
    }

    public class SearchResultEntryCollection : ReadOnlyCollectionBase
    {
        internal SearchResultEntryCollection(List<SearchResultEntry> entries)
        {
            InnerList.AddRange(entries);
        }

        public SearchResultEntry this[int index]
        {
            get { return (SearchResultEntry)InnerList[index]; }
        }
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(NovellLdap.LdapEntry entry)
        {
            DistinguishedName = entry.DN;
            foreach (NovellLdap.LdapAttribute attribute in entry.getAttributeSet())
            {
                Attributes.Add(new DirectoryAttribute(attribute.Name, attribute.ByteValueArray.Select(ToBytes)));
            }
        }

        public string DistinguishedName { get; }
        public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();

        private static byte[] ToBytes(sbyte[] value)
        {
            var bytes = new byte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
            return bytes;
        }
    }

    /// <summary>The entry's attributes by name, case ignored, ranged names such as member;range=0-1499 kept.</summary>
    public class SearchResultAttributeCollection : DictionaryBase
    {
        internal SearchResultAttributeCollection()
        {
        }

        public DirectoryAttribute this[string attributeName]
        {
            get { return (DirectoryAttribute)Dictionary[attributeName.ToLowerInvariant()]; }
        }

        public ICollection AttributeNames
        {
            get { return InnerHashtable.Values.Cast<DirectoryAttribute>().Select(x => x.Name).ToList(); }
        }

        public bool Contains(string attributeName)
        {
            return Dictionary.Contains(attributeName.ToLowerInvariant());
        }

        internal void Add(DirectoryAttribute attribute)
        {
            Dictionary[attribute.Name.ToLowerInvariant()] = attribute;
        }
    }

    /// <summary>An attribute's values: strings when they are UTF-8 text, else byte arrays.</summary>
    public class DirectoryAttribute : CollectionBase
    {
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal DirectoryAttribute(string name, IEnumerable<byte[]> values)
        {
            Name = name;
            foreach (var value in values)
            {
                InnerList.Add(value);
            }
        }

        public string Name { get; }

        public object this[int index]
        {
            get
            {
                var bytes = (byte[])InnerList[index];
                try
                {
                    return StrictUtf8.GetString(bytes);
                }
                catch (ArgumentException)
                {
                    return bytes;
                }
            }
        }

        public object[] GetValues(Type valuesType)
        {
            if (valuesType == typeof(byte[]))
            {
                return InnerList.Cast<byte[]>().Select(x => (object)x).ToArray();
            }
            if (valuesType == typeof(string))
            {
                return InnerList.Cast<byte[]>().Select(x => (object)Encoding.UTF8.GetString(x)).ToArray();
            }
            throw new ArgumentException("Only string and byte[] values are supported.", "valuesType");
        }
    }

    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier _identifier;
        private readonly NetworkCredential _credential;
        private readonly AuthType _authType;
        private NovellLdap.LdapConnection _connection;

        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
        {
            _identifier = identifier;
            _credential = credential;
            _authType = authType;
        }

        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Connects and binds: Basic with a simple bind, Anonymous anonymously; other mechanisms
        /// are not supported here, so their bind fails as an unsupported one would.
        /// </summary>
        public void Bind()
        {
            if (_authType != AuthType.Basic && _authType != AuthType.Anonymous)
            {
                throw new LdapException((int)ResultCode.AuthMethodNotSupported, "The authentication method is not supported: " + _authType);
            }
            Close();
            _connection = new NovellLdap.LdapConnection { SecureSocketLayer = SessionOptions.SecureSocketLayer };
            try
            {
                _connection.Constraints.TimeLimit = (int)Timeout.TotalMilliseconds;
                _connection.Connect(_identifier.Servers[0], _identifier.PortNumber);
                if (_authType == AuthType.Basic)
                {
                    _connection.Bind(SessionOptions.ProtocolVersion, _credential?.UserName ?? "", _credential?.Password ?? "");
                }
                else
                {
                    _connection.Bind(SessionOptions.ProtocolVersion, "", "");
                }
            }
            catch (NovellLdap.LdapException e)
            {
                Close();
                throw new LdapException(e.ResultCode, e.LdapErrorMessage ?? e.Message);
            }
            catch (Exception e)
            {
                Close();
                // The framework reports an unreachable server as LdapException with ErrorCode 81
                // (server down). This stub gives 52 (ResultCode.Unavailable) for that case, and
                // for any other failure during connect or bind that is not a Novell LdapException.
                throw new LdapException((int)ResultCode.Unavailable, "The LDAP server is unavailable. " + e.Message);
            }
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            var search = request as SearchRequest;
            // Only SearchRequest is handled here; any other request type ends in
            // NotSupportedException, while the framework's SendRequest also carries add, modify,
            // delete, compare and other operations.
            if (search == null)
            {
                throw new NotSupportedException("Only search requests are supported.");
            }
            if (_connection == null)
            {
                Bind();
            }

            var constraints = new NovellLdap.LdapSearchConstraints
            {
                TimeLimit = (int)Timeout.TotalMilliseconds,
                MaxResults = 0,
                ReferralFollowing = false
            };
            constraints.setControls(search.Controls.Select(x => new NovellLdap.LdapControl(x.Type, x.IsCritical, ToSBytes(x.GetValue()))).ToArray());

            var entries = new List<SearchResultEntry>();
            var resultCode = ResultCode.Success;
            string message = null;
            NovellLdap.LdapSearchResults results = null;
            try
            {
                results = _connection.Search(search.DistinguishedName, (int)search.Scope, (string)search.Filter,
                    search.Attributes.Count == 0 ? null : search.Attributes.Cast<string>().ToArray(), false, constraints);
                while (results.hasMore())
                {
                    try
                    {
                        entries.Add(new SearchResultEntry(results.next()));
                    }
                    catch (NovellLdap.LdapReferralException)
                    {
                        // Continuation references are not followed, as ReferralChasing None would not.
                    }
                }
            }
            catch (NovellLdap.LdapException e)
            {
                resultCode = (ResultCode)e.ResultCode;
                message = e.LdapErrorMessage ?? e.Message;
            }

            var controls = (results?.ResponseControls ?? new NovellLdap.LdapControl[0]).Select(ToDirectoryControl).ToArray();
            var response = new SearchResponse(resultCode, controls, entries);
            if (resultCode != ResultCode.Success)
            {
                throw new DirectoryOperationException(response, message);
            }
            return response;
        }

        public void Dispose()
        {
            Close();
        }

        private void Close()
        {
            if (_connection != null)
            {
                // Novell's reader thread dies with an unhandled ObjectDisposedException (ending the
                // process) when Disconnect closes the stream under it; shutting the socket down first
                // ends the reader on end of stream, as a server that closes the connection would.
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                var connection = typeof(NovellLdap.LdapConnection).GetField("conn", flags).GetValue(_connection);
                var socket = (TcpClient)connection.GetType().GetField("socket", flags).GetValue(connection);
                var reader = (Thread)connection.GetType().GetField("reader", flags).GetValue(connection);
                try
                {
                    socket?.Client.Shutdown(SocketShutdown.Both);
                    reader?.Join(Timeout);
                    _connection.Disconnect();
                }
                catch (Exception)
                {
                }
                _connection = null;
            }
        }

        private static DirectoryControl ToDirectoryControl(NovellLdap.LdapControl control)
        {
            var value = control.getValue();
            var bytes = value == null ? null : (byte[])(Array)value;
            return control.ID == PageResultRequestControl.Oid
                ? new PageResultResponseControl(control.Critical, bytes)
                : new DirectoryControl(control.ID, bytes, control.Critical, true);
        }

        private static sbyte[] ToSBytes(byte[] value)
        {
            return value == null ? null : (sbyte[])(Array)value;
        }
    }

    /// <summary>The few BER forms the paged results control value needs.</summary>
    internal static class Ber
    {
        public static byte[] Integer(int value)
        {
            var bytes = BitConverter.GetBytes(value).Reverse().SkipWhile((b, i) => b == 0 && i < 3).ToList();
            if ((bytes[0] & 0x80) != 0)
            {
                bytes.Insert(0, 0);
            }
            return Element(0x02, bytes.ToArray());
        }

        public static byte[] OctetString(byte[] value)
        {
            return Element(0x04, value);
        }

        public static byte[] Sequence(params byte[][] elements)
        {
            return Element(0x30, elements.SelectMany(x => x).ToArray());
        }

        /// <summary>The contents of each element of a sequence.</summary>
        public static List<byte[]> ReadSequence(byte[] data)
        {
            var result = new List<byte[]>();
            int position = 1;
            int end = ReadLength(data, ref position) + position;
            while (position < end)
            {
                position++;
                int length = ReadLength(data, ref position);
                result.Add(data.Skip(position).Take(length).ToArray());
                position += length;
            }
            return result;
        }

        private static byte[] Element(byte tag, byte[] contents)
        {
            var length = contents.Length < 0x80
                ? new[] { (byte)contents.Length }
                : new byte[] { 0x84 }.Concat(BitConverter.GetBytes(contents.Length).Reverse()).ToArray();
            return new[] { tag }.Concat(length).Concat(contents).ToArray();
        }

        private static int ReadLength(byte[] data, ref int position)
        {
            int first = data[position++];
            if (first < 0x80)
            {
                return first;
            }
            int length = 0;
            for (int i = 0; i < (first & 0x7F); i++)
            {
                length = (length << 8) | data[position++];
            }
            return length;
        }
    }
}
