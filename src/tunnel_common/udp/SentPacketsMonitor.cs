using System;
using System.Collections;

namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// The sent packets that wait for their ACK, by session and sequence, as sent (encrypted).
    /// </summary>
    public class SentPacketsMonitor
    {
        public class SentPacket
        {
            public byte[] Data;
            public DateTime LastSent;
        }

        private readonly Hashtable sentPackets = Hashtable.Synchronized(new Hashtable());

        public Hashtable SentPackets
        {
            get { return sentPackets; }
        }

        public void add(string key, byte[] data)
        {
            sentPackets[key] = new SentPacket() { Data = data, LastSent = DateTime.UtcNow };
        }

        public DictionaryEntry[] snapshot()
        {
            lock (sentPackets.SyncRoot)
            {
                DictionaryEntry[] entries = new DictionaryEntry[sentPackets.Count];
                sentPackets.CopyTo(entries, 0);
                return entries;
            }
        }
    }
}
