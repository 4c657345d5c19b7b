using System;
using QuaneTia.CommonUtils.Constants;
using QuaneTia.CommonUtils.String;
using System.DirectoryServices.Protocols;

namespace QuaneTia.CommonUtils.Ad
{
    /// <summary>
    /// This is raw controller data as read from the directory. DomainControllerUtils copies it into
    /// DomainControllerData.
    /// </summary>
    public class DomainControllerInfo : IDomainControllerInfo
    {
        /// <summary>
        /// The DNS host name later becomes the controller's Fqdn.
        /// </summary>
        public DomainControllerInfo(string defaultNamingContext, string dnsHostName)
        {
            DNSHostName = dnsHostName;
            DefaultNamingContext = defaultNamingContext;
        }

        /// <summary>
        /// The number of ms that were required to connect to the DC 
        /// </summary>
        public long ConnectionTime { get; set; }
        public string DefaultNamingContext { get; set; }

        public string DNSHostName { get; set; }

        public string DsServerName { get; set; }

        public long HighestCommittedUSN { get; set; }

        public Guid InvocationId { get; set; }
    }
}
