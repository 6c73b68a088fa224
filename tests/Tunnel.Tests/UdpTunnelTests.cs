using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using com.branovik.agent.module.tunnel_common.encryption;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.udp;
using com.branovik.agent.module.tunnel_target.udp;
using RemoteSideStub;
using Xunit;
using TunnelThreadPool = com.branovik.agent.module.tunnel_common.util.ThreadPool;

namespace Tunnel.Tests
{
    public class UdpTunnelTests
    {
        private const string KEY = "0123456789ABCDEF";

        private static UDPSocket Socket()
        {
            UDPSocket udpSocket = new UDPSocket();
            udpSocket.addUDPDataSocket(new SupportClass.UdpClientSupport(0));
            return udpSocket;
        }

        /// <summary>
        /// A target built as TunnelSetup.processMessage builds it, handshaking with the given
        /// addresses from the given socket.
        /// </summary>
        private static TargetUDPImpl Target(int applicationPort, bool acking, string taskId, UDPSocket udpSocket, params IPEndPoint[] remote)
        {
            TunnelProperties properties = new TunnelProperties();
            properties.TargetHost = "127.0.0.1";
            properties.TargetPort = applicationPort;
            properties.RemoteControlTaskId = taskId;
            properties.UdpAcking = acking;
            UDPHandShakeAddresses addresses = new UDPHandShakeAddresses();
            foreach (IPEndPoint address in remote)
                addresses.addDestinationAddress(address);
            return new TargetUDPImpl(properties, udpSocket, addresses, new Encryption(SupportClass.ToByteArray(KEY)).TunnelDataEncryptor);
        }

        private static IPEndPoint Loopback(UDPSocket socket) => new IPEndPoint(IPAddress.Loopback, socket.getUDPSocket().Port);

        /// <summary>
        /// A started target and the remote-side stand-in, handshaken with each other.
        /// </summary>
        private static TargetUDPImpl Connected(EchoApplication application, bool acking, out RemoteSide remote)
        {
            UDPSocket udpSocket = Socket();
            remote = new RemoteSide();
            IPEndPoint remoteEndPoint = remote.startUdp(Loopback(udpSocket), KEY, 0, acking);
            TargetUDPImpl target = Target(application.Port, acking, "0", udpSocket, remoteEndPoint);
            target.start();
            RemoteSide started = remote;
            Helpers.WaitUntil(() => target.isStarted() && started.UDPCommonUtil.getUDPHandShakePacketProcessor.isActive);
            return target;
        }

        [Fact]
        public void BytesGoThereAndBackOnTwoSessionsAtOnceWithAcking()
        {
            using EchoApplication application = new EchoApplication();
            TargetUDPImpl target = Connected(application, true, out RemoteSide remote);

            using TcpClient first = new TcpClient("127.0.0.1", remote.ViewerPort);
            using TcpClient second = new TcpClient("127.0.0.1", remote.ViewerPort);
            Assert.Equal("one", Helpers.RoundTrip(first.GetStream(), "one"));
            Assert.Equal("two", Helpers.RoundTrip(second.GetStream(), "two"));
            Assert.Equal("three", Helpers.RoundTrip(first.GetStream(), "three"));
            Assert.False(target.isStopped());
            target.stop();
            remote.stop();
        }

        [Fact]
        public void PacketsOutOfOrderReachTheApplicationInOrderOnceEach()
        {
            using EchoApplication application = new EchoApplication(echo: false);
            TargetUDPImpl target = Connected(application, false, out RemoteSide remote);
            string id = Guid.NewGuid().ToString();
            UDPCommonUtil sender = remote.UDPCommonUtil;

            sender.sendDataEncrypted(new TunnelData(TunnelData.OPEN, 0, id, null));
            foreach (var (sequence, text) in new[] { (2, "b"), (1, "a"), (1, "a"), (4, "d"), (3, "c"), (2, "b") })
                sender.sendDataEncrypted(new TunnelData(TunnelData.SEND, sequence, id, SupportClass.ToSByteArray(Encoding.ASCII.GetBytes(text))));

            // The first OPEN of a tunnel is preceded by a test connection, which sends nothing.
            Func<string> received = () => string.Concat(application.Connections.Select(c => c.Received.ToString()));
            Helpers.WaitUntil(() => received() == "abcd");
            Thread.Sleep(200);
            Assert.Equal("abcd", received());
            sender.sendDataEncrypted(new TunnelData(TunnelData.CLOSE, 5, id, null));
            Helpers.WaitUntil(() => application.Connections.All(c => c.Closed) && !SessionManager.Instance.sessionExists(id));
            target.stop();
            remote.stop();
        }

        [Fact]
        public void DataEncryptedWithOneKeyIsRefusedByAnotherAndReadBackByTheSame()
        {
            TunnelDataEncryptor encryptor = new Encryption(SupportClass.ToByteArray(KEY)).TunnelDataEncryptor;
            TunnelDataEncryptor other = new Encryption(SupportClass.ToByteArray("another key")).TunnelDataEncryptor;
            EncryptionType type = new EncryptionType(2);
            sbyte[] plain = SupportClass.ToSByteArray(Encoding.ASCII.GetBytes("secret data"));
            TunnelData packet = new TunnelData(TunnelData.SEND, 1, "s", plain);
            encryptor.encryptMessage(packet, type);
            Assert.NotEqual(plain, packet.Buffer);

            TunnelData copy = new TunnelData(packet.Method, packet.Sequence, packet.CompleteSessionUUID, packet.Buffer);
            Assert.ThrowsAny<CryptographicException>(() => other.decryptMessage(copy, type));
            encryptor.decryptMessage(packet, type);
            Assert.Equal(plain, packet.Buffer);
        }

        /// <summary>
        /// One end's UDPCommonUtil, handshaken by hand with a plain socket as the other end.
        /// </summary>
        private static UDPCommonUtil HandshakenWith(UdpClient peer, TunnelThreadPool pool, bool acking)
        {
            UDPCommonUtil util = new UDPCommonUtil(Socket(), pool, new UDPHandShakeAddresses(), new Encryption(SupportClass.ToByteArray(KEY)).TunnelDataEncryptor, new EncryptionType(2));
            util.isAckingEnabled = acking;
            util.startSendingHandShakePackets();
            byte[] answer = new TunnelData(TunnelData.HANDSHAKE, UDPCommonUtil.HANDSHAKE_ANSWER, null, null).toBytes();
            util.processControlPacket(TunnelData.HANDSHAKE, new SupportClass.PacketSupport(answer, (IPEndPoint)peer.Client.LocalEndPoint));
            return util;
        }

        /// <summary>
        /// The next packet the peer receives that is not a KEEPALIVE, or null after a second.
        /// </summary>
        private static TunnelData ReceiveData(UdpClient peer)
        {
            peer.Client.ReceiveTimeout = 1000;
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] datagram = peer.Receive(ref from);
                    TunnelData data = (TunnelData)TunnelData.readAll(datagram, 0, datagram.Length)[0];
                    if (data.Method != TunnelData.KEEPALIVE)
                        return data;
                }
            }
            catch (SocketException)
            {
                return null;
            }
        }

        [Fact]
        public void ALostDataPacketIsSentAgainUntilItsAck()
        {
            TunnelThreadPool pool = new TunnelThreadPool(2, 5);
            using UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            UDPCommonUtil util = HandshakenWith(peer, pool, acking: true);
            pool.addCommand(util.getAckManager);

            util.sendDataEncrypted(new TunnelData(TunnelData.SEND, 1, "s", new sbyte[] { 42 }));
            for (int copy = 0; copy < 3; copy++)
            {
                TunnelData received = ReceiveData(peer);
                Assert.Equal(TunnelData.SEND, received.Method);
                Assert.Equal(1, received.Sequence);
            }
            util.processDeliveredPacketForAcking(new TunnelData(TunnelData.ACK, 1, "s", null));
            Thread.Sleep(AckManager.RESEND_AFTER);
            while (peer.Available > 0)
                ReceiveData(peer);
            Assert.Null(ReceiveData(peer));
            Assert.Empty(util.getAckManager.getSentPacketsMonitor().SentPackets);
            pool.stop();
        }

        [Fact]
        public void APortJumpMovesTheDestinationAndSilenceStopsTheKeepAlive()
        {
            TunnelThreadPool pool = new TunnelThreadPool(2, 5);
            using UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            UDPCommonUtil util = HandshakenWith(peer, pool, acking: false);
            UDPHandShakePacketProcessor processor = util.getUDPHandShakePacketProcessor;
            IPEndPoint first = processor.Destination;

            util.checkForJumpedPort(new SupportClass.PacketSupport(new byte[0], new IPEndPoint(IPAddress.Loopback, first.Port + 1)));
            Assert.Equal(first.Port + 1, processor.Destination.Port);
            util.checkForJumpedPort(new SupportClass.PacketSupport(new byte[0], new IPEndPoint(IPAddress.Parse("127.0.0.2"), first.Port)));
            Assert.Equal(IPAddress.Loopback, processor.Destination.Address);

            UdpKeepAliveTimer timer = new UdpKeepAliveTimer(util, 20, 300);
            Stopwatch watch = Stopwatch.StartNew();
            timer.execute();
            Assert.True(timer.isStopped());
            Assert.True(watch.ElapsedMilliseconds >= 300);
            pool.stop();
        }

        [Fact]
        public void UnansweredTargetIsNotStartedAndStopsRemoveOnlyItsOwnSessions()
        {
            using UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            TargetUDPImpl unanswered = Target(1, false, "77", Socket(), (IPEndPoint)silent.Client.LocalEndPoint);
            unanswered.start();
            Thread.Sleep(700);
            Assert.False(unanswered.isStarted());
            Assert.True(unanswered.isStopped());
            unanswered.stopByMonitoringThread();

            Session own = new Session(Guid.NewGuid().ToString()) { RemoteControlTaskId = "77" };
            Session other = new Session(Guid.NewGuid().ToString()) { RemoteControlTaskId = "78" };
            SessionManager.Instance.putSession(own);
            SessionManager.Instance.putSession(other);
            TargetUDPImpl target = Target(1, false, "77", Socket(), (IPEndPoint)silent.Client.LocalEndPoint);
            target.start();
            target.stop();
            Helpers.WaitUntil(() => !SessionManager.Instance.sessionExists(own.SessionUUID));
            Assert.True(SessionManager.Instance.sessionExists(other.SessionUUID));
            SessionManager.Instance.removeSession(other);
        }
    }
}
