using System.Collections.Generic;
using System.Net.Sockets;

namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// The data sockets of a UDP tunnel; the first one carries the tunnel.
    /// </summary>
    public class UDPSocket
    {
        private readonly List<SupportClass.UdpClientSupport> sockets = new List<SupportClass.UdpClientSupport>();

        public void addUDPDataSocket(SupportClass.UdpClientSupport socket)
        {
            sockets.Add(socket);
        }

        public SupportClass.UdpClientSupport getUDPSocket()
        {
            return sockets[0];
        }

        public UdpClient GetClient()
        {
            return getUDPSocket();
        }
    }
}
