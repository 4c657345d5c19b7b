/*
 * Exposes the AD connector's WCF operations by handing each call to statically shared
 * collaborators: a REST client for the cloud service, a domain-sync manager, a machine identifier
 * and a token store. These static properties must be assigned before any operation runs, and only
 * SyncDomainsManager is checked for null. Most operations report status strings, while GetDomains
 * returns a collection or throws a fault. DeleteAccountInfo clears cloud locks and the stored
 * token, then by default ends in RefreshDomainSettings.
 */
using System;
using System.Collections.Generic;
using QuaneTia.Aspects;
using QuaneTia.Uss.AdConnector.TokenStorage;
using QuaneTia.Uss.ConnectorCommon.Models;
using QuaneTia.Uss.ConnectorCommon.Wcf.Interface;
using PostSharp.Aspects;
using System.ServiceModel;
using QuaneTia.Uss.ConnectorCommon;
using System.Linq;
using QuaneTia.CommonUtils.String;
using QuaneTia.AdConnector;

namespace QuaneTia.Uss.AdConnector.WcfInterface
{
  internal class WcfAdConnectorCommunication : IAdConnectorCommunication
  {
    private const string SUCCESS = "SUCCESS";
    private const string SUPPRESSED = "REQUEST SUPPRESSED";
    /// <summary>
    /// ERROR is also compared, after upper-casing, against the ping reply in PingApi.
    /// </summary>
    private const string ERROR = "ERROR";

    /// <summary>
    /// Static, so every instance shares the same collaborators, which are assigned from outside
    /// this class.
    /// </summary>
    public static IRestHttpClient RestHttpClient { get; set; }
    public static ISyncDomainsManager SyncDomainsManager { get; set; }
    public static IMachineIdentifier MachineIdentifier { get; set; }
    public static ITokenStore TokenStore { get; set; }

    public string PingApi()
    {
      var pingResult = RestHttpClient.Ping(false);
      // A null reply, or one equal to ERROR in any casing, counts as failure; the message includes
      // the client's base URL.
      if (pingResult == null || pingResult.ToUpper().Equals(WcfAdConnectorCommunication.ERROR))
        return string.Format("Failure: No connection to the QuaneTia USS cloud service ({0}/api/v1/ping)", RestHttpClient.BaseUrl);
      return WcfAdConnectorCommunication.SUCCESS;
    }

    public string VerifyCredentials(string username)
    {
      var token = RestHttpClient.Authenticate(username);
      return token != null ? WcfAdConnectorCommunication.SUCCESS : "Failure: Invalid credentials";
    }

    public string RefreshDomainSettings()
    {
      if (SyncDomainsManager != null)
      {
        bool processed;
        SyncDomainsManager.DoSyncDomains(null, out processed);
        // A declined sync yields SUPPRESSED; ERROR is returned only when no manager is set.
        return processed ? WcfAdConnectorCommunication.SUCCESS : WcfAdConnectorCommunication.SUPPRESSED;
      }
      return WcfAdConnectorCommunication.ERROR;
    }

    public string DeleteAccountInfo(string userName, bool clearLocks = true, bool clearToken = true, bool refreshDomainSettings = true)
    {
      if (clearLocks && SyncDomainsManager != null)
      {
        DomainCollection domains;
        // Cloud locks are cleared only for users with a cached domain collection.
        if (SyncDomainsManager.Domains.TryGetValue(userName, out domains))
        {
          var accountId = SyncDomainsManager.GetAccountId(userName);
          var accountKey = accountId.ToString();
          var settings = new UssAccountDomainsSettings();
          string[] excludeDomainIds = null;
          // With no settings entry, or SyncAllDomains true, every domain is sent; otherwise the
          // listed ids are dropped, so domains 1, 2, 3 with "2" listed send 1 and 3.
          if (settings.AccountNames.HasItem(accountKey))
          {
            if (!settings.AccountNames[accountKey].SyncAllDomains)
              excludeDomainIds = settings.AccountNames[accountKey].Domains;
          }

          var filteredDomains = excludeDomainIds == null ? domains : new DomainCollection(domains.Domains.Where(x => !excludeDomainIds.Contains(x.DomainId.ToString())).ToArray(),
              domains.AccountName, domains.DomainsSyncInterval);

          RestHttpClient.DeleteAccountInfo(MachineIdentifier.GetFingerprint(), new Dictionary<string, DomainCollection> { { userName, filteredDomains } });
        }
      }
      // Token clearing does not depend on whether locks were cleared.
      if (clearToken)
      {
        TokenStore.ClearToken(userName);
      }
      // With refresh skipped the result is always SUCCESS; otherwise it is RefreshDomainSettings's
      // status.
      if (!refreshDomainSettings)
        return SUCCESS;
      
      return RefreshDomainSettings();
    }

    public WcfDomainCollection GetDomains(string userName)
    {
      var token = RestHttpClient.Authenticate(userName);
      if (token != null)
      {
        IUSSSettings settings = new USSSettings();
        var domains = RestHttpClient.GetDomains(userName,settings.SyncPushDomains, token);
        Trace.Debug(() => $"Recieved domains from API: {domains.Domains.Select(x => x.Domain.DnsName).Flatten(",")}");
        var retval = new WcfDomainCollection(domains);
        Trace.Debug(() => $"Sending domains: {retval.Domains.Select(x => x.Name).Flatten(",")}");
        return retval;
      }
      // A null token becomes a FaultException with code AuthenticationException, so WCF clients
      // receive a fault instead of a status string.
      throw new FaultException("Authentication Error", new FaultCode("AuthenticationException"));
    }

    public long? GetAccountId(string userName)
    {
      // Stays null when no sync manager is set.
      long? id = null;
      if (SyncDomainsManager != null)
      {
        id = SyncDomainsManager.GetAccountId(userName);
      }
      return id;
    }
  }
}
