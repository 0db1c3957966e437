using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds a WCF session channel of contract T for the server at valueA (host) and valueB (port):
    /// net.tcp://{host}:{port}/{contract name}. The channel opens on its first call, so creating
    /// it does not contact the server.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; }

        public ServiceWrapper(string valueA, string valueB)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            var address = new EndpointAddress($"net.tcp://{valueA}:{valueB}/{typeof(T).Name}");
            Channel = new ChannelFactory<T>(binding, address).CreateChannel();
        }
    }
}
