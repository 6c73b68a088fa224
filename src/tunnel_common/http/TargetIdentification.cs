namespace com.branovik.agent.module.tunnel_common.http
{
    /// <summary>
    /// The UUID the relay server knows this target by.
    /// </summary>
    public class TargetIdentification
    {
        private string targetUUID;

        public TargetIdentification()
        {
        }

        public TargetIdentification(string targetUUID)
        {
            this.targetUUID = targetUUID;
        }

        public string getTARGET_UUID()
        {
            return targetUUID;
        }

        public void setTARGET_UUID(string targetUUID)
        {
            this.targetUUID = targetUUID;
        }
    }
}
