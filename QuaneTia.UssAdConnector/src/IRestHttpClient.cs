using System;
using System.Collections.Generic;
using QuaneTia.Uss.AdConnector.TokenStorage;
using QuaneTia.Uss.ConnectorCommon.Models;
using Token = QuaneTia.Uss.AdConnector.TokenStorage.Token;

namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// Represents simple interface for using API
    /// </summary>
    public interface IRestHttpClient
    {
        /// <summary>
        /// Gets client Address (domain) Info from the server
        /// </summary>
        /// <param name="username">User to authenticate with</param>
        /// <param name="syncPushDomains">Specifies if the domains are configured for push</param>
        /// <param name="token">Token received from authentification</param>
        DomainSyncInfoCollection GetDomains(string username, bool syncPushDomains, Token token);

        /// <summary>
        /// Request domain object by id from server
        /// </summary>
        /// <param name="domainId">Is of the client address</param>
        /// <returns>Domain</returns>
        Domain GetDomain(long domainId);

        /// <summary>
        /// Sends usn changes to server via rest api
        /// </summary>
        /// <param name="ussAdObjects">Objects to change on server</param>
        DateTime FullSync(UssAdObject[] ussAdObjects, bool forceSync);

        /// <summary>
        /// Send incremental changes to server
        /// </summary>
        /// <param name="ussAdObjects">Objects to change on server</param>
        DateTime IncrementalSync(List<UssAdObject> ussAdObjects);

        /// <summary>
        /// Send sync failure message to server
        /// </summary>
        /// <param name="domainId">client address id</param>
        /// <param name="syncStatus">Sync status</param>
        void SyncFailureMessage(long domainId, SyncStatus syncStatus);

        /// <summary>
        /// Set the net bios name of the domain
        /// </summary>
        /// <param name="domainId">client address id</param>
        /// <param name="netBiosName">netbiosname of the domain</param>
        void SetNetBiosName(long domainId, string netBiosName);

        /// <summary>
        /// Get access token if you don't have or if token expires
        /// </summary>
        /// <param name="username">username which will be used in api request</param>
        Token Authenticate(string username);

        /// <summary>
        /// Ping to the server
        /// </summary>
        /// <param name="rethrow">True if exceptions should be rethrown</param>
        string Ping(bool rethrow = false);

        /// <summary>
        /// Deletes domains and domain controllers from server and deconfigures the installation
        /// </summary>
        /// <param name="connectorId">Connector id in the change</param>
        /// <param name="domains">Collection of the domains</param>
        void DeleteAccountInfo(string connectorId, IDictionary<string, DomainCollection> domains);

        /// <summary>
        /// Api URI base object
        /// </summary>
        string BaseUrl { get; }

        /// <summary>
        /// Acquires the lock as needed in exactly one connector.
        /// </summary>
        /// <param name="domainId">Is of the client address</param>
        /// <returns>The method return true if this connector can proceed to start a sync job or false if it needs to wait.</returns>
        bool TakeAdConnectorLock(long domainId);
    }
}
