using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds a WCF session channel of contract T for the server at host and port:
    /// net.tcp://{host}:{port}/{contract name}. The channel opens on its first call, so creating
    /// it does not contact the server.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; }

        public ServiceWrapper(string host, string port)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            var address = new EndpointAddress($"net.tcp://{host}:{port}/{typeof(T).Name}");
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
