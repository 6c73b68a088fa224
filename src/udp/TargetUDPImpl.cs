namespace com.branovik.agent.module.tunnel_target.udp
{
    using com.branovik.agent.module.tunnel_common;
    using com.branovik.agent.module.tunnel_target.common;
    using com.branovik.agent.module.tunnel_common.interfaces;
    using com.branovik.agent.module.tunnel_common.queue;
    using com.branovik.agent.module.tunnel_common.session;
    using com.branovik.agent.module.tunnel_common.util;
    using com.branovik.agent.module.tunnel_common.io;
    using System.Collections;
    using com.branovik.agent.module.tunnel_common.http;
    using com.branovik.agent.module.tunnel_common.encryption;
    using TcpClient = System.Net.Sockets.TcpClient;
    using com.branovik.agent.module.tunnel_common.udp;
    using global::tunnel_common.src.net.tunnel.ack;

    using SupportClass = SupportClass;

    using Thread = System.Threading.Thread;
    using log4net;

    /// <summary>
    /// Target side of a UDP tunnel. Control packets are handled by the UDP helper, while open, send
    /// and close packets are mapped to sessions that relay data to the local application at
    /// TargetHost:TargetPort.
    /// </summary>
    public class TargetUDPImpl : ITargetCommon, IImplCommon, ITunnel
    {
        public virtual ClientIdentification ClientIdentification
        {
            get { return clientIdentification; }
        }

        public virtual TargetIdentification TargetIdentification
        {
            get { return targetIdentification; }
        }

        public virtual TunnelProperties PropertiesLoader
        {
            get { return tunnelProperties; }
        }

        public TunnelID TunnelID
        {
            get { return tunnelID; }
        }
        private TunnelID tunnelID;
        private ThreadPool threadPool;
        private SessionManager sessionManager;
        private TargetIdentification targetIdentification;
        private ClientIdentification clientIdentification;
        private TunnelProperties tunnelProperties;
        private TargetImplCommon targetImplCommon;
        private TunnelDataUtil tunnelDataUtil;
        private UDPDatagramPacketUtil datagramPacketUtil;
        
        private UDPSocket udpSockets;
        private UDPHandShakeAddresses handShakeAddresses;
        private UDPCommonUtil udpCommonUtil;
        private TunnelDataEncryptor tunnelDataEncryptor;
        private EncryptionType encryptionType;
        /// <summary>
        /// Per-method packet tallies, written only while holding this object's lock in
        /// logSentTunnelData.
        /// </summary>
        private volatile int sentPacketsCounter = 0;
        private volatile int opentPacketsCounter = 0;
        private volatile int closePacketsCounter = 0;
        private volatile int handShakePacektsCounter = 0;
        private volatile int keepAlivePacketsCounter = 0;
        private volatile int ackPacketsCounter = 0;
        /// <summary>
        /// Stays true until the first open packet finds the application reachable, so only that
        /// first open pays for the retrying test connection.
        /// </summary>
        private bool firstPacketOfTheTunnel;

        private static TunnelLogger Logger = new TunnelLogger(LogManager.GetLogger(typeof(TargetUDPImpl)));

        private object stopLock = new object();

        public TargetUDPImpl(TunnelProperties IN_tunnelProperties,
            UDPSocket IN_udpDataSockets, UDPHandShakeAddresses IN_handShakeAddresses,
            TunnelDataEncryptor IN_tunnelDataEncryptor)
        {
            if (IN_tunnelProperties == null)
                throw new System.Exception("Argument can not be null PropertiesLoader");
            if (IN_udpDataSockets == null)
                throw new System.Exception("Argument can not be null  UDPDataSockets: IN_udpDataSockets");
            if (IN_handShakeAddresses == null)
                throw new System.Exception("Argument can not be null UDPDestinationAddresses: IN_udpDestinationAddresses");
            if (IN_tunnelDataEncryptor == null)
                throw new System.Exception("Argument can not be null TunnelDataEncryptor: IN_tunnelDataEncryptor");
            
            Logger.LogLevel = TunnelLoggerParameters.Instance.LogLevel;
            tunnelProperties = IN_tunnelProperties;
            handShakeAddresses = IN_handShakeAddresses;
            udpSockets = IN_udpDataSockets;
            tunnelDataEncryptor = IN_tunnelDataEncryptor;
            encryptionType = new EncryptionType(2);
            firstPacketOfTheTunnel = true;

            // The task id must be an integer string, otherwise Convert.ToInt32 throws and the
            // tunnel is never built.
            tunnelID = new TunnelID(System.Convert.ToInt32(tunnelProperties.RemoteControlTaskId), TunnelID.TunnelType.UDP_RC, TunnelID.GetApplicationType(tunnelProperties.RemoteControlType));
        }
        
        /// <summary>
        /// Failures are logged and not rethrown, so a caller cannot tell from this method whether
        /// the tunnel came up; use isStarted for that.
        /// </summary>
        public virtual void start()
        {
            try
            {
                datagramPacketUtil = new UDPDatagramPacketUtil();
                tunnelDataUtil = new TunnelDataUtil();
                targetIdentification = new TargetIdentification();
                targetIdentification.setTARGET_UUID(tunnelProperties.getTARGET_UUID());
                // Shared by the UDP helper, the application-side helper and every session's byte
                // receiver, so stopping it ends all of their work.
                threadPool = new ThreadPool(20, 100);
                // The session manager is a process-wide singleton, so other tunnels' sessions live
                // in it too. Shutdown therefore filters by RemoteControlTaskId.
                sessionManager = SessionManager.Instance;
                udpCommonUtil = new UDPCommonUtil(udpSockets, threadPool, handShakeAddresses, tunnelDataEncryptor, encryptionType);
                udpCommonUtil.isAckingEnabled = tunnelProperties.UdpAcking;
                targetImplCommon = new TargetImplCommon(threadPool, tunnelProperties, sessionManager);
                
                startReceivingUDPPackets();
                Logger.Info("TargetUDPImpl started.");
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to start TargetUDPImpl because: ", exc);
            }
        }
        
        private void startReceivingUDPPackets()
        {
            try
            {
                // The receiving socket is started before handshakes are sent, so replies to the
                // first handshake have somewhere to arrive.
                udpCommonUtil.startUDPSocket(this);
                udpCommonUtil.startSendingHandShakePackets();
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to start UDP processors: ", exc);
            }
        }

        /// <summary>
        /// Unregisters at once and does the slow teardown on its own thread. It is called from
        /// packet processing, which must not block on the two-second wait.
        /// </summary>
        public virtual void stop()
        {
            // Removing the tunnel from manager
            TunnelManager.Instance.UnRegister(this);
            Logger.Info("Starting thread which will stop UDP tunnel.");
            Thread stoppingTunnelThread = new Thread(new System.Threading.ThreadStart(stopLocal));
            stoppingTunnelThread.Name = "ThreadWhichStopsUDPTunnel";
            stoppingTunnelThread.Start();
        }

        
        private void stopLocal()
        {
            try
            {
                Logger.Info(" *** INFO:  Starting to shut down UPD tunnel by user. ");
                    
                // Stoping udp commander
                if (udpCommonUtil != null)
                {
                    // The receiver is broken first so no new packets create sessions while the
                    // sessions are being removed.
                    udpCommonUtil.getUDPReceiver.breakCommand();
                }

                // Stopping Thread Pool and all threads inside
                if (threadPool != null)
                    threadPool.stop();

                try
                {
                    // Gives pool threads time to finish before their sessions are removed
                    // underneath them.
                    Thread.Sleep(2000);
                }
                catch (System.Exception exc)
                {
                }

                //Clean up sessions in session Manager
                Logger.Info("UDP Tunnel: Starting to shut down UDP sessions. Total amount of sessions in session manager are: " + sessionManager.SessionCount);

                ArrayList sessionsForDeletion = new ArrayList();
                // Held across both the scan and the removals so the packet path cannot add or look
                // up sessions halfway through cleanup.
                lock (sessionManager)
                {
                    foreach (Session sessionToClose in sessionManager.SessionList)
                    {
                        try
                        {
                            if (sessionToClose != null)
                            {
                                //Iterate through sessions with specified RemoteControlTaskId member and close them
                                if (sessionToClose.RemoteControlTaskId != null)
                                {
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.Debug("UDP Tunnel: sessionToClose.RemoteControlTaskId: " + sessionToClose.RemoteControlTaskId);
                                        Logger.Debug("UDP Tunnel: tunnelProperties.RemoteControlTaskId: " + tunnelProperties.RemoteControlTaskId);
                                    }

                                    // Only sessions stamped with this tunnel's task id are
                                    // removed. Sessions with a null id, or belonging to other
                                    // tunnels, are left alone.
                                    if (sessionToClose.RemoteControlTaskId.Equals(tunnelProperties.RemoteControlTaskId))
                                    {
                                        //Close session with given Id
                                        sessionsForDeletion.Add(sessionToClose);
                                    }
                                }
                            }
                        }
                        catch (System.Exception exc)
                        {
                            Logger.Info("UDP Tunnel: Failed to add session for deletion" + exc.Message);
                        }
                    }//foreach (Session sessionToClose in sessionManager.SessionList)
                    
                    Logger.Info("UDP Tunnel: Going to remove " + sessionsForDeletion.Count + " sessions.");

                    // Removals are collected first and applied afterwards so the session list is
                    // not changed while the foreach walks it.
                    for (int i = 0; i < sessionsForDeletion.Count; i++)
                    {
                        sessionManager.removeSession((Session)sessionsForDeletion[i]);
                        sessionsForDeletion[i] = null;
                    }
                    sessionsForDeletion.Clear();//Finished cleaning of sessions, shut them all down.
                    Logger.Info("UDP Tunnel: Session manager has " + sessionManager.SessionCount + " sessions remaining.");

                }//lock (sessionManager)
                   
                threadPool = null;
                
                Logger.Info(" *** INFO:  UDP tunnel shutdown initiated successfully by user. ");
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to stop Thread Pool because: ", exc);
            }
        }

        /// <summary>
        /// The outer lock lets only one monitoring-thread stop run at a time. Unlike stop, it
        /// leaves sessions in the session manager and clears the sockets and encryptor.
        /// </summary>
        public virtual void stopByMonitoringThread()
        {
            lock (stopLock)
            {
                try
                {
                    Logger.Info(" *** INFO:  Starting to shut down UPD tunnel by monitoring thread ");
    
                    lock (this)
                    {
                        // Stoping udp commander
                        if (udpCommonUtil != null)
                        {
                            udpCommonUtil.getUDPReceiver.breakCommand();
                        }
    
                        // Stopping Thread Pool and all threads inside
                        if (threadPool != null)
                            threadPool.stop();
                        threadPool = null;
                        handShakeAddresses = null;
                        udpSockets = null;
                        tunnelDataEncryptor = null;
                        // With these fields cleared, a packet still being processed can fail on
                        // them; that failure is caught and logged by processResponse.
                        encryptionType = null;
    
                        TunnelManager.Instance.UnRegister(this);
                    }
                    Logger.Info(" *** INFO:  UDP tunnel shutdown initiated successfully by monitoring thread ");
                }
                catch (System.Exception exc)
                {
                    Logger.Error(" *** ERROR Failed to stop Thread Pool because: ", exc);
                }
            }
        }

        /// <summary>
        /// Entry point for every received datagram. Any exception is logged and swallowed, so one
        /// bad packet never stops the receiver.
        /// </summary>
        public virtual void processResponse(System.Object IN_datagramPacket)
        {
            try
            {
                SupportClass.PacketSupport datagramPacket = (SupportClass.PacketSupport) IN_datagramPacket;

                if (datagramPacket != null)
                {
                    TunnelData newData = datagramPacketUtil.getTunnelDataFromUDPPacket(datagramPacket, Logger);

                    if (newData != null)
                    {
                        int method = newData.Method;
                        
                        // Control packets bypass decryption, session update and acking.
                        bool controlPacket = udpCommonUtil.isControlPacket(method);
                        if (controlPacket)
                        {
                            //this packet is control packet, processing
                            udpCommonUtil.processControlPacket(method, datagramPacket);
                        }
                        else
                        {
                            // Touching the manager refreshes LastUpdated, which the monitoring
                            // side reads to decide whether the tunnel is still alive.
                            sessionManager.Update(); //Updating manager, to keep it alive.

                            // Decrypting
                            tunnelDataEncryptor.decryptMessage(newData, encryptionType);

                            // Processing acking
                            udpCommonUtil.processDeliveredPacketForAcking(newData);
                            udpCommonUtil.checkForJumpedPort(datagramPacket); 

                            // Processing non UDP only packets
                            string sessionUUID = newData.CompleteSessionUUID;

                            // Open 
                            if (method == TunnelData.METHOD_OPEN)
                            {
                                Session session;
                                // Lookup and insert happen under one lock so two open packets with
                                // the same UUID cannot create two sessions.
                                lock (sessionManager)
                                {
                                    if (sessionManager.sessionExists(sessionUUID))
                                        session = sessionManager.getSession(sessionUUID);
                                    else
                                    {
                                        session = new Session(sessionUUID);
                                        // The session is stamped with the task id so this tunnel's
                                        // shutdown can find and remove it.
                                        session.RemoteControlTaskId = PropertiesLoader.RemoteControlTaskId;
                                        sessionManager.putSession(session);
                                    }
                                }

                                if (firstPacketOfTheTunnel)
                                {
                                    Logger.Info("Trying initial TEST connection to application and waiting for a service to be available.");
                                    // Blocks the receiving thread for up to about 10 s (50
                                    // attempts with a 200 ms pause after each failure).
                                    bool testSucceeds = testConnectionToApplication();
                                    if (testSucceeds)
                                    {
                                        firstPacketOfTheTunnel = false;
                                        Logger.Info("Test connection was successful.");
                                        connectToApplication(session);
                                    }
                                    else
                                    {
                                        Logger.Error(" **** ERROR: Failed to connect to application");
                                        // If the application never answered, the whole tunnel is
                                        // shut down, not just this session.
                                        stop();
                                    }
                                }
                                else
                                {
                                    connectToApplication(session);
                                }
                            }
                            // Data, Close
                            else
                                if (method == TunnelData.METHOD_SEND || method == TunnelData.METHOD_CLOSE)
                                {
                                    Session session = null;
                                    lock (sessionManager)
                                    {
                                        if (sessionManager.sessionExists(newData.CompleteSessionUUID))
                                            session = sessionManager.getSession(newData.CompleteSessionUUID);
                                        // Create missing session if data packet is received 
                                        // while close packet is removed and session is deleted
                                        else if (method == TunnelData.METHOD_SEND)
                                        {
                                            Logger.Error(" NOTE: Creating missing session for method: " + newData.GetMethodNameToString());
                                            session = new Session(sessionUUID);
                                            session.RemoteControlTaskId = PropertiesLoader.RemoteControlTaskId;
                                            sessionManager.putSession(session);
                                        }
                                        // Do not create session when close is called and not found
                                        else
                                        {
                                            Logger.Error(" NOTE: Received " + newData.GetMethodNameToString() + " for not existing session. New session should not be created for this type of data. ");
                                        }

                                    }

                                    if (session != null)
                                    {
                                        // The data is queued first. The submit call only delivers
                                        // it when the session is not busy with an earlier write.
                                        session.putData(newData);
                                        submitDataToApplication(session);
                                    }
                                }
                                else
                                    if (method == TunnelData.METHOD_ACK)
                                    {
                                        // Acknowledgements need no further processing here
                                    }
                                    else
                                        Logger.Error(" **** ERROR: Received unsupported packet method type: " + newData.Method);
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to process datagram packet because: ", exc);
            }
        }


        /// <summary>
        /// Counters are changed and printed under one lock so each log line shows a consistent set
        /// of totals.
        /// </summary>
        private void logSentTunnelData(TunnelData tunnelData)
        {
            string printMessage;
           
            lock (this)
            {
                if (tunnelData.Method == TunnelData.METHOD_ACK)
                    ackPacketsCounter++;
                else
                    if (tunnelData.Method == TunnelData.METHOD_CLOSE)
                        closePacketsCounter++;
                    else if (tunnelData.Method == TunnelData.METHOD_OPEN)
                        opentPacketsCounter++;
                    else if (tunnelData.Method == TunnelData.METHOD_SEND)
                    {
                        Logger.Info("Received SEND Buffer length: " + tunnelData.Buffer.Length);
                        sentPacketsCounter++;
                    }
                    else if (tunnelData.Method == TunnelData.METHOD_HANDSHAKE)
                        handShakePacektsCounter++;
                    else if (tunnelData.Method == TunnelData.METHOD_KEEPALIVE)
                        keepAlivePacketsCounter++;

                printMessage = "RECEIVER: opentPacketsCounter: " + opentPacketsCounter + " sentPacketsCounter: " + sentPacketsCounter + " closePacketsCounter: "
                + closePacketsCounter + "ackPacketsCounter: " + ackPacketsCounter + " handShakePacektsCounter: " + handShakePacektsCounter
                + " keepAlivePacketsCounter: " + keepAlivePacketsCounter;

                Logger.Info(printMessage);
            }
        }

        public virtual void connectToApplication(Session session)
        {
            try
            {
                targetImplCommon.connectToApplication(session, this);
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR: connectToApplication in TargetUDPImpl throwed exception.", exc);
                throw;
            }
        }

        /// <summary>
        /// Starts a pool task that reads the application's socket. Its observer turns the bytes
        /// read into responses back through the tunnel.
        /// </summary>
        public virtual void startSessionWithApplication(Session session)
        {
            try
            {
               
                if (udpCommonUtil.isAckingEnabled)
                {
                    // With acking on, the receiver is also given the sent-packets monitor, which
                    // it can use to hold back reading while sent packets are still pending.
                    AckByteReceiver byteReceiver = new AckByteReceiver(session.Socket.GetStream(), udpCommonUtil.getAckManager.getSentPacketsMonitor().SentPackets, udpCommonUtil);
                    AckByteReceiverObserver byteReceiverObserver = new AckByteReceiverObserver(byteReceiver, session, this);
                    byteReceiver.register1(byteReceiverObserver);
                    threadPool.addCommand(byteReceiver);
                }
                else
                {
                    ByteReceiver byteReceiver = new ByteReceiver(session.Socket.GetStream());
                    ByteReceiverObserver byteReceiverObserver = new ByteReceiverObserver(byteReceiver, session, this);
                    byteReceiver.register1(byteReceiverObserver);
                    threadPool.addCommand(byteReceiver);
                }
            }
            catch (System.Exception exc)
            {
                // If the reader cannot start, the session is closed on both the remote and the
                // local side so neither end waits on it.
                endAllSession(session);
                Logger.Error(" *** ERROR Failed to start session " + session.SessionUUID + " with application because: " , exc);
            }
        }

        private bool testConnectionToApplication()
        {
            int testAttempts = 0;
            // At most 50 tries. An attempt that throws waits 200 ms before the next one, while a
            // non-throwing unconnected attempt retries at once.
            while (testAttempts < 50)
            {
                try
                {
                    Logger.Info("Testing application and trying to connect.");
                    TcpClient socket = new TcpClient(tunnelProperties.TargetHost, tunnelProperties.TargetPort);
                    if (socket.Connected)
                    {
                        socket.Close();
                        return true;
                    }
                }
                catch (System.Exception exc)
                {
                    Logger.Info("Application test FAILED: " + testAttempts + " times");
                    Thread.Sleep(200);
                }
                testAttempts++;
            }//while

            return false;
        }

        /// <summary>
        /// Called after a write to the application finishes. The busy flag must be cleared before
        /// resubmitting, or the next queued data would be held back.
        /// </summary>
        public virtual void checkNextData(Session session)
        {
            try
            {
                session.clearBusy();
                submitDataToApplication(session);
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to check next data for session " + session.SessionUUID + " because: ", exc);
            }
        }

        public virtual void submitDataToApplication(Session session)
        {
            try
            {
                // NOTE: This part (checking session data or application stream busy is moved inside this function. 
                targetImplCommon.submitDataToApplication(session, this);
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to submit sata to application for session " + session.SessionUUID + " because: ", exc);
            }
        }

        public virtual void endLocalSession(Session session)
        {
            try
            {
                targetImplCommon.endLocalSession(session);
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to end local session because: " + exc);
            }
        }

        public virtual void endRemoteSession(Session session)
        {
            try
            {
                TunnelData tunnelData = tunnelDataUtil.createCloseTunnelData(session);
                sendResponse(session, tunnelData);
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to end remote session for session " + session.SessionUUID + " because: ", exc);
            }
        }

        /// <summary>
        /// The remote close is sent before local cleanup, while the session still has what
        /// createCloseTunnelData needs.
        /// </summary>
        public virtual void endAllSession(Session session)
        {
            try
            {
                endRemoteSession(session);
                endLocalSession(session);
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to end all session for session " + session.SessionUUID + " because: ", exc);
            }
        }

        public virtual void createResponse(sbyte[] buffer, int dataSize, Session session)
        {
            try
            {
                TunnelData tunnelData = tunnelDataUtil.createSendTunnelData(buffer, dataSize, session);
                sendResponse(session, tunnelData);
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR Failed to create response for session " + session.SessionUUID + " because: ", exc);
            }
        }

        /// <summary>
        /// If sending fails, only the local side is closed. No close is sent to the remote end,
        /// since that would go over the same failing path.
        /// </summary>
        public virtual void sendResponse(Session session, TunnelData tunnelData)
        {
            try
            {
                udpCommonUtil.sendDataEncrypted(tunnelData);
            }
            catch (System.Exception exc)
            {
                Logger.Error(" *** ERROR: Failed to send response because: ", exc);
                endLocalSession(session);
            }
        }

        /// <summary>
        /// The tunnel counts as started only once the handshake processor is active, not when
        /// start() returns.
        /// </summary>
        public bool isStarted()
        {
            lock (this)
            {
                if (udpCommonUtil != null && udpCommonUtil.getUDPHandShakePacketProcessor != null)
                {
                    return udpCommonUtil.getUDPHandShakePacketProcessor.isActive;
                }
                return false;
            }
        }


        /// <summary>
        /// Missing parts, or any exception, are reported as stopped, so a half-built or torn-down
        /// tunnel is never seen as running.
        /// </summary>
        public bool isStopped()
        {
            try
            {
                //CR# 4950 check now HandShake isntead of UDP receiver to announce tunnel stoping
                if (udpCommonUtil != null && udpCommonUtil.getUDPHandShakePacketProcessor != null && udpCommonUtil.getUDPHandShakePacketProcessor.UdpKeepAliveTimer != null)
                    return udpCommonUtil.getUDPHandShakePacketProcessor.UdpKeepAliveTimer.isStopped();
                else return true;
               
            }
            catch (System.Exception)
            {
                return true;
            }
        }

        public System.DateTime LastUpdated
        {
            get
            {
                return sessionManager.LastUpdated;
            }
        }
    }
}
