using System;
using System.Threading;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.util;

namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// Sends a KEEPALIVE to the handshake's destination every interval, and stops once nothing
    /// (touch) was heard from the remote side for timeout ms.
    /// </summary>
    public class UdpKeepAliveTimer : Command
    {
        public const int KEEPALIVE_INTERVAL = 1000;
        public const int KEEPALIVE_TIMEOUT = 30000;

        private static TunnelLogger logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(UdpKeepAliveTimer)));

        private readonly UDPCommonUtil udpCommonUtil;
        private readonly int interval;
        private readonly int timeout;
        private long lastHeard = DateTime.UtcNow.Ticks;
        private volatile bool stopped = false;

        public UdpKeepAliveTimer(UDPCommonUtil udpCommonUtil, int interval, int timeout)
        {
            this.udpCommonUtil = udpCommonUtil;
            this.interval = interval;
            this.timeout = timeout;
        }

        public void touch()
        {
            Interlocked.Exchange(ref lastHeard, DateTime.UtcNow.Ticks);
        }

        public bool isStopped()
        {
            return stopped || Broken;
        }

        public override void execute()
        {
            try
            {
                while (!Broken)
                {
                    udpCommonUtil.sendControlPacket(TunnelData.METHOD_KEEPALIVE, 0, udpCommonUtil.getUDPHandShakePacketProcessor.Destination);
                    Thread.Sleep(interval);
                    if (new TimeSpan(DateTime.UtcNow.Ticks - Interlocked.Read(ref lastHeard)).TotalMilliseconds > timeout)
                    {
                        logger.Info("Remote side silent for " + timeout + " ms: keep-alive stopped.");
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(" *** ERROR: Keep-alive failed: " + e.Message);
            }
            stopped = true;
        }
    }
}
