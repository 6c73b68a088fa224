using System.Collections;
using System.IO;
using System.Text;

namespace com.branovik.agent.module.tunnel_common.session
{
    /// <summary>
    /// One tunnel packet. As bytes (big-endian): method (4), sequence (4), session id length (4,
    /// -1 for none) and its UTF-8 bytes, buffer length (4) and the buffer. A body or datagram holds
    /// one or more such records back to back.
    /// </summary>
    public class TunnelData
    {
        public const int OPEN = 1;
        public const int SEND = 2;
        public const int CLOSE = 3;
        public const int KEEPALIVE = 4;
        public const int CLOSE_ALL_SESSIONS = 5;
        public const int ACK = 6;
        public const int REGISTER_RESPONSE = 7;
        public const int HANDSHAKE = 8;
        public const int REGISTER = 9;
        public const int POLL = 10;

        public const int METHOD_OPEN = OPEN;
        public const int METHOD_SEND = SEND;
        public const int METHOD_CLOSE = CLOSE;
        public const int METHOD_KEEPALIVE = KEEPALIVE;
        public const int METHOD_ACK = ACK;
        public const int METHOD_HANDSHAKE = HANDSHAKE;

        private static readonly string[] methodNames = { "UNKNOWN", "OPEN", "SEND", "CLOSE", "KEEPALIVE",
            "CLOSE_ALL_SESSIONS", "ACK", "REGISTER_RESPONSE", "HANDSHAKE", "REGISTER", "POLL" };

        public TunnelData(int method, int sequence, string completeSessionUUID, sbyte[] buffer)
        {
            Method = method;
            Sequence = sequence;
            CompleteSessionUUID = completeSessionUUID;
            Buffer = buffer ?? new sbyte[0];
        }

        public int Method { get; set; }

        public int Sequence { get; set; }

        public string CompleteSessionUUID { get; set; }

        public sbyte[] Buffer { get; set; }

        public string GetMethodNameToString()
        {
            return Method > 0 && Method < methodNames.Length ? methodNames[Method] : "UNKNOWN(" + Method + ")";
        }

        public sbyte[] toByteArray()
        {
            return SupportClass.ToSByteArray(toBytes());
        }

        public byte[] toBytes()
        {
            MemoryStream stream = new MemoryStream();
            writeInt(stream, Method);
            writeInt(stream, Sequence);
            if (CompleteSessionUUID == null)
            {
                writeInt(stream, -1);
            }
            else
            {
                byte[] uuid = Encoding.UTF8.GetBytes(CompleteSessionUUID);
                writeInt(stream, uuid.Length);
                stream.Write(uuid, 0, uuid.Length);
            }
            writeInt(stream, Buffer.Length);
            byte[] buffer = new byte[Buffer.Length];
            System.Buffer.BlockCopy(Buffer, 0, buffer, 0, Buffer.Length);
            stream.Write(buffer, 0, buffer.Length);
            return stream.ToArray();
        }

        /// <summary>
        /// Every record of data[offset .. offset+count), in order. Throws IOException when a record
        /// is cut short or a length is impossible.
        /// </summary>
        public static ArrayList readAll(byte[] data, int offset, int count)
        {
            ArrayList list = new ArrayList();
            int end = offset + count;
            while (offset < end)
            {
                int method = readInt(data, ref offset, end);
                int sequence = readInt(data, ref offset, end);
                int uuidLength = readInt(data, ref offset, end);
                string uuid = null;
                if (uuidLength >= 0)
                {
                    checkLength(uuidLength, offset, end);
                    uuid = Encoding.UTF8.GetString(data, offset, uuidLength);
                    offset += uuidLength;
                }
                int bufferLength = readInt(data, ref offset, end);
                checkLength(bufferLength, offset, end);
                sbyte[] buffer = new sbyte[bufferLength];
                System.Buffer.BlockCopy(data, offset, buffer, 0, bufferLength);
                offset += bufferLength;
                list.Add(new TunnelData(method, sequence, uuid, buffer));
            }
            return list;
        }

        private static void checkLength(int length, int offset, int end)
        {
            if (length < 0 || length > end - offset)
                throw new IOException("Tunnel data record is cut short");
        }

        private static int readInt(byte[] data, ref int offset, int end)
        {
            checkLength(4, offset, end);
            int value = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
            offset += 4;
            return value;
        }

        private static void writeInt(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 24));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }
    }
}
