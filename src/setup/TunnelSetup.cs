using System;
using System.Threading;
using tunnel_target.src.net.tunnel.stun;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.udp;
using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common;
using com.branovik.agent.module.tunnel_target.udp;
using com.branovik.agent.module.tunnel_target.https;
using com.branovik.agent.module.tunnel_common.util;
using com.branovik.agent.module.tunnel_common.encryption;

namespace com.branovik.agent.module.tunnel_target.setup
{
    /// <summary>
    /// Sets up remote-access tunnels on the agent. It builds the offer message, then reads the
    /// remote side's answer and starts a UDP tunnel, an HTTPS tunnel, or both.
    /// </summary>
    public class TunnelSetup
    {
        /// <summary>
        /// Time in milliseconds, 30000 = 30 seconds, that a started UDP tunnel gets to become
        /// active before the monitor thread stops it.
        /// </summary>
        private const int DEFAULT_TIME_TO_WAIT = 30000;

        private UDPSocket udpSocket;
        private SupportClass.UdpClientSupport datagramSocket;
        private static TunnelLogger logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(TunnelSetup)));
        private TargetHttps targetHttps = null;
        private TargetUDPImpl targetUDP = null;
        private UDPHandShakeAddresses udpHandShakeAddresses = null;
        private ActiveTunnels agentsActiveTunnels;
        private IPAddress publicIPAddressTest;
        /// <summary>
        /// Set on the first call to processMessage. Any later message is ignored, so each instance
        /// starts its tunnels at most once.
        /// </summary>
        internal bool messageReceived = false;


        public TunnelSetup()
        {
            logger.LogLevel = TunnelLoggerParameters.Instance.LogLevel;
            agentsActiveTunnels = new ActiveTunnels();
        }

        /// <summary>
        /// Binds the first free port from 10000 upward and attaches it to a new UDPSocket. Errors
        /// are only logged, so udpSocket may exist without a data socket.
        /// </summary>
        public virtual void startUDPSocket()
        {
            try
            {
                udpSocket = new UDPSocket();

                int udpPort = 10000; 
                // The probe binds and then releases the port. Another process can take it before
                // the bind below, which would then throw into the catch.
                while (!checkIfPortAvailable(udpPort)) 
                {
                    udpPort++;
                }
              
                datagramSocket = new SupportClass.UdpClientSupport(udpPort);
                datagramSocket.Client.ReceiveBufferSize = 999999999;
                datagramSocket.Client.SendBufferSize = 999999999;
                datagramSocket.Client.ReceiveTimeout = 0;
                udpSocket.addUDPDataSocket(datagramSocket);
                
                logger.Info("Started UDP socket with local port " + udpPort);
            }
            catch (System.Exception e)
            {
                logger.Error(" **** ERROR **** Failed to create UDP socket because ", e);
            }
        }
        /// <summary>
        /// Builds the offer message for the remote side. It contains the public and private
        /// endpoints, a fresh encryption key and the tunnel availability. Returns null if any step
        /// outside the inner try fails.
        /// </summary>
        public virtual XmlMessageUtil constructXMLMessageForUI(string stunAddresses, string IN_serverIP)
        {
            try
            {
                XmlMessageUtil message = new XmlMessageUtil(logger);
                // The socket must exist before the STUN request, because STUN reports the public
                // mapping of this same socket. Punching then reuses that mapping.
                startUDPSocket();
                StunRequest stunRequest = new StunRequest(logger, udpSocket.GetClient(), stunAddresses);
                System.Net.IPEndPoint agentPublicEndPoint = stunRequest.getPublicIpAndPoint();
                string agentPublicEndPointStr = null;
                bool publicIPAddressAccessible = false;

                if (agentPublicEndPoint != null)
                {
                    publicIPAddressTest = agentPublicEndPoint.Address;
                    string publicIP = agentPublicEndPoint.Address.ToString();
                    int publicPort = agentPublicEndPoint.Port;
                    agentPublicEndPointStr = publicIP + ":" + publicPort;
                }
                logger.Info("Agent's PUBLIC end point: " + agentPublicEndPointStr);

                string hostname = System.Net.Dns.GetHostName();
                System.Net.IPHostEntry iPEndpoint = System.Net.Dns.GetHostByName(hostname);
                string host = null;
                for (int i = 0; i < iPEndpoint.AddressList.Length; i++)
                {
                    if (i == 0)
                        host = "";
                    host = host + iPEndpoint.AddressList.GetValue(i).ToString();
                    if (i + 1 < iPEndpoint.AddressList.Length)
                    {
                        host = host + "AND";
                    }
                }


                // UDP counts as available only when at least one local address was found.
                if (host != null)
                    publicIPAddressAccessible = true;

                int privatePort = udpSocket.getUDPSocket().Port;
                // The string concatenation never yields null, so privateEndPointString is never
                // null here. Only the first branch below can run, when STUN gave no answer.
                string privateEndPointString = host + ":" + privatePort;
                logger.Info("Agent's PRIVATE end point: " + privateEndPointString);

                string encryptionKey = EcncryptionConstants.generateRandomKey();

                if (agentPublicEndPointStr == null && privateEndPointString != null)
                {
                    agentPublicEndPointStr = privateEndPointString;
                }
                else if ((privateEndPointString == null) && (agentPublicEndPointStr == null))
                {
                    agentPublicEndPointStr = "0.0.0.0:0";
                    privateEndPointString = "0.0.0.0:0";
                    logger.Info("Both private and public end points are unavailable, setting to: 0.0.0.0:0");
                }
                else if ((privateEndPointString == null) && (agentPublicEndPointStr != null))
                {
                    privateEndPointString = agentPublicEndPointStr;
                    logger.Info("Private end points is unavailable, setting it to public: " + agentPublicEndPointStr);
                }
                

                try
                {
                    message.addUDPInfo(agentPublicEndPointStr, privateEndPointString, encryptionKey);
                }
                catch (System.Exception e)
                {
                    logger.Error(" **** ERROR: Failed to add UPD info to XML message:" + e.Message, e);
                }


                // Opens and closes a real TCP connection to port 22 on the server. This can block
                // until the connect attempt times out.
                bool sshAccessible = checkIfServerPortAccesible(IN_serverIP, 22);
                agentsActiveTunnels.setSSHavailability = sshAccessible;
                agentsActiveTunnels.setUDPavailability = publicIPAddressAccessible;

                // The override file sits in a config folder next to the base directory's parent.
                // It needs at least three lines: UDP, SSH and HTTPS, in that order. Fewer lines
                // throw, and the whole message fails.
                string configFilePath = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName + @"\config\tunnel_setup.cfg";

                if (System.IO.File.Exists(configFilePath))
                {
                    logger.Info("Reading special tunnel config from:" + configFilePath);
                    string[] lines = System.IO.File.ReadAllLines(configFilePath);
                    bool result;

                    // A value that does not parse leaves result false, so an unreadable line
                    // disables that tunnel type.
                    bool.TryParse(lines[0].Trim(), out result);
                    var isUDPAvailable = result;
                    bool.TryParse(lines[1].Trim(), out result);
                    var isSSHAvailable = result;
                    bool.TryParse(lines[2].Trim(), out result);
                    var isHTTPSAvailable = result;

                    logger.Info("UDP available: " + isUDPAvailable + " ,SSH available: " + isSSHAvailable + " ,HTTPS available:" + isHTTPSAvailable);

                    message.addActiveTunnelsStatus(isUDPAvailable, isSSHAvailable, isHTTPSAvailable);

                    // The file overrides both the reported status and the local flags checked in
                    // processMessage.
                    agentsActiveTunnels.setSSHavailability = isSSHAvailable;
                    agentsActiveTunnels.setUDPavailability = isUDPAvailable;
                    agentsActiveTunnels.setHTTPSavailability = isHTTPSAvailable;
                }
                else
                {
                    // Without the file, HTTPS is always offered. agentsActiveTunnels keeps the
                    // HTTPS default that its constructor set.
                    message.addActiveTunnelsStatus(publicIPAddressAccessible, sshAccessible, true);

                    logger.Info("UDP available: " + publicIPAddressAccessible + " ,SSH available: " + sshAccessible + " ,HTTPS available: TRUE");
                    
                }

                return message;
            }
            catch (System.Exception e)
            {
                logger.Error("ERROR: Failed to construct XML message: " + e.Message + " " + e);
            }
            return null;
        }

        /// <summary>
        /// Returns true only if both a TCP listener on the first host address and a UDP socket can
        /// bind the port. Both are released before returning. An out-of-range port is logged but
        /// still tried, and then fails in the catch.
        /// </summary>
        public virtual bool checkIfPortAvailable(int port)
        {
            if ((port < 0) || (port > 65536))
            {
                logger.Error(" *** ERROR: Invalid start port: " + port);

            }
            // Assume no connection is possible. 
            TcpListener serversocket = null;
            SupportClass.UdpClientSupport datagramSocket = null;
            try
            {
                TcpListener ss = new TcpListener(System.Net.Dns.GetHostByName(System.Net.Dns.GetHostName()).AddressList[0], port);
                ss.Start();

                // If the port is not being used, this still won't
                // tell us that we can connect successfully because
                //  there might be a firewall stopping it.
                serversocket = ss;
                datagramSocket = new SupportClass.UdpClientSupport(port);
                return true;
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (datagramSocket != null)
                {
                    datagramSocket.Close();
                }

                if (serversocket != null)
                {
                    try
                    {
                        serversocket.Stop();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true only if a TCP connection succeeds. Every failure, including an unresolvable
        /// host, returns false.
        /// </summary>
        public virtual bool checkIfServerPortAccesible(string ipAddress, int port)
        {
            if ((port < 0) || (port > 65536))
            {
                logger.Error(" *** ERROR: Invalid start port: " + port);
                return false;

            }
            // Assume no connection is possible. 
            TcpClient client = null;
            try
            {
                client = new TcpClient(ipAddress, port);
                if (client.Connected)
                    return true;
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (client != null)
                {
                    try
                    {
                        client.Close();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Handles the remote side's answer. The UUIDs go into tunnelProperties before the HTTPS
        /// tunnel is created from them. If parsing fails, all parsed parts stay null and no tunnel
        /// starts.
        /// </summary>
        public virtual void processMessage(string message, TunnelProperties tunnelProperties)
        {
            if (!messageReceived)
            {
                XmlMessageUtil messageUtil = new XmlMessageUtil(logger);
                logger.Info("Entering processMessage method in TunnelSetup class.");
                messageReceived = true;
                try
                {
                    messageUtil.parseMessage(message);
                    logger.Info("Finished parsing XML message from UI.");
                }
                catch (System.Exception e)
                {
                    logger.Error(" **** ERROR: Failed to extract tunnel information from the XML message : " + e.Message + " Message: " + message);
                }

                UDPExchangeInfo udpExchangeInfo = null;
                if (messageUtil.UDPExchangeInfo != null)
                {
                    udpExchangeInfo = messageUtil.UDPExchangeInfo;
                    udpHandShakeAddresses = new UDPHandShakeAddresses();
                    // The handshake target list must be filled before TargetUDPImpl is created
                    // with it below.
                    selectAdressForHandShacke(udpExchangeInfo);
                }

                ActiveTunnels activeTunnelsOnUISide = null;
                if (messageUtil.ActiveTunnelsOnTheUISide != null)
                {
                    activeTunnelsOnUISide = messageUtil.ActiveTunnelsOnTheUISide;
                }
                HttpInfo httpInfo = null;
                if (messageUtil.HttpInfo != null)
                {
                    httpInfo = messageUtil.HttpInfo;
                    tunnelProperties.setTARGET_UUID(httpInfo.TargetUUID);
                    tunnelProperties.setCLIENT_UUID(httpInfo.ClientUUID);
                }

                if (activeTunnelsOnUISide != null && activeTunnelsOnUISide.isUDPAvailable && agentsActiveTunnels.isUDPAvailable && udpExchangeInfo != null)
                {
                    logger.Info("START UDP TUNNEL");
                    try
                    {
                        Encryption encryption = new Encryption(SupportClass.ToByteArray(udpExchangeInfo.EncryptionKey));
                        targetUDP = new TargetUDPImpl(tunnelProperties, udpSocket, udpHandShakeAddresses, encryption.TunnelDataEncryptor);

                        // start() runs on its own thread, so this call does not block. The tunnel
                        // is registered before it has actually started.
                        System.Threading.Thread startThread = new System.Threading.Thread(() => { targetUDP.start(); });
                        startThread.Name = "UDPStartThread";
                        startThread.Start();
                        TunnelManager.Instance.Register(targetUDP);
                        logger.Info("UDP TUNNEL STARTED");
                    }
                    catch (System.Exception e)
                    {
                        logger.Error("Failed to start UDP tunnel. Error: " + e.Message + " " + e);
                    }
                }
                else
                {
                    logger.Info("UDP tunnel is not available on the Client side.");
                }

                if (activeTunnelsOnUISide != null && activeTunnelsOnUISide.isHTTPSAvailable && agentsActiveTunnels.isHTTPSAvailable && httpInfo != null)
                {
                    try
                    {
                        logger.Info("START HTTPS TUNNEL ");
                        targetHttps = new TargetHttps(tunnelProperties);

                        System.Threading.Thread startThread = new System.Threading.Thread(() => { targetHttps.start(); });
                        startThread.Name = "HttpsStartThread";
                        startThread.Start();
                        TunnelManager.Instance.Register(targetHttps);

                        logger.Info("HTTPS TUNNEL STARTED");
                    }
                    catch (System.Exception e)
                    {
                        logger.Error("  **** ERROR: Failed to start HTTPS tunnel: " + e.Message + " " + e);
                    }
                }
                else
                {
                    logger.Info("HTTPS tunnel is not available on the Agent side.");
                }

                // Monitoring is also started when targetUDP was kept from an earlier start,
                // because this field is never cleared here.
                if (targetUDP != null)
                {
                    startMonitoringActivationOfUDPTunnel(targetUDP);
                }
            }
        }


        public static void startMonitoringActivationOfUDPTunnel(TargetUDPImpl IN_targetUDPImpl)
        {
            logger.Info("Starting Thread to monitor UDP tunnel-tunnel will be shut down after " + DEFAULT_TIME_TO_WAIT + " millisec. if it is not active ");
            Thread serverThread = new Thread(new ParameterizedThreadStart(monitorActivationOfUDPTunnel));
            serverThread.Name = "ThreadWhichMonitorsUDPStartUP";
            serverThread.Start(IN_targetUDPImpl);
        }

        /// <summary>
        /// Runs on its own thread. After the wait, it stops the tunnel only if isStarted() is still
        /// false. A tunnel that is already running is left alone.
        /// </summary>
        private static void monitorActivationOfUDPTunnel(object IN_targetUDPImpl)
        {
            TargetUDPImpl TargetUDPTunnelImpl = (TargetUDPImpl)IN_targetUDPImpl;

            System.Threading.Thread.Sleep(DEFAULT_TIME_TO_WAIT);

            if (!TargetUDPTunnelImpl.isStarted())
            {
                logger.Info(Thread.CurrentThread.Name + ": Thread is going to shut down UDP tunnel because it fail to start");
                TargetUDPTunnelImpl.stopByMonitoringThread();
                TargetUDPTunnelImpl = null;
            }
        }


        /// <summary>
        /// With exactly one remote public address: if it equals this agent's STUN address, both
        /// sides share a NAT, so private addresses are used. Otherwise the single public address is
        /// used. In every other case, all private addresses are used. publicIPAddressTest is null
        /// when STUN failed.
        /// </summary>
        public void selectAdressForHandShacke(UDPExchangeInfo udpExchangeInfo)
        {
            // Choosing the right IP Address for executing hand shake:
            if (udpExchangeInfo.PublicUdpAddresses != null && publicIPAddressTest != null)
            {
                if (udpExchangeInfo.PublicUdpAddresses.Count == 1)// Targets are behind the same public IP Address or something else?
                {
                    String publicAddressOnServerSideStr = ((IPEndPoint)(udpExchangeInfo.PublicUdpAddresses[0])).Address.ToString();// UI's PUBLIC IP(run on agent's machine)                
                    String targetPublicAddressStr = publicIPAddressTest.ToString(); // Target's host public IP 
                    if (publicAddressOnServerSideStr.Equals(targetPublicAddressStr))
                    {// executing hand shake with private addresses			    	 
                        for (int i = 0; i < udpExchangeInfo.PrivateUdpAddresses.Count; i++)
                        {
                            udpHandShakeAddresses.addDestinationAddress((IPEndPoint)(udpExchangeInfo.PrivateUdpAddresses.ToArray().GetValue(i)));
                            logger.Info("Agent is going try to use private address: "
                                    + ((IPEndPoint)udpExchangeInfo.PrivateUdpAddresses.ToArray().GetValue(i)).ToString() + " for punching.");
                        }
                    }
                    else// public IPs are different then targets are not behind the same public IP  
                    {
                        udpHandShakeAddresses.addDestinationAddress(((IPEndPoint)(udpExchangeInfo.PublicUdpAddresses[0])));
                        logger.Info("Agent is going to use public address: " + ((IPEndPoint)udpExchangeInfo.PublicUdpAddresses[0]).Address.ToString() + " for punching.");
                    }

                } // targets do not have public addresses:
                else
                {
                    for (int i = 0; i < udpExchangeInfo.PrivateUdpAddresses.Count; i++)
                    {
                        udpHandShakeAddresses.addDestinationAddress((IPEndPoint)(udpExchangeInfo.PrivateUdpAddresses.ToArray().GetValue(i)));
                        logger.Info("Agent is going try to use private address: "
                                + ((IPEndPoint)udpExchangeInfo.PrivateUdpAddresses.ToArray().GetValue(i)).ToString() + " for punching.");
                    }
                }
            }
            else// Client doesn't have public IP
            {
                for (int i = 0; i < udpExchangeInfo.PrivateUdpAddresses.Count; i++)
                {
                    udpHandShakeAddresses.addDestinationAddress((IPEndPoint)(udpExchangeInfo.PrivateUdpAddresses.ToArray().GetValue(i)));
                    logger.Info("Agent is going try to use private address: "
                            + ((IPEndPoint)udpExchangeInfo.PrivateUdpAddresses.ToArray().GetValue(i)).ToString() + " for punching.");
                }

            }
        }

        public virtual UDPSocket UdpSocket
        {
            get
            {
                return udpSocket;
            }
        }

        public TunnelLogger Logger
        {
            get
            {
                return logger;
            }
        }


        public virtual TargetHttps TargetHttps
        {
            get
            {
                return targetHttps;
            }
        }


        public virtual TargetUDPImpl TargetUDP
        {
            get
            {
                return targetUDP;
            }
        }

        public virtual string Message(string IN_stunAddresses, string IN_serverIP)
        {
            XmlMessageUtil message = constructXMLMessageForUI(IN_stunAddresses, IN_serverIP);
            if (message != null)
                return message.Message;

            return null;
        }

        public virtual void stopUDPTunnel()
        {
            if (targetUDP != null)
            {
                targetUDP.stop();
                targetUDP = null;
            }
        }

        public void stopHTTPunnel()
        {
            if (targetHttps != null)
            {
                targetHttps.stop();
                targetHttps = null;
            }
        }

        /// <summary>
        /// These accessors dereference the tunnel field directly. They throw if that tunnel was
        /// never started or has been stopped.
        /// </summary>
        public bool isHTTPStarted()
        {
            return targetHttps.isStarted();
        }

        public bool isHttpsStopped()
        {
            return targetHttps.isStopped();
        }

        public DateTime lastUpdatedHttps()
        {
            return targetHttps.LastUpdated;
        }


        public bool isUDPStarted()
        {
            return targetUDP.isStarted();
        }

        public bool isUDPStopped()
        {
            return targetUDP.isStopped();
        }

        public DateTime lastUpdatedUDP()
        {
            return targetUDP.LastUpdated;
        }


    }
}
