using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.queue;
using com.branovik.agent.module.tunnel_common.session;

namespace tunnel_common.src.net.tunnel.ack
{
    /// <summary>
    /// The observer of an AckByteReceiver: the same hand-over as ByteReceiverObserver.
    /// </summary>
    public class AckByteReceiverObserver : ByteReceiverObserver
    {
        public AckByteReceiverObserver(AckByteReceiver receiver, Session session, IImplCommon target)
            : base(receiver, session, target)
        {
        }
    }
}
