using com.branovik.agent.module.tunnel_common.interfaces;
using System;


namespace com.branovik.agent.module.tunnel_target.https
{
    /// <summary>
    /// Forwards the outcome of a request send to the HTTPS target. On completion it passes the
    /// response on. On failure it stops the target. Other states are ignored.
    /// </summary>
    public sealed class TargetHttpsRequestSenderObsr : IObserver
    {
        private const int STATE_COMPLETE = 0;
        private const int STATE_FAILED = 1;

        private TargetHttpsRequestSender targetRequestSender;

        private ITargetHttps iTarget;

        public TargetHttpsRequestSenderObsr(TargetHttpsRequestSender in_acceptor, ITargetHttps IN_iTarget)
        {
            if (in_acceptor == null) throw new System.Exception("Argument can not be null TargetRequestSender");
            if (IN_iTarget == null) throw new System.Exception("Argument can not be null ITarget");
            iTarget = IN_iTarget;
            targetRequestSender = in_acceptor;
        }


        public void update()
        {
            int state = targetRequestSender.State;

            switch (state)
            {
                case STATE_COMPLETE:
                    iTarget.processResponse(targetRequestSender.HttpResponse);

                    break;

                case STATE_FAILED:
                    iTarget.stop();
                    break;
                default:
                    break; 
            }
        }

        /// <summary>
        /// Only the no-argument update is supported.
        /// </summary>
        public void update(Object object_Renamed)
        {
            throw new System.Exception("Currently no operations are being supported for this method in this call: ");
        }
    }
}
