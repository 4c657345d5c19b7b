using System;
using System.Collections.Generic;
using QuaneTia.Uss.AdConnector.Logging;
using QuaneTia.Uss.ConnectorCommon.Models;

namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// Represents DomainManager interface for syncing
    /// </summary>
    public interface ISyncDomainsManager
    {
        /// <summary>
        /// Gets the account domains
        /// </summary>
        IDictionary<string, DomainCollection> Domains { get; }

        /// <summary>
        /// Get accountId by username
        /// </summary>
        /// <param name="userName">username</param>
        long? GetAccountId(string userName);

        /// <summary>
        /// Start syncing domains
        /// </summary>
        /// <param name="dueTime">sync domain interval</param>
        void Start(TimeSpan dueTime);

        /// <summary>
        /// Stop syncing domains
        /// </summary>
        void Stop();

        /// <summary>
        /// Request all domains from server and aftre do process to map ad users
        /// </summary>
        void DoSyncDomains(object stateInfo, out bool hasSync);
    }
}
