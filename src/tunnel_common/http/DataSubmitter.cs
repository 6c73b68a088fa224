using System;
using System.Collections.Generic;
using System.Net.Http;
using com.branovik.agent.module.tunnel_common.interfaces;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.session;

namespace com.branovik.agent.module.tunnel_common.http
{
    /// <summary>
    /// One call of the relay server: an HTTP POST of one packet to SERVER_URL, with the target and
    /// client UUIDs in the TARGET_UUID and CLIENT_UUID headers. State is IN_PROGRESS until the call
    /// ends, then COMPLETE or FAILED, and the registered observers are told.
    /// </summary>
    public abstract class DataSubmitter
    {
        public const int COMPLETE = 0;
        public const int FAILED = 1;
        public const int IN_PROGRESS = 2;

        public const string TARGET_UUID_HEADER = "TARGET_UUID";
        public const string CLIENT_UUID_HEADER = "CLIENT_UUID";

        private static readonly HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };

        private readonly List<IObserver> observers = new List<IObserver>();

        public int State { get; protected set; } = IN_PROGRESS;

        public HttpResponseWrapper HttpResponse { get; protected set; }

        public void register1(IObserver observer)
        {
            observers.Add(observer);
        }

        protected void notifyObservers()
        {
            foreach (IObserver observer in observers)
                observer.update();
        }

        /// <summary>
        /// Throws HttpRequestException (or TaskCanceledException on time-out) when the server
        /// cannot be reached.
        /// </summary>
        protected static HttpResponseWrapper post(TunnelProperties properties, TunnelData tunnelData)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, properties.ServerUrl);
            request.Headers.Add(TARGET_UUID_HEADER, properties.getTARGET_UUID());
            request.Headers.Add(CLIENT_UUID_HEADER, properties.getCLIENT_UUID());
            request.Content = new ByteArrayContent(tunnelData.toBytes());
            using (HttpResponseMessage response = client.Send(request))
            {
                byte[] body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                return new HttpResponseWrapper(response.StatusCode, body);
            }
        }
    }
}
