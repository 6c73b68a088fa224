namespace com.branovik.agent.module.tunnel_target.https
{
    using TunnelData = com.branovik.agent.module.tunnel_common.session.TunnelData;

    using SupportClass = SupportClass;

    public sealed class Response
    {
        public TunnelData TunnelData
        {
            get { return tunnelData; }
        }

        private TunnelData tunnelData;

        public static bool encryptData = false;

        public Response(TunnelData IN_tunnelData)
        {
            if (IN_tunnelData == null)
                throw new System.Exception("Argument can not be null TunnelData");

            tunnelData = IN_tunnelData;
        }

        public sbyte[] toByteArray()
        {
            sbyte[] body = null;

            body = tunnelData.toByteArray();

            // The minimal HTTP/1.0 200 header ends with an empty line, so the serialized tunnel
            // data follows directly as the response body.
            sbyte[] header = SupportClass.ToSByteArray(SupportClass.ToByteArray("HTTP/1.0 200 OK\r\n\r\n"));

            // Example: a 19-byte header and a 100-byte body give a 119-byte array with the body
            // starting at index 19.
            sbyte[] response = new sbyte[header.Length + body.Length];

            System.Array.Copy(header, 0, response, 0, header.Length);
            System.Array.Copy(body, 0, response, header.Length, body.Length);

            return response;
        }
    }
}
