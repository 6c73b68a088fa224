using System.Collections;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.util;

namespace com.branovik.agent.module.tunnel_common.udp
{
    public class UDPDatagramPacketUtil
    {
        /// <summary>
        /// The one packet a datagram carries, or null (logged) when it holds anything else.
        /// </summary>
        public TunnelData getTunnelDataFromUDPPacket(SupportClass.PacketSupport packet, TunnelLogger logger)
        {
            try
            {
                ArrayList list = TunnelData.readAll(packet.Data, 0, packet.Data.Length);
                if (list.Count == 1)
                    return (TunnelData)list[0];
                logger.Error(" *** ERROR: Datagram from " + packet.Address + " holds " + list.Count + " packets, expected one.");
            }
            catch (System.IO.IOException e)
            {
                logger.Error(" *** ERROR: Malformed datagram from " + packet.Address + ": " + e.Message);
            }
            return null;
        }
    }
}
