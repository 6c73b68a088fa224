using System.Collections.Generic;
using com.branovik.agent.module.tunnel_common.interfaces;

namespace com.branovik.agent.module.tunnel_common
{
    /// <summary>
    /// The tunnels of this process that are running.
    /// </summary>
    public class TunnelManager
    {
        private static readonly TunnelManager instance = new TunnelManager();

        private readonly List<ITunnel> tunnels = new List<ITunnel>();

        public static TunnelManager Instance
        {
            get { return instance; }
        }

        public void Register(ITunnel tunnel)
        {
            lock (tunnels)
            {
                if (!tunnels.Contains(tunnel))
                    tunnels.Add(tunnel);
            }
        }

        public void UnRegister(ITunnel tunnel)
        {
            lock (tunnels)
            {
                tunnels.Remove(tunnel);
            }
        }
    }
}
