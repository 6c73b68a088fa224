namespace com.branovik.agent.module.tunnel_common.http
{
    /// <summary>
    /// The UUID of the remote client a target serves.
    /// </summary>
    public class ClientIdentification
    {
        public ClientIdentification(string clientUUID)
        {
            ClientUUID = clientUUID;
        }

        public string ClientUUID { get; private set; }
    }
}
