/*
 * The operations the setup tool calls on the service over the pipe; all but GetDomains and
 * GetAccountId answer with a string.
 */
using System.ServiceModel;
using QuaneTia.Uss.ConnectorCommon.Models;

namespace QuaneTia.Uss.ConnectorCommon.Wcf.Interface
{
    /// <summary>
    /// The pipe contract between the setup tool and the AD Connect service.
    /// </summary>
    [ServiceContract]
    public interface IAdConnectorCommunication
    {
        [OperationContract]
        string PingApi();

        [OperationContract]
        string VerifyCredentials(string username);

        [OperationContract]
        string RefreshDomainSettings();

        /// <summary>
        /// Each flag defaults to true for callers that compile against this interface, such as
        /// channels created for it.
        /// </summary>
        [OperationContract]
        string DeleteAccountInfo(string userName, bool clearLocks = true, bool clearToken = true, bool refreshDomainSettings = true);

        [OperationContract]
        WcfDomainCollection GetDomains(string userName);

        [OperationContract]
        long? GetAccountId(string userName);
    }
}
