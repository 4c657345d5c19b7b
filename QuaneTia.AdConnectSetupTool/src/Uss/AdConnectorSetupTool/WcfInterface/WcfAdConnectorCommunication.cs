/*
 * Forwards AD Connect calls from the setup tool to a remote service over a named-pipe WCF channel,
 * which the constructor opens through the injected wrapper client. PingApi, RefreshDomainSettings,
 * VerifyCredentials and DeleteAccountInfo go through HandleError. GetDomains gets one
 * reconnect-and-retry on failure, and GetAccountId calls the channel directly. The channel field
 * is shared state: a reconnect replaces it, so every later call uses the new channel.
 */
using QuaneTia.Aspects;
using QuaneTia.CommonUtils.String;
using System;
using System.Linq;
using System.ServiceModel;
using QuaneTia.Uss.ConnectorCommon.Wcf;
using QuaneTia.Uss.ConnectorCommon.Wcf.Interface;
using QuaneTia.Uss.ConnectorCommon.Models;

namespace QuaneTia.Uss.AdConnectorSetupTool.WcfInterface
{
    public sealed partial class WcfAdConnectorCommunication : IAdConnectorCommunication
    {
        public const string ConnectionErrorMsg = "No connection to the QuaneTia AD Connect. Please make sure the service is running.";

        private readonly IWcfWrapperClient _wcfWrapperClient;
        private IAdConnectorCommunication _remoteInterface;

        // ctor
        public WcfAdConnectorCommunication(IWcfWrapperClient wcfWrapperClient)
        {
            _wcfWrapperClient = wcfWrapperClient;
            RegisterChannel();
        }

        private void RegisterChannel()
        {
            // Overwrites the channel field; it runs from the constructor and again before the
            // single retry in GetDomainsHelper.
            _remoteInterface = _wcfWrapperClient.RegisterChannel<IAdConnectorCommunication>(Constants.WcfInterfaceUri, WcfBindingType.NetNamedPipe);
        }

        private WcfDomainCollection GetDomainsHelper(string userName, bool retry)
        {
            try
            {
                var result = _remoteInterface.GetDomains(userName);
                // A null result and a null domain list both log as empty.
                Trace.Debug(() => "Got domains from WCF: " + result?.Domains?.Select(x => x.Name).Flatten(","));
                return result;
            }
            catch (Exception ex)
            {
                Trace.Error(ex.Message);
                var faultEx = ex as FaultException;
                // An authentication fault is rethrown without reconnecting, whatever the retry
                // flag says.
                if (faultEx != null && faultEx.Code.Name == "AuthenticationException")
                {
                    throw;
                }
                else if (retry)
                {
                    Trace.Debug("Trying to reconnect");
                    RegisterChannel();
                    // Passing false limits this to one retry: if the second call also fails, its
                    // exception is rethrown, so two pipe failures in a row surface the second one
                    // to the caller.
                    return GetDomainsHelper(userName, false);
                }
                else
                {
                    throw;
                }
            }
        }

        public string PingApi()
        {
            return HandleError(() => _remoteInterface.PingApi());
        }

        public string RefreshDomainSettings()
        {
            return HandleError(() => _remoteInterface.RefreshDomainSettings());
        }

        public string VerifyCredentials(string username)
        {
            return HandleError(() => _remoteInterface.VerifyCredentials(username));
        }

        public string DeleteAccountInfo(string userName, bool clearLocks = true, bool clearToken = true, bool refreshDomainSettings = true)
        {
            return HandleError(() => _remoteInterface.DeleteAccountInfo(userName, clearLocks, clearToken, refreshDomainSettings));
        }

        public WcfDomainCollection GetDomains(string userName)
        {
            return GetDomainsHelper(userName, true);
        }

        public long? GetAccountId(string userName)
        {
            // Unlike the other calls, this one has no HandleError wrapper and no retry, so channel
            // exceptions reach the caller unchanged.
            return _remoteInterface.GetAccountId(userName);
        }

    }
}
