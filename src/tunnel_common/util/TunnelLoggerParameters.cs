using log4net.Core;

namespace com.branovik.agent.module.tunnel_common.util
{
    /// <summary>
    /// The level the tunnel's loggers take when they are created (null: as configured).
    /// </summary>
    public class TunnelLoggerParameters
    {
        private static readonly TunnelLoggerParameters instance = new TunnelLoggerParameters();

        public static TunnelLoggerParameters Instance
        {
            get { return instance; }
        }

        public Level LogLevel { get; set; }
    }
}
