using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using com.branovik.agent.module.tunnel_common.interfaces;

namespace com.branovik.agent.module.tunnel_common.session
{
    /// <summary>
    /// One connection carried by a tunnel. Packets from the other end are queued by putData and
    /// handed out by NextTunnelData in sequence order (OPEN is 0, the first SEND 1), each once; a
    /// packet that was handed out already, or is queued, is dropped. Busy is set when a packet is
    /// handed out and holds the rest back until clearBusy. The packets this end sends are numbered
    /// by nextSequence.
    /// </summary>
    public class Session
    {
        private readonly SortedDictionary<int, TunnelData> queued = new SortedDictionary<int, TunnelData>();
        private int expectedSequence = 1;
        private int sentSequence = 0;
        private bool busy = false;
        private volatile bool closed = false;

        public Session(string uuid)
        {
            SessionUUID = uuid;
        }

        public string SessionUUID { get; private set; }

        public string RemoteControlTaskId { get; set; }

        public TcpClient Socket { get; set; }

        public IHandler Handler { get; set; }

        public bool Busy
        {
            get { lock (queued) { return busy; } }
        }

        public bool Closed
        {
            get { return closed; }
        }

        public void putData(TunnelData tunnelData)
        {
            lock (queued)
            {
                if (tunnelData.Sequence >= expectedSequence && !queued.ContainsKey(tunnelData.Sequence))
                    queued.Add(tunnelData.Sequence, tunnelData);
            }
        }

        public bool hasNextTunnelData()
        {
            lock (queued)
            {
                return queued.Count > 0;
            }
        }

        /// <summary>
        /// The next packet in sequence, or null while busy or while that packet has not arrived.
        /// </summary>
        public TunnelData NextTunnelData
        {
            get
            {
                lock (queued)
                {
                    TunnelData next;
                    if (busy || !queued.TryGetValue(expectedSequence, out next))
                        return null;
                    queued.Remove(expectedSequence);
                    expectedSequence++;
                    busy = true;
                    return next;
                }
            }
        }

        public void clearBusy()
        {
            lock (queued)
            {
                busy = false;
            }
        }

        /// <summary>
        /// The sequence of the next packet this end sends for the session: 1, 2, ...
        /// </summary>
        public int nextSequence()
        {
            return Interlocked.Increment(ref sentSequence);
        }

        public void close()
        {
            closed = true;
            lock (queued)
            {
                queued.Clear();
            }
        }
    }
}
