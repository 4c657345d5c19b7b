using System;
using Newtonsoft.Json;
using QuaneTia.CommonUtils.Constants;
using QuaneTia.CommonUtils.Enum;

namespace QuaneTia.Uss.ConnectorCommon.Models
{
    /// <summary>
    /// A domain of a USS account: how to reach its Active Directory and what to sync from it.
    /// </summary>
    public class Domain
    {
        public long DomainId { get; set; }
        public string DnsName { get; set; }
        public string NetBiosName { get; set; }
        public string Server { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string BaseDn { get; set; }
        public bool UseSSL { get; set; }
        public AdProtocol Protocol { get; set; }
        public int? Port { get; set; }
        public string PhoneNumberDefaultPrefix { get; set; }
        public string LdapAttributePhoneNumber { get; set; }
        public string LdapAttributeEmail { get; set; }

        /// <summary>
        /// Result of the last sync; null while a sync runs or before any.
        /// </summary>
        public int? SyncStatus { get; set; }
        public DateTime? SyncDateTime { get; set; }

        /// <summary>
        /// The port if one is set, else the standard one of the protocol, with or without SSL.
        /// </summary>
        [JsonIgnore]
        public int ResolvedPort
        {
            get
            {
                if (Port.HasValue)
                {
                    return Port.Value;
                }
                if (Protocol == AdProtocol.GC)
                {
                    return UseSSL ? AdConstants.GCS_PORT : AdConstants.GC_PORT;
                }
                return UseSSL ? AdConstants.LDAPS_PORT : AdConstants.LDAP_PORT;
            }
        }

        /// <summary>
        /// Equal when the id and the connection settings are equal; what a sync fills in (BaseDn and
        /// NetBiosName found by the connector, SyncStatus, SyncDateTime) doesn't count.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Domain;
            return other != null && DomainId == other.DomainId && DnsName == other.DnsName && Server == other.Server &&
                   User == other.User && Password == other.Password && UseSSL == other.UseSSL && Protocol == other.Protocol &&
                   Port == other.Port && PhoneNumberDefaultPrefix == other.PhoneNumberDefaultPrefix &&
                   LdapAttributePhoneNumber == other.LdapAttributePhoneNumber && LdapAttributeEmail == other.LdapAttributeEmail;
        }

        public override int GetHashCode()
        {
            return DomainId.GetHashCode();
        }

        public override string ToString()
        {
            return DnsName;
        }
    }
}
