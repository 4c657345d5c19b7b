/*
 * Data contracts that carry an account's domains across the service pipe, each domain reduced to
 * its id as text and its DNS name.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace QuaneTia.Uss.ConnectorCommon.Models
{
    /// <summary>
    /// A domain as the service hands it to the setup tool over the pipe.
    /// </summary>
    [DataContract]
    public class WcfDomain
    {
        public WcfDomain(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Only members marked DataMember are serialized.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }
    }

    [DataContract]
    public class WcfDomainCollection
    {
        /// <summary>
        /// Each DomainSyncInfo keeps only its domain's DomainId as decimal text, so 42 becomes
        /// "42", and its DnsName; the connector ids and the sync interval are dropped.
        /// </summary>
        public WcfDomainCollection(DomainSyncInfoCollection domains)
            : this(domains.AccountId, domains.AccountName, domains.Domains.Select(x => new WcfDomain(x.Domain.DomainId.ToString(), x.Domain.DnsName)).ToArray())
        {
        }

        public WcfDomainCollection(string accountId, string accountName, WcfDomain[] domains)
        {
            AccountId = accountId;
            AccountName = accountName;
            Domains = domains;
        }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public WcfDomain[] Domains { get; set; }
    }
}
