using System;
using System.Collections;
using System.Threading;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.util;

namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// Settles sent packets by their ACKs and, run as a command, sends every packet again that
    /// waited RESEND_AFTER ms for its ACK.
    /// </summary>
    public class AckManager : Command
    {
        public const int RESEND_AFTER = 300;

        private readonly UDPCommonUtil udpCommonUtil;
        private readonly SentPacketsMonitor sentPacketsMonitor = new SentPacketsMonitor();

        public AckManager(UDPCommonUtil udpCommonUtil)
        {
            this.udpCommonUtil = udpCommonUtil;
        }

        public SentPacketsMonitor getSentPacketsMonitor()
        {
            return sentPacketsMonitor;
        }

        public static string key(TunnelData tunnelData)
        {
            return tunnelData.CompleteSessionUUID + ":" + tunnelData.Sequence;
        }

        public void acknowledge(TunnelData ack)
        {
            sentPacketsMonitor.SentPackets.Remove(key(ack));
        }

        public override void execute()
        {
            while (!Broken)
            {
                Thread.Sleep(RESEND_AFTER / 4);
                DateTime due = DateTime.UtcNow.AddMilliseconds(-RESEND_AFTER);
                foreach (DictionaryEntry entry in sentPacketsMonitor.snapshot())
                {
                    SentPacketsMonitor.SentPacket packet = (SentPacketsMonitor.SentPacket)entry.Value;
                    if (packet.LastSent < due && sentPacketsMonitor.SentPackets.ContainsKey(entry.Key))
                    {
                        packet.LastSent = DateTime.UtcNow;
                        try
                        {
                            udpCommonUtil.send(packet.Data);
                        }
                        catch (Exception)
                        {
                            // tried again at the next round, until the command is broken
                        }
                    }
                }
            }
        }
    }
}
