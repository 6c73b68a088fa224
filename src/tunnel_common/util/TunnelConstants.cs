namespace com.branovik.agent.module.tunnel_common.util
{
    public class TunnelConstants
    {
        /// <summary>
        /// The most bytes read from an application in one go, and so carried by one SEND.
        /// </summary>
        public const int BUFSIZE_HTTP = 8192;
    }
}
