using System;
using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.session;

namespace com.branovik.agent.module.tunnel_common.queue
{
    /// <summary>
    /// Hands each block a ByteReceiver read to the tunnel end as a response for the session, and
    /// ends the session when the receiver has ended.
    /// </summary>
    public class ByteReceiverObserver : IObserver
    {
        private readonly ByteReceiver receiver;
        private readonly Session session;
        private readonly IImplCommon target;

        public ByteReceiverObserver(ByteReceiver receiver, Session session, IImplCommon target)
        {
            this.receiver = receiver;
            this.session = session;
            this.target = target;
        }

        public void update()
        {
            if (receiver.Ended)
                target.endAllSession(session);
            else
                target.createResponse(receiver.Data, receiver.Size, session);
        }

        public void update(Object object_Renamed)
        {
            throw new System.Exception("Currently no operations are being supported for this method in this call: ");
        }
    }
}
