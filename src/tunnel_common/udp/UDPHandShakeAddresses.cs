using System.Collections.Generic;
using System.Net;

namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// The remote endpoints a UDP tunnel sends its handshakes to.
    /// </summary>
    public class UDPHandShakeAddresses
    {
        private readonly List<IPEndPoint> addresses = new List<IPEndPoint>();

        public void addDestinationAddress(IPEndPoint address)
        {
            lock (addresses)
            {
                addresses.Add(address);
            }
        }

        public IPEndPoint[] Addresses
        {
            get
            {
                lock (addresses)
                {
                    return addresses.ToArray();
                }
            }
        }
    }
}
