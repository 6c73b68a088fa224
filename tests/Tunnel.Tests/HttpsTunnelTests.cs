using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using com.branovik.agent.module.tunnel_common.http;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_target.https;
using RemoteSideStub;
using Xunit;

namespace Tunnel.Tests
{
    public class HttpsTunnelTests
    {
        private static TunnelProperties Properties(int serverPort, int applicationPort)
        {
            TunnelProperties properties = new TunnelProperties();
            properties.ServerUrl = "http://127.0.0.1:" + serverPort + "/tunnel";
            properties.TargetHost = "127.0.0.1";
            properties.TargetPort = applicationPort;
            properties.setTARGET_UUID("target-" + Guid.NewGuid());
            properties.setCLIENT_UUID("client-1");
            return properties;
        }

        private static int SessionsOf(TunnelProperties properties) =>
            SessionManager.Instance.SessionList.Count(s => s.Handler != null && ((com.branovik.agent.module.tunnel_common.interfaces.IImplCommon)s.Handler).PropertiesLoader == properties);

        [Fact]
        public void BytesGoThereAndBackOnTwoSessionsAtOnce()
        {
            using EchoApplication application = new EchoApplication();
            RemoteSide relay = new RemoteSide();
            relay.startHttps(0, 0);
            TargetHttps target = new TargetHttps(Properties(relay.RelayPort, application.Port));
            target.start();
            Helpers.WaitUntil(target.isStarted);

            using TcpClient first = new TcpClient("127.0.0.1", relay.ViewerPort);
            using TcpClient second = new TcpClient("127.0.0.1", relay.ViewerPort);
            Assert.Equal("one", Helpers.RoundTrip(first.GetStream(), "one"));
            Assert.Equal("two", Helpers.RoundTrip(second.GetStream(), "two"));
            Assert.Equal("three", Helpers.RoundTrip(first.GetStream(), "three"));
            target.stop();
            Assert.True(target.isStopped());
        }

        [Fact]
        public void OpenConnectsCloseFromServerClosesAndCloseAllSessionsEndsEverySession()
        {
            using EchoApplication application = new EchoApplication();
            RemoteSide relay = new RemoteSide();
            relay.startHttps(0, 0);
            TunnelProperties properties = Properties(relay.RelayPort, application.Port);
            TargetHttps target = new TargetHttps(properties);
            target.start();
            Helpers.WaitUntil(target.isStarted);

            TcpClient viewer = new TcpClient("127.0.0.1", relay.ViewerPort);
            Helpers.WaitUntil(() => application.Connections.Count == 1);
            viewer.Close();
            Helpers.WaitUntil(() => application.Connections[0].Closed);
            Helpers.WaitUntil(() => SessionsOf(properties) == 0);

            using TcpClient a = new TcpClient("127.0.0.1", relay.ViewerPort);
            using TcpClient b = new TcpClient("127.0.0.1", relay.ViewerPort);
            Helpers.WaitUntil(() => application.Connections.Count == 3 && SessionsOf(properties) == 2);
            byte[] closeAll = new TunnelData(TunnelData.CLOSE_ALL_SESSIONS, 0, "all", null).toBytes();
            target.processResponse(new HttpResponseWrapper(HttpStatusCode.OK, closeAll));
            Helpers.WaitUntil(() => application.Connections.All(c => c.Closed) && SessionsOf(properties) == 0);
            target.stop();
        }

        /// <summary>
        /// A server on a port that answers every call with the given status and packet.
        /// </summary>
        private static TcpListener FakeServer(int port, string status, TunnelData reply, Action onCall)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        using TcpClient client = listener.AcceptTcpClient();
                        NetworkStream stream = client.GetStream();
                        string head = "";
                        while (!head.EndsWith("\r\n\r\n")) head += (char)stream.ReadByte();
                        int length = int.Parse(head.Split("\r\n").First(l => l.StartsWith("Content-Length:")).Substring(15));
                        for (int i = 0; i < length; i++) stream.ReadByte();
                        onCall();
                        byte[] header = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\n\r\n");
                        stream.Write(header.Concat(reply.toBytes()).ToArray());
                    }
                }
                catch (Exception) { }
            });
            return listener;
        }

        [Fact]
        public void RegistrationRulesOnTheServersReply()
        {
            int calls = 0;
            int port = Helpers.FreePort();
            TargetHttps unregistered = new TargetHttps(Properties(port, 1));
            TcpListener keepAliveServer = FakeServer(port, "200 OK", new TunnelData(TunnelData.KEEPALIVE, 0, null, null), () => calls++);
            unregistered.start();
            Helpers.WaitUntil(() => calls == 1);
            Thread.Sleep(300);
            Assert.False(unregistered.isStarted());
            Assert.False(unregistered.isStopped());
            keepAliveServer.Stop();
            unregistered.stop();

            port = Helpers.FreePort();
            TargetHttps refused = new TargetHttps(Properties(port, 1));
            TcpListener refusingServer = FakeServer(port, "403 Forbidden", new TunnelData(TunnelData.REGISTER_RESPONSE, 0, null, null), () => { });
            refused.start();
            Helpers.WaitUntil(refused.isStopped);
            Assert.False(refused.isStarted());
            refusingServer.Stop();
        }

        [Fact]
        public void ACallThatCannotReachTheServerIsTriedAgain()
        {
            int port = Helpers.FreePort();
            TargetHttps target = new TargetHttps(Properties(port, 1));
            target.start();
            Thread.Sleep(1500);
            Assert.False(target.isStarted());
            TcpListener server = FakeServer(port, "200 OK", new TunnelData(TunnelData.REGISTER_RESPONSE, 0, null, null), () => { });
            Helpers.WaitUntil(target.isStarted);
            target.stop();
            server.Stop();
        }

        [Fact]
        public void ResponseIsTheOkHeaderFollowedByThePacket()
        {
            TunnelData packet = new TunnelData(TunnelData.SEND, 5, "s", new sbyte[] { 1, 2 });
            sbyte[] bytes = new Response(packet).toByteArray();
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n");
            Assert.Equal(header.Concat(packet.toBytes()).Select(b => (sbyte)b), bytes);
        }
    }
}
