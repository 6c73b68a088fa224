using System;
using System.Xml;
using com.branovik.agent.module.tunnel_common.udp;
using com.branovik.agent.module.tunnel_common.util;

namespace com.branovik.agent.module.tunnel_target.setup
{
    /// <summary>
    /// The offer and the answer share one schema:
    /// &lt;TunnelMessage&gt;
    ///   &lt;ActiveTunnels UDP="true" SSH="false" HTTPS="true"/&gt;
    ///   &lt;UDPInfo PublicEndPoint="ip:port" PrivateEndPoint="ipANDip:port" EncryptionKey="..."/&gt;
    ///   &lt;HttpInfo ClientUUID="..." TargetUUID="..."/&gt;
    /// &lt;/TunnelMessage&gt;
    /// Every part is optional; parseMessage leaves a missing one null.
    /// </summary>
    public class XMLDocumentParser : ITunnelXMLParser
    {
        private const string ROOT = "TunnelMessage";

        private readonly TunnelLogger logger;
        private readonly XmlDocument document = new XmlDocument();

        public XMLDocumentParser(TunnelLogger logger)
        {
            this.logger = logger;
            document.AppendChild(document.CreateElement(ROOT));
        }

        public String Message
        {
            get { return document.OuterXml; }
        }

        public HttpInfo HttpInfo { get; private set; }

        public ActiveTunnels ActiveTunnelsOnTheUISide { get; private set; }

        public UDPExchangeInfo UDPExchangeInfo { get; private set; }

        public void parseMessage(String message)
        {
            XmlDocument answer = new XmlDocument();
            answer.LoadXml(message);
            if (answer.DocumentElement.Name != ROOT)
                throw new XmlException("Expected a " + ROOT + " message, got " + answer.DocumentElement.Name);

            XmlElement tunnels = answer.DocumentElement["ActiveTunnels"];
            if (tunnels != null)
            {
                ActiveTunnels activeTunnels = new ActiveTunnels();
                activeTunnels.setUDPavailability = flag(tunnels, "UDP");
                activeTunnels.setSSHavailability = flag(tunnels, "SSH");
                activeTunnels.setHTTPSavailability = flag(tunnels, "HTTPS");
                ActiveTunnelsOnTheUISide = activeTunnels;
            }
            XmlElement udp = answer.DocumentElement["UDPInfo"];
            if (udp != null)
                UDPExchangeInfo = new UDPExchangeInfo(attribute(udp, "PublicEndPoint"), attribute(udp, "PrivateEndPoint"), attribute(udp, "EncryptionKey"));
            XmlElement http = answer.DocumentElement["HttpInfo"];
            if (http != null)
                HttpInfo = new HttpInfo(attribute(http, "ClientUUID"), attribute(http, "TargetUUID"));
            logger.Debug("Parsed tunnel message: " + message);
        }

        public void addActiveTunnelsStatus(bool UDPstatus, bool SSHstatus, bool HTTPSstatus)
        {
            add("ActiveTunnels", "UDP", UDPstatus.ToString().ToLower(), "SSH", SSHstatus.ToString().ToLower(), "HTTPS", HTTPSstatus.ToString().ToLower());
        }

        public void addUDPInfo(String publicEndPoint, String privateEndPoint, String encryptionKey)
        {
            add("UDPInfo", "PublicEndPoint", publicEndPoint, "PrivateEndPoint", privateEndPoint, "EncryptionKey", encryptionKey);
        }

        public void addHttpInfo(String clientUUID, String targetUUID)
        {
            add("HttpInfo", "ClientUUID", clientUUID, "TargetUUID", targetUUID);
        }

        private void add(string name, params string[] attributes)
        {
            XmlElement element = document.CreateElement(name);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                if (attributes[i + 1] != null)
                    element.SetAttribute(attributes[i], attributes[i + 1]);
            }
            document.DocumentElement.AppendChild(element);
        }

        private static bool flag(XmlElement element, string name)
        {
            return "true".Equals(element.GetAttribute(name), StringComparison.OrdinalIgnoreCase);
        }

        private static string attribute(XmlElement element, string name)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }
    }
}
