using com.branovik.agent.module.tunnel_common.udp;
using System;

namespace com.branovik.agent.module.tunnel_target.setup
{
  /// <summary>
  /// Builds the outgoing offer through the add methods. Exposes the parts of a parsed answer
  /// through the properties, each of which may be null if it was missing.
  /// </summary>
  public interface ITunnelXMLParser
    {
        String Message { get;  }

        HttpInfo HttpInfo { get;  }

        ActiveTunnels ActiveTunnelsOnTheUISide { get;}

        UDPExchangeInfo UDPExchangeInfo { get;}

        void parseMessage(String message);


        void addActiveTunnelsStatus(bool UDPstatus, bool SSHstatus, bool HTTPSstatus);

        void addUDPInfo(String publicEndPoint, String privateEndPoint, String encryptionKey);

        void addHttpInfo(String clientUUID, String targetUUID);

    }
}
