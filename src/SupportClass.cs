using System.Net;
using System.Net.Sockets;

/// <summary>
/// Helpers kept from the Java-to-C# conversion: byte/sbyte conversions and the UDP socket and
/// datagram types the tunnel code uses.
/// </summary>
public class SupportClass
{
    /// <summary>
    /// One byte per character (the low eight bits), as Java's String.getBytes did for ASCII text.
    /// </summary>
    public static byte[] ToByteArray(string sourceString)
    {
        byte[] bytes = new byte[sourceString.Length];
        for (int i = 0; i < sourceString.Length; i++)
            bytes[i] = (byte)sourceString[i];
        return bytes;
    }

    public static sbyte[] ToSByteArray(byte[] byteArray)
    {
        sbyte[] sbytes = new sbyte[byteArray.Length];
        System.Buffer.BlockCopy(byteArray, 0, sbytes, 0, byteArray.Length);
        return sbytes;
    }

    /// <summary>
    /// A UDP socket bound to the given local port on every IPv4 address (0 lets the system choose).
    /// </summary>
    public class UdpClientSupport : UdpClient
    {
        public UdpClientSupport(int port) : base(port)
        {
        }

        public int Port
        {
            get { return ((IPEndPoint)Client.LocalEndPoint).Port; }
        }
    }

    /// <summary>
    /// One received datagram and the endpoint it came from.
    /// </summary>
    public class PacketSupport
    {
        public PacketSupport(byte[] data, IPEndPoint address)
        {
            Data = data;
            Address = address;
        }

        public byte[] Data { get; private set; }

        public IPEndPoint Address { get; private set; }
    }
}
