using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace QuaneTia.Uss.ConnectorCommon.Wcf
{
    public enum WcfBindingType
    {
        NetNamedPipe
    }

    public static class Constants
    {
        /// <summary>
        /// The service's pipe endpoint on the local machine.
        /// </summary>
        public const string WcfInterfaceUri = "net.pipe://localhost/QuaneTia/Uss/AdConnect";

        internal static Binding CreateBinding(WcfBindingType bindingType, bool controlCredentials)
        {
            // Windows transport security when the caller's credentials are to be checked.
            return new NetNamedPipeBinding(controlCredentials ? NetNamedPipeSecurityMode.Transport : NetNamedPipeSecurityMode.None);
        }
    }

    public interface IWcfWrapperServer
    {
        ServiceHost RegisterServiceHost<TService>();
        void AddServiceEndpoint<TService, TContract>(ServiceHost host, WcfBindingType bindingType, string uri, bool controlCredentials = false);
        void OpenHost(ServiceHost host);
        void CloseAllHosts();
    }

    /// <summary>
    /// Hosts services and keeps every host it registered, so they can be closed together.
    /// </summary>
    public class WcfWrapperServer : IWcfWrapperServer
    {
        private readonly List<ServiceHost> _hosts = new List<ServiceHost>();

        public ServiceHost RegisterServiceHost<TService>()
        {
            var host = new ServiceHost(typeof(TService));
            _hosts.Add(host);
            return host;
        }

        public void AddServiceEndpoint<TService, TContract>(ServiceHost host, WcfBindingType bindingType, string uri, bool controlCredentials = false)
        {
            host.AddServiceEndpoint(typeof(TContract), Constants.CreateBinding(bindingType, controlCredentials), uri);
        }

        public void OpenHost(ServiceHost host)
        {
            host.Open();
        }

        public void CloseAllHosts()
        {
            foreach (var host in _hosts)
            {
                if (host.State == CommunicationState.Opened)
                {
                    host.Close();
                }
                else
                {
                    host.Abort();
                }
            }
            _hosts.Clear();
        }
    }

    public interface IWcfWrapperClient
    {
        T RegisterChannel<T>(string uri, WcfBindingType bindingType);
    }

    /// <summary>
    /// Opens channels to a service endpoint, with the same transport security the service's host uses.
    /// </summary>
    public class WcfWrapperClient : IWcfWrapperClient
    {
        public T RegisterChannel<T>(string uri, WcfBindingType bindingType)
        {
            return new ChannelFactory<T>(Constants.CreateBinding(bindingType, true), new EndpointAddress(uri)).CreateChannel();
        }
    }
}
