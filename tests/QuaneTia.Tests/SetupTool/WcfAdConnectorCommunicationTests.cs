/*
 * Drives the setup tool's WCF client against Pipe, a double that acts both as channel factory and
 * as channel, and counts the channels and the GetDomains calls. A failing call answers
 * ConnectionErrorMsg and leads to a second channel. GetDomains retries once over a new channel and
 * then rethrows. An authentication fault is rethrown without a retry or a new channel.
 */
using System;
using System.ServiceModel;
using QuaneTia.Uss.AdConnectorSetupTool.WcfInterface;
using QuaneTia.Uss.ConnectorCommon.Models;
using QuaneTia.Uss.ConnectorCommon.Wcf;
using QuaneTia.Uss.ConnectorCommon.Wcf.Interface;
using Xunit;

namespace QuaneTia.Tests.SetupTool
{
    /// <summary>
    /// The setup tool's pipe client, with a test double in place of the pipe.
    /// </summary>
    public class WcfAdConnectorCommunicationTests
    {
        /// <summary>
        /// RegisterChannel hands back this same object, so every channel the client opens lands in
        /// these counters.
        /// </summary>
        private class Pipe : IWcfWrapperClient, IAdConnectorCommunication
        {
            public int Channels;
            public int GetDomainsCalls;
            /// <summary>
            /// Failure is a factory, so each throw raises a new exception. One test replaces it
            /// with an authentication fault.
            /// </summary>
            public Func<Exception> Failure = () => new CommunicationException("pipe closed");

            public T RegisterChannel<T>(string uri, WcfBindingType bindingType)
            {
                Channels++;
                return (T)(object)this;
            }

            public string PingApi() => throw Failure();
            /// <summary>
            /// VerifyCredentials is the only call that succeeds, which gives the tests a working
            /// call to set against the failing ones.
            /// </summary>
            public string VerifyCredentials(string username) => "SUCCESS";
            public string RefreshDomainSettings() => throw Failure();
            public string DeleteAccountInfo(string userName, bool clearLocks = true, bool clearToken = true, bool refreshDomainSettings = true) => throw Failure();
            public long? GetAccountId(string userName) => null;

            public WcfDomainCollection GetDomains(string userName)
            {
                GetDomainsCalls++;
                throw Failure();
            }
        }

        [Fact]
        public void FailingCallAnswersConnectionErrorOverANewChannel()
        {
            var pipe = new Pipe();
            var client = new WcfAdConnectorCommunication(pipe);

            Assert.Equal("SUCCESS", client.VerifyCredentials("user"));
            Assert.Equal(WcfAdConnectorCommunication.ConnectionErrorMsg, client.PingApi());
            // Two channels in all: the one the successful call used, and one more after PingApi
            // failed.
            Assert.Equal(2, pipe.Channels);
        }

        [Fact]
        public void GetDomainsRetriesOnceThenRethrows()
        {
            var pipe = new Pipe();
            var client = new WcfAdConnectorCommunication(pipe);

            Assert.Throws<CommunicationException>(() => client.GetDomains("user"));
            // Worked example: the first call fails, the retry opens channel two and fails too, and
            // then the exception escapes.
            Assert.Equal(2, pipe.GetDomainsCalls);
            Assert.Equal(2, pipe.Channels);
        }

        [Fact]
        public void AuthenticationFaultIsRethrownAtOnce()
        {
            var pipe = new Pipe { Failure = () => new FaultException("Authentication Error", new FaultCode("AuthenticationException")) };
            var client = new WcfAdConnectorCommunication(pipe);

            Assert.Throws<FaultException>(() => client.GetDomains("user"));
            // One call and one channel: the fault is not retried and no new channel is opened.
            Assert.Equal(1, pipe.GetDomainsCalls);
            Assert.Equal(1, pipe.Channels);
        }
    }
}
