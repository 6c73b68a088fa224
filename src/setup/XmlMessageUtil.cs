using com.branovik.agent.module.tunnel_common.udp;
using com.branovik.agent.module.tunnel_common.util;
using System;


namespace com.branovik.agent.module.tunnel_target.setup
{
    /// <summary>
    /// This parses XML message.
    /// </summary>
    public class XmlMessageUtil
    {
        private ITunnelXMLParser parser;


        public XmlMessageUtil(TunnelLogger IN_logger)
        {
            try
            {
                parser = new XMLDocumentParser(IN_logger);
            }
            catch (System.Exception e)
            {
                throw e;
            }
        }


        public virtual void addUDPInfo(string publicEndPoint, string privateEndPoint, string encryptionKey)
        {
            parser.addUDPInfo(publicEndPoint, privateEndPoint, encryptionKey);

        }

        public virtual void addActiveTunnelsStatus(bool UDPstatus, bool SSHstatus, bool HTTPSstatus)
        {
            parser.addActiveTunnelsStatus(UDPstatus, SSHstatus, HTTPSstatus);

        }

        public void addHttpInfo(string clientUUID, string targetUUID)
        {
            parser.addHttpInfo(clientUUID, targetUUID);
        }


        public virtual void parseMessage(string message)
        { 
            parser.parseMessage(message);
        }

        public virtual string Message
        {
            get
            {
                return parser.Message;
            }
        }

        public virtual HttpInfo HttpInfo
        {
            get
            {
                return parser.HttpInfo;
            }
        }

        public virtual ActiveTunnels ActiveTunnelsOnTheUISide
        {
            get
            {
                return parser.ActiveTunnelsOnTheUISide;
            }
        }

        public virtual UDPExchangeInfo UDPExchangeInfo
        {
            get
            {
                return parser.UDPExchangeInfo;
            }
        }

    }
}
