using System.ServiceModel;
using QuaneTia.Uss.ConnectorCommon.Models;
using QuaneTia.Uss.ConnectorCommon.Wcf;
using QuaneTia.Uss.ConnectorCommon.Wcf.Interface;
using Xunit;

namespace QuaneTia.Tests.ConnectorCommon
{
    public class WcfWrapperServerTests
    {
        private class Endpoint : IAdConnectorCommunication
        {
            public string PingApi() => "SUCCESS";
            public string VerifyCredentials(string username) => null;
            public string RefreshDomainSettings() => null;
            public string DeleteAccountInfo(string userName, bool clearLocks = true, bool clearToken = true, bool refreshDomainSettings = true) => null;
            public WcfDomainCollection GetDomains(string userName) => null;
            public long? GetAccountId(string userName) => null;
        }

        [Fact]
        public void NamedPipeHostOpensAndClosesWithCloseAllHosts()
        {
            var server = new WcfWrapperServer();
            var host = server.RegisterServiceHost<Endpoint>();
            server.AddServiceEndpoint<Endpoint, IAdConnectorCommunication>(host, WcfBindingType.NetNamedPipe, Constants.WcfInterfaceUri + "/test", controlCredentials: true);

            server.OpenHost(host);
            Assert.Equal(CommunicationState.Opened, host.State);

            server.CloseAllHosts();
            Assert.Equal(CommunicationState.Closed, host.State);
        }
    }
}
