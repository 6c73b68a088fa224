namespace com.branovik.agent.module.tunnel_common.session
{
    /// <summary>
    /// Builds the packets this end sends for a session, numbered by the session.
    /// </summary>
    public class TunnelDataUtil
    {
        public TunnelData createSendTunnelData(sbyte[] buffer, int size, Session session)
        {
            sbyte[] data = new sbyte[size];
            System.Buffer.BlockCopy(buffer, 0, data, 0, size);
            return new TunnelData(TunnelData.SEND, session.nextSequence(), session.SessionUUID, data);
        }

        public TunnelData createCloseTunnelData(Session session)
        {
            return new TunnelData(TunnelData.CLOSE, session.nextSequence(), session.SessionUUID, new sbyte[0]);
        }
    }
}
