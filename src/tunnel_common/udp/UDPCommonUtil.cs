using System;
using System.Net;
using com.branovik.agent.module.tunnel_common.encryption;
using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.util;

namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// The UDP side of a tunnel end, the same at both ends: receiving, the handshake and keep-alive
    /// (control packets, sent plain), encrypted data and, with acking on, ACKs and resending.
    /// A HANDSHAKE's sequence tells a request (0), which is answered, from an answer (1).
    /// </summary>
    public class UDPCommonUtil
    {
        public const int HANDSHAKE_REQUEST = 0;
        public const int HANDSHAKE_ANSWER = 1;
        /// <summary>
        /// How many sent packets may wait for their ACK before AckByteReceiver stops reading.
        /// </summary>
        public const int MAX_UNACKED_PACKETS = 64;

        private static TunnelLogger logger = new TunnelLogger(log4net.LogManager.GetLogger(typeof(UDPCommonUtil)));

        private readonly UDPSocket udpSocket;
        private readonly ThreadPool threadPool;
        private readonly UDPHandShakeAddresses handShakeAddresses;
        private readonly TunnelDataEncryptor encryptor;
        private readonly EncryptionType encryptionType;
        private readonly AckManager ackManager;
        private UDPReceiver receiver;
        private UDPHandShakePacketProcessor handShakePacketProcessor;

        public UDPCommonUtil(UDPSocket udpSocket, ThreadPool threadPool, UDPHandShakeAddresses handShakeAddresses,
            TunnelDataEncryptor encryptor, EncryptionType encryptionType)
        {
            this.udpSocket = udpSocket;
            this.threadPool = threadPool;
            this.handShakeAddresses = handShakeAddresses;
            this.encryptor = encryptor;
            this.encryptionType = encryptionType;
            ackManager = new AckManager(this);
        }

        public bool isAckingEnabled { get; set; }

        public UDPReceiver getUDPReceiver
        {
            get { return receiver; }
        }

        public UDPHandShakePacketProcessor getUDPHandShakePacketProcessor
        {
            get { return handShakePacketProcessor; }
        }

        public AckManager getAckManager
        {
            get { return ackManager; }
        }

        internal ThreadPool ThreadPool
        {
            get { return threadPool; }
        }

        /// <summary>
        /// Starts receiving: each datagram goes to target.processResponse. With acking on, the
        /// resending of unacknowledged packets starts too.
        /// </summary>
        public void startUDPSocket(IImplCommon target)
        {
            receiver = new UDPReceiver(udpSocket.GetClient(), target);
            threadPool.addCommand(receiver);
            if (isAckingEnabled)
                threadPool.addCommand(ackManager);
        }

        public void startSendingHandShakePackets()
        {
            handShakePacketProcessor = new UDPHandShakePacketProcessor(this, handShakeAddresses);
            threadPool.addCommand(handShakePacketProcessor);
        }

        public bool isControlPacket(int method)
        {
            return method == TunnelData.METHOD_HANDSHAKE || method == TunnelData.METHOD_KEEPALIVE;
        }

        public void processControlPacket(int method, SupportClass.PacketSupport packet)
        {
            UDPHandShakePacketProcessor processor = handShakePacketProcessor;
            if (processor == null)
                return;
            TunnelData tunnelData = new UDPDatagramPacketUtil().getTunnelDataFromUDPPacket(packet, logger);
            if (method == TunnelData.METHOD_HANDSHAKE)
                processor.handShakeReceived(tunnelData.Sequence == HANDSHAKE_REQUEST, packet.Address);
            else
                processor.keepAliveReceived();
        }

        /// <summary>
        /// An ACK settles the packet it names; with acking on, any other data packet is answered by
        /// an ACK with its session and sequence.
        /// </summary>
        public void processDeliveredPacketForAcking(TunnelData tunnelData)
        {
            if (tunnelData.Method == TunnelData.METHOD_ACK)
                ackManager.acknowledge(tunnelData);
            else if (isAckingEnabled)
                sendDataEncrypted(new TunnelData(TunnelData.METHOD_ACK, tunnelData.Sequence, tunnelData.CompleteSessionUUID, null));
        }

        public void checkForJumpedPort(SupportClass.PacketSupport packet)
        {
            if (handShakePacketProcessor != null)
                handShakePacketProcessor.checkForJumpedPort(packet.Address);
        }

        /// <summary>
        /// Sends a copy of the packet with its buffer encrypted to the endpoint that answered the
        /// handshake. With acking on, a packet other than an ACK is kept until its ACK arrives.
        /// </summary>
        public void sendDataEncrypted(TunnelData tunnelData)
        {
            TunnelData encrypted = new TunnelData(tunnelData.Method, tunnelData.Sequence, tunnelData.CompleteSessionUUID, tunnelData.Buffer);
            encryptor.encryptMessage(encrypted, encryptionType);
            byte[] bytes = encrypted.toBytes();
            if (isAckingEnabled && tunnelData.Method != TunnelData.METHOD_ACK)
                ackManager.getSentPacketsMonitor().add(AckManager.key(tunnelData), bytes);
            send(bytes);
        }

        /// <summary>
        /// Sends bytes to the handshake's endpoint; throws while the handshake has not completed.
        /// </summary>
        internal void send(byte[] bytes)
        {
            UDPHandShakePacketProcessor processor = handShakePacketProcessor;
            if (processor == null || !processor.isActive)
                throw new InvalidOperationException("The UDP handshake has not completed");
            send(bytes, processor.Destination);
        }

        internal void sendControlPacket(int method, int sequence, IPEndPoint destination)
        {
            send(new TunnelData(method, sequence, null, null).toBytes(), destination);
        }

        private void send(byte[] bytes, IPEndPoint destination)
        {
            udpSocket.getUDPSocket().Send(bytes, bytes.Length, destination);
        }
    }
}
