using System;
using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.util;
using com.branovik.agent.module.tunnel_common.http;
using System.Net;

namespace com.branovik.agent.module.tunnel_target.https
{

    /// <summary> The Observer's update() method will be called whenever its Subject's state changes.  </summary>
    public class TargetRegistrationObserver : IObserver
    {
        private const int STATE_COMPLETE = 0;
        private const int STATE_FAILED = 1;
        private const int REGISTER_RESPONSE = 7;

        private TargetDataSubmitter sender;
        private HttpResponseWrapper response; 
        private ITargetHttps iTarget;


        public TargetRegistrationObserver(TargetDataSubmitter IN_sender, ITargetHttps IN_iTarget)
        {
           if (IN_sender == null) throw new System.Exception("Argument can not be null TunnelData");
           if (IN_iTarget == null) throw new System.Exception("Argument can not be null IClient"); 
           iTarget = IN_iTarget;
           sender = IN_sender;
       }


        public void update()
        {
            int state = sender.State;
            switch (state)
            {
                case STATE_COMPLETE:
                    response = sender.HttpResponse;

                    // The state check repeats the case label and is always true here. Only the
                    // status code decides.
                    if (response.StatusCode == HttpStatusCode.OK && state == STATE_COMPLETE)
                    {
                        try
                        {

                            TunnelData requestTunnelData = response.FirstTunnelData;
                            int tunnelMethod = requestTunnelData.Method;

                            if (tunnelMethod == REGISTER_RESPONSE)
                            {
                                // start polling for responses;
                                iTarget.setRegisteredWithServer(true);
                                iTarget.startReceivingHTTPSPackets();
                                iTarget.getLogger().Info("Target " + iTarget.TargetIdentification.getTARGET_UUID() +" registered successfully");
                            }
                            else
                            {
                                iTarget.getLogger().Error("Failed to register with the server. Response was received of a different type. Registration response was expected.");
                            }
                        }
                        catch (System.IO.IOException)
                        {
                            // A wrong response type or a read failure is only logged. The target
                            // is not stopped and stays unregistered.
                            iTarget.getLogger().Error("Filed to read input stream of the response from the jetty server.");
                        }
                    }

                    break;
                case STATE_FAILED:
                    iTarget.stop();
                    break;
                default:
                    break; 
            } 
            
        }

        public virtual void update(Object object_Renamed)
        {
            throw new System.Exception("Currently no operations are being supported for this method in this call: ");
        }
    }
}
