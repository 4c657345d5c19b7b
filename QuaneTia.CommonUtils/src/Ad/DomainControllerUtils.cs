/*
 * Builds domain controller records from directory lookups and picks a domain's preferred
 * controller by cycling through the controllers in order of connection time.
 * FindAllDomainControllers turns each looked-up controller into a DomainControllerData.
 * ChoosePreferableDomainController then works on an IDomainData holding such records and compares
 * them with Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneTia.CommonUtils.Ad
{
    public class DomainControllerUtils
    {
        /// <summary>
        /// Maps each non-null info to a DomainControllerData, with DNSHostName becoming Fqdn.
        /// Select is deferred, so the mapping runs only when the result is enumerated. An empty
        /// array yields an empty sequence rather than throwing.
        /// </summary>
        public IEnumerable<IDomainControllerData> FindAllDomainControllers(AdUtils adUtils, string domainDistinguishedName)
        {
            DomainControllerInfo[] domainControllersInfo = adUtils.GetDomainControllers(domainDistinguishedName);
            if (domainControllersInfo == null)
                throw new Exception("No domain controller found.");
            return domainControllersInfo.Select(x =>
                                                    {
                                                        if (x == null) return null;
                                                        IDomainControllerData domainControllerData = new DomainControllerData
                                                                                                {
                                                                                                    Fqdn = x.DNSHostName,
                                                                                                    HighestCommittedUsn = x.HighestCommittedUSN,
                                                                                                    InvocationId = x.InvocationId,
                                                                                                    DefaultNamingContext = x.DefaultNamingContext,
                                                                                                    DsServerName = x.DsServerName,
                                                                                                    ConnectionTime = x.ConnectionTime,
                                                                                                };
                                                        return domainControllerData;
                                                    }).Where(x => x != null);
        }

        public void ChoosePreferableDomainController(IDomainData domainData, bool change)
        {
            if (domainData.PreferableDomainControllerData != null && !change)
            {
                return;
            }

            // This is true when nothing is chosen yet or the current choice is no longer among the
            // controllers; in that case the fastest controller is taken at once.
            bool isValid = (domainData.PreferableDomainControllerData == null) ||
                           !domainData.Any(x => x.Equals(domainData.PreferableDomainControllerData));
            // Picks the controller that follows the current one in ascending connection time. With
            // times A=10, B=20, C=30 and B preferred, reaching B sets isValid, so C is chosen and
            // its HighestCommittedUsn is reset to 0, on the same object the set holds.
            foreach (IDomainControllerData data in domainData.OrderBy(x => x.ConnectionTime))
            {
                if (isValid)
                {
                    domainData.PreferableDomainControllerData = data;
                    domainData.PreferableDomainControllerData.HighestCommittedUsn = 0;
                    isValid = false;
                    break;
                }
                if (data.Equals(domainData.PreferableDomainControllerData))
                {
                    isValid = true;
                }
            }
            // Reached when the current choice was last in order, such as C above; it wraps around
            // to the fastest, A, without zeroing its HighestCommittedUsn. With no controllers at
            // all, the choice stays as it was.
            if (isValid)
            {
                foreach (IDomainControllerData data in domainData.OrderBy(x => x.ConnectionTime))
                {
                    domainData.PreferableDomainControllerData = data;
                    break;
                }
            }
        }
    }
}
