using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using com.branovik.agent.module.tunnel_common.http;
using com.branovik.agent.module.tunnel_common.session;

namespace com.branovik.agent.module.tunnel_target.https
{
    /// <summary>
    /// Sends one packet to the relay server for a target. A call that cannot reach the server goes
    /// through NetworkInterruptsHandler and is tried again until it gets through or the target is
    /// stopped; a call that gets through resets the handler's count. A reply of 200 completes the
    /// call, any other reply (or an unreadable body) fails it.
    /// </summary>
    public class TargetDataSubmitter : DataSubmitter
    {
        private readonly TunnelData tunnelData;
        protected readonly ITargetHttps iTarget;

        public TargetDataSubmitter(TunnelData tunnelData, ITargetHttps iTarget)
        {
            this.tunnelData = tunnelData;
            this.iTarget = iTarget;
        }

        public void execute()
        {
            State = IN_PROGRESS;
            while (true)
            {
                try
                {
                    HttpResponse = post(iTarget.PropertiesLoader, tunnelData);
                    NetworkInterruptsHandler.ResetNumberOfHttpConnectionAttempts();
                    State = HttpResponse.StatusCode == HttpStatusCode.OK ? COMPLETE : FAILED;
                    if (State == FAILED)
                        iTarget.getLogger().Error(" *** ERROR: Server answered " + tunnelData.GetMethodNameToString() + " with " + (int)HttpResponse.StatusCode);
                    break;
                }
                catch (IOException e)
                {
                    iTarget.getLogger().Error(" *** ERROR: Unreadable server reply to " + tunnelData.GetMethodNameToString() + ": " + e.Message);
                    State = FAILED;
                    break;
                }
                catch (System.Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                {
                    iTarget.getLogger().Error(" *** ERROR: " + tunnelData.GetMethodNameToString() + " call to " + iTarget.PropertiesLoader.ServerUrl + " failed: " + e.Message);
                    NetworkInterruptsHandler.HandleHttpCallInterruption(iTarget);
                    if (iTarget.isStopped())
                    {
                        State = FAILED;
                        break;
                    }
                }
            }
            notifyObservers();
        }
    }
}
