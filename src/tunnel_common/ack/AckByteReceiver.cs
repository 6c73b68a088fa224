using System.Collections;
using System.Net.Sockets;
using System.Threading;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.udp;

namespace tunnel_common.src.net.tunnel.ack
{
    /// <summary>
    /// A ByteReceiver for an acked UDP tunnel: it reads no more from the application while
    /// UDPCommonUtil.MAX_UNACKED_PACKETS sent packets still wait for their ACK.
    /// </summary>
    public class AckByteReceiver : ByteReceiver
    {
        private readonly Hashtable sentPackets;
        private readonly UDPCommonUtil udpCommonUtil;

        public AckByteReceiver(NetworkStream stream, Hashtable sentPackets, UDPCommonUtil udpCommonUtil) : base(stream)
        {
            this.sentPackets = sentPackets;
            this.udpCommonUtil = udpCommonUtil;
        }

        protected override void beforeRead()
        {
            while (sentPackets.Count >= UDPCommonUtil.MAX_UNACKED_PACKETS && !Broken && udpCommonUtil.isAckingEnabled)
                Thread.Sleep(5);
        }
    }
}
