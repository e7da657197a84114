using System;
using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a channel of the contract T to the application server at
    /// net.tcp://serverAddress/serviceName, serverAddress being the server's host:port.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(String serverAddress, String serviceName)
        {
            // SecurityMode.None as the server has it; net.tcp gives the session that the contract requires.
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + serverAddress + "/" + serviceName));
            Channel = factory.CreateChannel();
        }
    }
}
