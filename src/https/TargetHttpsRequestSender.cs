using com.branovik.agent.module.tunnel_common.session;

namespace com.branovik.agent.module.tunnel_target.https
{
    /// <summary>
    /// Polls the relay server for a registered target: one POLL call after another, each reply
    /// told to the observers, until the target is stopped or a call fails.
    /// </summary>
    public class TargetHttpsRequestSender : TargetDataSubmitter
    {
        public TargetHttpsRequestSender(ITargetHttps iTarget) : base(new TunnelData(TunnelData.POLL, 0, null, null), iTarget)
        {
        }

        public void run()
        {
            while (!iTarget.isStopped())
            {
                execute();
                if (State == FAILED)
                    break;
            }
        }
    }
}
