using com.branovik.agent.module.tunnel_common.session;

namespace com.branovik.agent.module.tunnel_common.interfaces
{
    /// <summary>
    /// Carries one session's packets to the local application (Session.Handler).
    /// </summary>
    public interface IHandler
    {
        void start();

        void shutdown();

        bool isStarted();

        void add(TunnelData tunnelData);
    }
}
