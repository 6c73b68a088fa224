using System.Net;
using System.Net.Sockets;
using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.util;

namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// Receives the tunnel's datagrams and hands each to the tunnel end's processResponse as a
    /// SupportClass.PacketSupport. breakCommand closes the socket, which ends it.
    /// </summary>
    public class UDPReceiver : Command
    {
        private static TunnelLogger logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(UDPReceiver)));

        private readonly UdpClient socket;
        private readonly IImplCommon target;

        public UDPReceiver(UdpClient socket, IImplCommon target)
        {
            this.socket = socket;
            this.target = target;
        }

        public override void execute()
        {
            while (!Broken)
            {
                try
                {
                    IPEndPoint from = null;
                    byte[] data = socket.Receive(ref from);
                    target.processResponse(new SupportClass.PacketSupport(data, from));
                }
                catch (System.ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException e)
                {
                    if (!Broken)
                        logger.Error(" *** ERROR: UDP receive failed: " + e.Message);
                }
            }
        }

        public override void breakCommand()
        {
            base.breakCommand();
            socket.Close();
        }
    }
}
