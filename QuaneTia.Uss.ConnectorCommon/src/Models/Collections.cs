using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneTia.Uss.ConnectorCommon.Models
{
    /// <summary>
    /// The domains an account syncs.
    /// </summary>
    public class DomainCollection
    {
        public DomainCollection(IEnumerable<Domain> domains, string accountName, TimeSpan domainsSyncInterval)
        {
            Domains = domains.ToList();
            AccountName = accountName;
            DomainsSyncInterval = domainsSyncInterval;
        }

        public List<Domain> Domains { get; }
        public string AccountName { get; }
        public TimeSpan DomainsSyncInterval { get; }
    }

    /// <summary>
    /// A domain as the API hands it out, with the id of the connector that holds its lock.
    /// </summary>
    public class DomainSyncInfo
    {
        public Domain Domain { get; set; }
        public string ConnectorId { get; set; }
    }

    public class DomainSyncInfoCollection
    {
        public List<DomainSyncInfo> Domains { get; set; } = new List<DomainSyncInfo>();
        public string AccountName { get; set; }
        public string AccountId { get; set; }
        public TimeSpan DomainsSyncInterval { get; set; }
    }

    public class SyncStatus
    {
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; }
    }

    /// <summary>
    /// The token API's reply; the names are those of the reply.
    /// </summary>
    public class Token
    {
        public string access_token { get; set; }

        /// <summary>
        /// Lifetime in seconds.
        /// </summary>
        public long expires_in { get; set; }
    }

    /// <summary>
    /// The API's extended error codes, sent in the HttpReturnErrorCodeEx header.
    /// </summary>
    public enum HttpReturnCodeEx
    {
        NotUpToDateEx
    }

    public enum AdObjectChangeType
    {
        None,
        Modified,
        Deleted
    }
}
