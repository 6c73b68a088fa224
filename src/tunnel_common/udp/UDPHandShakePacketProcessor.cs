using System.Net;
using System.Threading;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.util;

namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// Sends a HANDSHAKE request to every handshake address every HANDSHAKE_INTERVAL ms until the
    /// remote side's HANDSHAKE arrives. The endpoint it came from becomes the Destination of all
    /// data, the processor isActive, and its UdpKeepAliveTimer starts.
    /// </summary>
    public class UDPHandShakePacketProcessor : Command
    {
        public const int HANDSHAKE_INTERVAL = 500;

        private static TunnelLogger logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(UDPHandShakePacketProcessor)));

        private readonly UDPCommonUtil udpCommonUtil;
        private readonly UDPHandShakeAddresses addresses;
        private volatile bool active = false;
        private volatile IPEndPoint destination;
        private UdpKeepAliveTimer keepAliveTimer;

        public UDPHandShakePacketProcessor(UDPCommonUtil udpCommonUtil, UDPHandShakeAddresses addresses)
        {
            this.udpCommonUtil = udpCommonUtil;
            this.addresses = addresses;
        }

        public bool isActive
        {
            get { return active; }
        }

        public IPEndPoint Destination
        {
            get { return destination; }
        }

        public UdpKeepAliveTimer UdpKeepAliveTimer
        {
            get { return keepAliveTimer; }
        }

        public override void execute()
        {
            while (!Broken && !active)
            {
                foreach (IPEndPoint address in addresses.Addresses)
                {
                    try
                    {
                        udpCommonUtil.sendControlPacket(TunnelData.METHOD_HANDSHAKE, UDPCommonUtil.HANDSHAKE_REQUEST, address);
                    }
                    catch (System.Exception e)
                    {
                        logger.Error(" *** ERROR: Failed to send handshake to " + address + ": " + e.Message);
                    }
                }
                Thread.Sleep(HANDSHAKE_INTERVAL);
            }
        }

        public void handShakeReceived(bool request, IPEndPoint from)
        {
            if (request)
                udpCommonUtil.sendControlPacket(TunnelData.METHOD_HANDSHAKE, UDPCommonUtil.HANDSHAKE_ANSWER, from);
            lock (this)
            {
                if (!active)
                {
                    destination = from;
                    keepAliveTimer = new UdpKeepAliveTimer(udpCommonUtil, UdpKeepAliveTimer.KEEPALIVE_INTERVAL, UdpKeepAliveTimer.KEEPALIVE_TIMEOUT);
                    active = true;
                    udpCommonUtil.ThreadPool.addCommand(keepAliveTimer);
                    logger.Info("UDP handshake completed with " + from);
                }
            }
            keepAliveTimer.touch();
        }

        public void keepAliveReceived()
        {
            UdpKeepAliveTimer timer = keepAliveTimer;
            if (timer != null)
                timer.touch();
        }

        /// <summary>
        /// Packets from a new port of the destination's address move the destination there.
        /// </summary>
        public void checkForJumpedPort(IPEndPoint from)
        {
            IPEndPoint current = destination;
            if (active && current.Address.Equals(from.Address) && current.Port != from.Port)
            {
                logger.Info("Remote side moved from port " + current.Port + " to " + from.Port);
                destination = from;
            }
        }
    }
}
