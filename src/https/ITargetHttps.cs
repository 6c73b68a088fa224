using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.util;
using com.branovik.agent.module.tunnel_target.common;

namespace com.branovik.agent.module.tunnel_target.https
{
    /// <summary>
    /// Adds the hooks that the registration observer calls once the server accepts the target.
    /// </summary>
    public interface ITargetHttps :  ITargetCommon, IImplCommon 
    {
        void startReceivingHTTPSPackets();
        void setRegisteredWithServer(bool registrationWithServer);
        TunnelLogger getLogger();
    }
}
