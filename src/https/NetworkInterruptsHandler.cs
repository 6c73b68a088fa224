using com.branovik.agent.module.tunnel_common.http;
using com.branovik.agent.module.tunnel_common.io;
using System.Threading;

namespace com.branovik.agent.module.tunnel_target.https
{
    public class NetworkInterruptsHandler
    {
        /// <summary>
        /// Static, so failures from every session count toward one shared limit.
        /// </summary>
        private static int numberOfConnectionAttempts = 0;
        private static int maxNumberOfConnectionAttemps = 60;
        private static int waitTimeBeforeReconecting = 1000;

        /// <summary>
        /// Called after each failed server submission; each call blocks the caller for one second.
        /// </summary>
        public static void HandleHttpCallInterruption(ITargetHttps iTarget)
        {
            iTarget.getLogger().Info(" *** ERROR: Communication to server Failed: Number Of Connection Attempts" + numberOfConnectionAttempts);
            numberOfConnectionAttempts++;
            Thread.Sleep(waitTimeBeforeReconecting);
            // Uses an exact match, so stop happens only on the 60th failure, roughly a minute of
            // failures in a row. Later failures keep counting up without stopping again.
            if (numberOfConnectionAttempts == NetworkInterruptsHandler.maxNumberOfConnectionAttemps)
            {
                iTarget.getLogger().Info(" *** ERROR: Stopping HTTP tunnel by network interrupt handler.");
                iTarget.stop();
            }
        }

        /// <summary>
        /// Call after a successful submission so that only consecutive failures count.
        /// </summary>
        public static void ResetNumberOfHttpConnectionAttempts()
        {
            numberOfConnectionAttempts = 0;
        }
    }
}
