namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// The HTTPS part of an offer or answer: the client and target UUIDs the relay server knows.
    /// </summary>
    public class HttpInfo
    {
        public HttpInfo(string clientUUID, string targetUUID)
        {
            ClientUUID = clientUUID;
            TargetUUID = targetUUID;
        }

        public string ClientUUID { get; private set; }

        public string TargetUUID { get; private set; }
    }
}
