/*
 * Adds the domain controller, account name and domain name to the stage timings for sync event
 * messages. FullSyncReason is the only value that can be set after construction.
 */
using System;
using System.Collections.Generic;

namespace QuaneTia.Uss.AdConnector.Logging
{
    public class SyncEventLogInfo : StagesEventLogInfo
    {
        public SyncEventLogInfo(List<Tuple<DateTime, DateTime>> stages, string domainController, string accountName, string domainName) : base(stages)
        {
            DomainController = domainController;
            AccountName = accountName;
            DomainName = domainName;
        }

        public string DomainController { get; }
        public string AccountName { get; }
        public string DomainName { get; }
        public string FullSyncReason { get; set; }
    }
}
