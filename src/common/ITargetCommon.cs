using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.session;

namespace com.branovik.agent.module.tunnel_target.common
{
    /// <summary>
    /// Operations a target uses to pass session data to the local application.
    /// </summary>
    public interface ITargetCommon : IImplCommon
    {
	    // Target will submit data to the application
	    void submitDataToApplication(Session session);
	    // Target Submitter will connect to the application to start the new session
	    void startSessionWithApplication(Session session);
	

    }


}
