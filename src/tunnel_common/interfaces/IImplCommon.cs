using System;
using com.branovik.agent.module.tunnel_common.http;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.session;

namespace com.branovik.agent.module.tunnel_common.interfaces
{
    /// <summary>
    /// What every tunnel end offers: the packets it receives go to processResponse, the bytes read
    /// from a session's application go to createResponse, and a session that ends goes to
    /// endAllSession.
    /// </summary>
    public interface IImplCommon
    {
        TargetIdentification TargetIdentification { get; }

        TunnelProperties PropertiesLoader { get; }

        void processResponse(Object response);

        void createResponse(sbyte[] buffer, int dataSize, Session session);

        void checkNextData(Session session);

        void endAllSession(Session session);

        bool isStopped();

        void stop();
    }
}
