using System.Net.Sockets;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.util;

namespace com.branovik.agent.module.tunnel_target.common
{
    /// <summary>
    /// The application side of a target's sessions: the TCP connection to TargetHost:TargetPort,
    /// and the session's SEND packets written to it in order.
    /// </summary>
    public class TargetImplCommon
    {
        private static TunnelLogger logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(TargetImplCommon)));

        private readonly ThreadPool threadPool;
        private readonly TunnelProperties tunnelProperties;
        private readonly SessionManager sessionManager;

        public TargetImplCommon(ThreadPool threadPool, TunnelProperties tunnelProperties, SessionManager sessionManager)
        {
            this.threadPool = threadPool;
            this.tunnelProperties = tunnelProperties;
            this.sessionManager = sessionManager;
        }

        /// <summary>
        /// Opens the session's connection to the application, starts reading it, and writes what
        /// the session already holds.
        /// </summary>
        public void connectToApplication(Session session, ITargetCommon target)
        {
            session.Socket = new TcpClient(tunnelProperties.TargetHost, tunnelProperties.TargetPort);
            target.startSessionWithApplication(session);
            submitDataToApplication(session, target);
        }

        /// <summary>
        /// Writes the session's next SEND to the application unless the session is busy or not
        /// connected yet, then lets the target look for the next one. A CLOSE ends the local
        /// session; a failed write ends the session on both sides.
        /// </summary>
        public void submitDataToApplication(Session session, ITargetCommon target)
        {
            if (session.Socket == null)
                return;
            TunnelData tunnelData = session.NextTunnelData;
            if (tunnelData == null)
                return;
            if (tunnelData.Method == TunnelData.METHOD_SEND)
            {
                try
                {
                    byte[] data = new byte[tunnelData.Buffer.Length];
                    System.Buffer.BlockCopy(tunnelData.Buffer, 0, data, 0, data.Length);
                    session.Socket.GetStream().Write(data, 0, data.Length);
                }
                catch (System.Exception e)
                {
                    logger.Error(" *** ERROR: Write to application failed for session " + session.SessionUUID + ": " + e.Message);
                    target.endAllSession(session);
                    return;
                }
                target.checkNextData(session);
            }
            else if (tunnelData.Method == TunnelData.METHOD_CLOSE)
            {
                endLocalSession(session);
            }
            else
            {
                logger.Error(" *** ERROR: Unexpected packet in session " + session.SessionUUID + ": " + tunnelData.GetMethodNameToString());
                target.checkNextData(session);
            }
        }

        public void endLocalSession(Session session)
        {
            session.close();
            TcpClient socket = session.Socket;
            if (socket != null)
                socket.Close();
            sessionManager.removeSession(session);
        }
    }
}
