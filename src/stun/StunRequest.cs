using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using com.branovik.agent.module.tunnel_common.util;

namespace tunnel_target.src.net.tunnel.stun
{
    /// <summary>
    /// Learns the public endpoint of a UDP socket with a STUN binding request (RFC 5389), sent from
    /// that socket to each "host:port" of a list (separated by ',', ';' or spaces) in turn.
    /// </summary>
    public class StunRequest
    {
        private const int TIME_TO_WAIT = 2000;
        private const int MAGIC_COOKIE = 0x2112A442;
        private const int BINDING_REQUEST = 0x0001;
        private const int BINDING_RESPONSE = 0x0101;
        private const int MAPPED_ADDRESS = 0x0001;
        private const int XOR_MAPPED_ADDRESS = 0x0020;

        private readonly TunnelLogger logger;
        private readonly UdpClient client;
        private readonly string stunAddresses;

        public StunRequest(TunnelLogger logger, UdpClient client, string stunAddresses)
        {
            this.logger = logger;
            this.client = client;
            this.stunAddresses = stunAddresses;
        }

        /// <summary>
        /// The mapped endpoint of the first server that answers, or null when none answers in time.
        /// </summary>
        public IPEndPoint getPublicIpAndPoint()
        {
            int oldTimeout = client.Client.ReceiveTimeout;
            try
            {
                client.Client.ReceiveTimeout = TIME_TO_WAIT;
                foreach (string address in (stunAddresses ?? "").Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        IPEndPoint mapped = request(address);
                        if (mapped != null)
                            return mapped;
                    }
                    catch (Exception e)
                    {
                        logger.Info("STUN request to " + address + " failed: " + e.Message);
                    }
                }
            }
            finally
            {
                client.Client.ReceiveTimeout = oldTimeout;
            }
            return null;
        }

        private IPEndPoint request(string address)
        {
            int separator = address.LastIndexOf(':');
            IPAddress[] hosts = Dns.GetHostAddresses(address.Substring(0, separator));
            IPEndPoint server = new IPEndPoint(Array.Find(hosts, h => h.AddressFamily == AddressFamily.InterNetwork), int.Parse(address.Substring(separator + 1)));

            byte[] message = new byte[20];
            writeShort(message, 0, BINDING_REQUEST);
            writeInt(message, 4, MAGIC_COOKIE);
            RandomNumberGenerator.Fill(new Span<byte>(message, 8, 12));
            client.Send(message, message.Length, server);

            DateTime end = DateTime.UtcNow.AddMilliseconds(TIME_TO_WAIT);
            while (DateTime.UtcNow < end)
            {
                IPEndPoint from = null;
                byte[] answer = client.Receive(ref from);
                if (answer.Length >= 20 && readShort(answer, 0) == BINDING_RESPONSE
                    && new ReadOnlySpan<byte>(answer, 4, 16).SequenceEqual(new ReadOnlySpan<byte>(message, 4, 16)))
                    return mappedAddress(answer);
            }
            return null;
        }

        /// <summary>
        /// XOR-MAPPED-ADDRESS, else MAPPED-ADDRESS, of an IPv4 binding response.
        /// </summary>
        private static IPEndPoint mappedAddress(byte[] answer)
        {
            IPEndPoint mapped = null;
            int end = Math.Min(answer.Length, 20 + readShort(answer, 2));
            for (int offset = 20; offset + 4 <= end;)
            {
                int type = readShort(answer, offset);
                int length = readShort(answer, offset + 2);
                int value = offset + 4;
                if ((type == XOR_MAPPED_ADDRESS || type == MAPPED_ADDRESS) && length >= 8 && answer[value + 1] == 1)
                {
                    int port = readShort(answer, value + 2);
                    int ip = readInt(answer, value + 4);
                    if (type == XOR_MAPPED_ADDRESS)
                    {
                        port ^= MAGIC_COOKIE >> 16;
                        ip ^= MAGIC_COOKIE;
                    }
                    IPEndPoint endPoint = new IPEndPoint(new IPAddress(new byte[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip }), port);
                    if (type == XOR_MAPPED_ADDRESS)
                        return endPoint;
                    mapped = endPoint;
                }
                offset = value + ((length + 3) & ~3);
            }
            return mapped;
        }

        private static int readShort(byte[] data, int offset)
        {
            return (data[offset] << 8) | data[offset + 1];
        }

        private static int readInt(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        private static void writeShort(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }

        private static void writeInt(byte[] data, int offset, int value)
        {
            writeShort(data, offset, value >> 16);
            writeShort(data, offset + 2, value);
        }
    }
}
