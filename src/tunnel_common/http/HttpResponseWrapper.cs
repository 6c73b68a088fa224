using System.Collections;
using System.Net;
using com.branovik.agent.module.tunnel_common.session;

namespace com.branovik.agent.module.tunnel_common.http
{
    /// <summary>
    /// A reply of the relay server: its status code and the packets of its body.
    /// </summary>
    public class HttpResponseWrapper
    {
        public HttpResponseWrapper(HttpStatusCode statusCode, byte[] body)
        {
            StatusCode = statusCode;
            TunnelDataList = TunnelData.readAll(body, 0, body.Length);
        }

        public HttpStatusCode StatusCode { get; private set; }

        public ArrayList TunnelDataList { get; private set; }

        /// <summary>
        /// The first packet; IOException when the body held none.
        /// </summary>
        public TunnelData FirstTunnelData
        {
            get
            {
                if (TunnelDataList.Count == 0)
                    throw new System.IO.IOException("The response holds no tunnel data");
                return (TunnelData)TunnelDataList[0];
            }
        }
    }
}
