// STAND-IN: this program replaces the two outside parts a target talks to, which are not part of
// this project: the relay server of the HTTPS tunnel (mode https) and the remote end of the UDP
// tunnel (mode udp). It speaks the project's own formats through src/ (TunnelData, Response,
// UDPCommonUtil ...). In both modes each TCP connection made to 127.0.0.1:<viewer port>, as a
// remote viewer would make it, becomes a session: OPEN, a SEND for each block read, CLOSE at end
// of stream; the target's SEND is written back to that connection and its CLOSE closes it.
//   RemoteSide https <port> <viewer port>
//   RemoteSide udp <target host:port> <key> <viewer port> [acking: true|false, default true]
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using com.branovik.agent.module.tunnel_common.encryption;
using com.branovik.agent.module.tunnel_common.http;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.queue;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.udp;
using com.branovik.agent.module.tunnel_target.common;
using com.branovik.agent.module.tunnel_target.https;
using com.branovik.agent.module.tunnel_common.util;
using TunnelThreadPool = com.branovik.agent.module.tunnel_common.util.ThreadPool;

namespace RemoteSideStub
{
    public class RemoteSide : ITargetCommon
    {
        private readonly TunnelThreadPool threadPool = new TunnelThreadPool(20, 100);
        private readonly SessionManager sessionManager = new SessionManager();
        private readonly TunnelDataUtil tunnelDataUtil = new TunnelDataUtil();
        private readonly TargetImplCommon targetImplCommon;
        private readonly BlockingCollection<TunnelData> toTarget = new BlockingCollection<TunnelData>();
        private TcpListener viewerListener;
        private TcpListener relayListener;
        private UDPCommonUtil udpCommonUtil;
        private TunnelDataEncryptor encryptor;
        private readonly EncryptionType encryptionType = new EncryptionType(2);
        private static readonly TunnelLogger logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(RemoteSide)));

        public RemoteSide()
        {
            targetImplCommon = new TargetImplCommon(threadPool, PropertiesLoader, sessionManager);
        }

        public static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(RemoteSide).Assembly));
            RemoteSide remoteSide = new RemoteSide();
            if (args.Length == 3 && args[0] == "https")
            {
                remoteSide.startHttps(int.Parse(args[1]), int.Parse(args[2]));
                Console.WriteLine("Relay server on 127.0.0.1:" + remoteSide.RelayPort + ", viewer port " + remoteSide.ViewerPort);
            }
            else if ((args.Length == 4 || args.Length == 5) && args[0] == "udp")
            {
                int separator = args[1].LastIndexOf(':');
                IPEndPoint target = new IPEndPoint(Dns.GetHostAddresses(args[1].Substring(0, separator))[0], int.Parse(args[1].Substring(separator + 1)));
                IPEndPoint own = remoteSide.startUdp(target, args[2], int.Parse(args[3]), args.Length == 4 || bool.Parse(args[4]));
                Console.WriteLine("UDP endpoint for the answer: " + own + ", viewer port " + remoteSide.ViewerPort);
            }
            else
            {
                Console.Error.WriteLine("USAGE: RemoteSide https <port> <viewer port> | udp <target host:port> <key> <viewer port> [acking]");
                Environment.Exit(2);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public int ViewerPort
        {
            get { return ((IPEndPoint)viewerListener.LocalEndpoint).Port; }
        }

        public int RelayPort
        {
            get { return ((IPEndPoint)relayListener.LocalEndpoint).Port; }
        }

        public UDPCommonUtil UDPCommonUtil
        {
            get { return udpCommonUtil; }
        }

        // ---- https mode: the relay server -------------------------------------------------

        public void startHttps(int port, int viewerPort)
        {
            relayListener = new TcpListener(IPAddress.Loopback, port);
            relayListener.Start();
            startThread("RelayServer", () =>
            {
                while (true)
                {
                    TcpClient client = relayListener.AcceptTcpClient();
                    startThread("RelayRequest", () => serveRelayRequest(client));
                }
            });
            startViewers(viewerPort);
        }

        /// <summary>
        /// One POST of one packet. REGISTER is answered by REGISTER_RESPONSE; every other call by
        /// the next packet held for the target, waiting up to a second for one on a POLL, or else
        /// by a KEEPALIVE.
        /// </summary>
        private void serveRelayRequest(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string head = "";
                while (!head.EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        return;
                    head += (char)b;
                }
                int length = 0;
                string targetUUID = null;
                foreach (string line in head.Split("\r\n"))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line.Substring(15).Trim());
                    if (line.StartsWith(DataSubmitter.TARGET_UUID_HEADER + ":"))
                        targetUUID = line.Substring(DataSubmitter.TARGET_UUID_HEADER.Length + 1).Trim();
                }
                byte[] body = new byte[length];
                for (int read = 0; read < length;)
                    read += stream.Read(body, read, length - read);

                TunnelData reply = null;
                foreach (TunnelData tunnelData in TunnelData.readAll(body, 0, length))
                {
                    if (tunnelData.Method == TunnelData.REGISTER)
                    {
                        Console.WriteLine("Target " + targetUUID + " registered");
                        reply = new TunnelData(TunnelData.REGISTER_RESPONSE, 0, null, null);
                    }
                    else if (tunnelData.Method == TunnelData.POLL)
                        toTarget.TryTake(out reply, 1000);
                    else
                        fromTarget(tunnelData);
                }
                if (reply == null && !toTarget.TryTake(out reply))
                    reply = new TunnelData(TunnelData.KEEPALIVE, 0, null, null);
                sbyte[] response = new Response(reply).toByteArray();
                byte[] bytes = new byte[response.Length];
                Buffer.BlockCopy(response, 0, bytes, 0, bytes.Length);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        // ---- udp mode: the remote end of the tunnel ---------------------------------------

        /// <summary>
        /// Handshakes with the target from a new socket on 127.0.0.1 and returns its endpoint.
        /// </summary>
        public IPEndPoint startUdp(IPEndPoint target, string key, int viewerPort, bool acking)
        {
            UDPSocket udpSocket = new UDPSocket();
            SupportClass.UdpClientSupport datagramSocket = new SupportClass.UdpClientSupport(0);
            datagramSocket.Client.ReceiveBufferSize = 999999999;
            datagramSocket.Client.SendBufferSize = 999999999;
            udpSocket.addUDPDataSocket(datagramSocket);
            UDPHandShakeAddresses addresses = new UDPHandShakeAddresses();
            addresses.addDestinationAddress(target);
            encryptor = new Encryption(SupportClass.ToByteArray(key)).TunnelDataEncryptor;
            udpCommonUtil = new UDPCommonUtil(udpSocket, threadPool, addresses, encryptor, encryptionType);
            udpCommonUtil.isAckingEnabled = acking;
            udpCommonUtil.startUDPSocket(this);
            udpCommonUtil.startSendingHandShakePackets();
            startViewers(viewerPort);
            return new IPEndPoint(IPAddress.Loopback, udpSocket.getUDPSocket().Port);
        }

        public void processResponse(Object response)
        {
            SupportClass.PacketSupport packet = (SupportClass.PacketSupport)response;
            TunnelData tunnelData = new UDPDatagramPacketUtil().getTunnelDataFromUDPPacket(packet, logger);
            if (tunnelData == null)
                return;
            if (udpCommonUtil.isControlPacket(tunnelData.Method))
            {
                udpCommonUtil.processControlPacket(tunnelData.Method, packet);
                return;
            }
            try
            {
                encryptor.decryptMessage(tunnelData, encryptionType);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                Console.Error.WriteLine("Refused a packet that does not decrypt with the key");
                return;
            }
            udpCommonUtil.processDeliveredPacketForAcking(tunnelData);
            udpCommonUtil.checkForJumpedPort(packet);
            fromTarget(tunnelData);
        }

        // ---- both modes ---------------------------------------------------------------------

        private void startViewers(int viewerPort)
        {
            viewerListener = new TcpListener(IPAddress.Loopback, viewerPort);
            viewerListener.Start();
            startThread("ViewerListener", () =>
            {
                while (true)
                {
                    TcpClient viewer = viewerListener.AcceptTcpClient();
                    Session session = new Session(Guid.NewGuid().ToString());
                    session.Socket = viewer;
                    sessionManager.putSession(session);
                    while (udpCommonUtil != null && !udpCommonUtil.getUDPHandShakePacketProcessor.isActive)
                        Thread.Sleep(50);
                    toTargetSend(new TunnelData(TunnelData.OPEN, 0, session.SessionUUID, null));
                    startSessionWithApplication(session);
                }
            });
        }

        private void toTargetSend(TunnelData tunnelData)
        {
            if (udpCommonUtil != null)
                udpCommonUtil.sendDataEncrypted(tunnelData);
            else
                toTarget.Add(tunnelData);
        }

        private void fromTarget(TunnelData tunnelData)
        {
            Session session = sessionManager.getSession(tunnelData.CompleteSessionUUID ?? "");
            if (session != null && (tunnelData.Method == TunnelData.SEND || tunnelData.Method == TunnelData.CLOSE))
            {
                session.putData(tunnelData);
                submitDataToApplication(session);
            }
        }

        private static void startThread(string name, ThreadStart work)
        {
            Thread thread = new Thread(work);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
        }

        public void startSessionWithApplication(Session session)
        {
            ByteReceiver receiver = new ByteReceiver(session.Socket.GetStream());
            receiver.register1(new ByteReceiverObserver(receiver, session, this));
            threadPool.addCommand(receiver);
        }

        public void createResponse(sbyte[] buffer, int dataSize, Session session)
        {
            toTargetSend(tunnelDataUtil.createSendTunnelData(buffer, dataSize, session));
        }

        /// <summary>
        /// The viewer's connection ended: the target is told, unless it closed the session itself.
        /// </summary>
        public void endAllSession(Session session)
        {
            if (!session.Closed)
                toTargetSend(tunnelDataUtil.createCloseTunnelData(session));
            targetImplCommon.endLocalSession(session);
        }

        public void checkNextData(Session session)
        {
            session.clearBusy();
            submitDataToApplication(session);
        }

        public void submitDataToApplication(Session session)
        {
            targetImplCommon.submitDataToApplication(session, this);
        }

        public TargetIdentification TargetIdentification
        {
            get { return new TargetIdentification(); }
        }

        public TunnelProperties PropertiesLoader { get; } = new TunnelProperties();

        public bool isStopped()
        {
            return false;
        }

        public void stop()
        {
            threadPool.stop();
        }
    }
}
