namespace com.branovik.agent.module.tunnel_common
{
    /// <summary>
    /// Names one tunnel: the remote-control task it serves, its kind, and the application behind it.
    /// </summary>
    public class TunnelID
    {
        public enum TunnelType
        {
            UDP_RC
        }

        public enum ApplicationType
        {
            Web,
            Other
        }

        public TunnelID(int taskId, TunnelType type, ApplicationType applicationType)
        {
            TaskId = taskId;
            Type = type;
            Application = applicationType;
        }

        public int TaskId { get; private set; }

        public TunnelType Type { get; private set; }

        public ApplicationType Application { get; private set; }

        /// <summary>
        /// "Web" is the one remote-control type handled apart (HttpsHandler reads it blocking).
        /// </summary>
        public static ApplicationType GetApplicationType(string remoteControlType)
        {
            return "Web".Equals(remoteControlType) ? ApplicationType.Web : ApplicationType.Other;
        }
    }
}
