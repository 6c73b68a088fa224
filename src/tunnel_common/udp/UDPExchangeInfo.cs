using System.Collections;
using System.Net;

namespace com.branovik.agent.module.tunnel_common.udp
{
    /// <summary>
    /// The UDP part of an offer or answer. The public endpoint is "ip:port"; the private one is
    /// "ipANDip...:port", one address per ip. A part that is missing stays null.
    /// </summary>
    public class UDPExchangeInfo
    {
        public UDPExchangeInfo(string publicEndPoint, string privateEndPoint, string encryptionKey)
        {
            EncryptionKey = encryptionKey;
            PublicUdpAddresses = parse(publicEndPoint);
            PrivateUdpAddresses = parse(privateEndPoint);
        }

        public string EncryptionKey { get; private set; }

        public ArrayList PublicUdpAddresses { get; private set; }

        public ArrayList PrivateUdpAddresses { get; private set; }

        private static ArrayList parse(string endPoint)
        {
            if (endPoint == null)
                return null;
            int separator = endPoint.LastIndexOf(':');
            int port = int.Parse(endPoint.Substring(separator + 1));
            ArrayList addresses = new ArrayList();
            foreach (string ip in endPoint.Substring(0, separator).Split("AND"))
                addresses.Add(new IPEndPoint(IPAddress.Parse(ip), port));
            return addresses;
        }
    }
}
