using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.session;
using com.branovik.agent.module.tunnel_common.util;
using com.branovik.agent.module.tunnel_target.setup;
using RemoteSideStub;
using Xunit;

namespace Tunnel.Tests
{
    /// <summary>
    /// The STUN server of the tests: Debian's coturn, STUN only, on a free loopback port.
    /// </summary>
    public sealed class Coturn : IDisposable
    {
        private readonly Process process;
        public readonly string Address;

        public Coturn()
        {
            int port = Helpers.FreePort();
            Address = "127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("turnserver", "-S -L 127.0.0.1 -p " + port + " --no-cli --no-tls --no-dtls --log-file stdout")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            process.OutputDataReceived += (sender, line) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Thread.Sleep(1000);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    public class TunnelSetupTests : IClassFixture<Coturn>
    {
        private readonly Coturn coturn;

        public TunnelSetupTests(Coturn coturn)
        {
            this.coturn = coturn;
        }

        private static XMLDocumentParser Parsed(string message)
        {
            XMLDocumentParser parser = new XMLDocumentParser(new TunnelLogger(log4net.LogManager.GetLogger(typeof(TunnelSetupTests))));
            parser.parseMessage(message);
            return parser;
        }

        private static string Answer(bool udp, bool https, string publicEndPoint, string privateEndPoint) =>
            "<TunnelMessage><ActiveTunnels UDP=\"" + udp.ToString().ToLower() + "\" SSH=\"false\" HTTPS=\"" + https.ToString().ToLower() + "\"/>"
            + (publicEndPoint == null ? "" : "<UDPInfo PublicEndPoint=\"" + publicEndPoint + "\" PrivateEndPoint=\"" + privateEndPoint + "\" EncryptionKey=\"k\"/>")
            + "<HttpInfo ClientUUID=\"client-9\" TargetUUID=\"target-9\"/></TunnelMessage>";

        [Fact]
        public void OfferCarriesTheEndpointCoturnMappedAndAFreshKey()
        {
            TunnelSetup setup = new TunnelSetup();
            XMLDocumentParser offer = Parsed(setup.Message(coturn.Address, "127.0.0.1"));

            IPEndPoint mapped = (IPEndPoint)offer.UDPExchangeInfo.PublicUdpAddresses[0];
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, setup.UdpSocket.getUDPSocket().Port), mapped);
            Assert.Matches("^[0-9A-F]{64}$", offer.UDPExchangeInfo.EncryptionKey);
            Assert.True(offer.ActiveTunnelsOnTheUISide.isUDPAvailable);
            Assert.True(offer.ActiveTunnelsOnTheUISide.isHTTPSAvailable);
        }

        [Fact]
        public void ProcessMessageStartsTheHttpsTunnelOfTheAnswer()
        {
            RemoteSide relay = new RemoteSide();
            relay.startHttps(0, 0);
            TunnelProperties properties = new TunnelProperties();
            properties.ServerUrl = "http://127.0.0.1:" + relay.RelayPort + "/tunnel";
            TunnelSetup setup = new TunnelSetup();

            setup.processMessage(Answer(false, true, null, null), properties);

            Helpers.WaitUntil(setup.isHTTPStarted);
            Assert.Equal("target-9", properties.getTARGET_UUID());
            Assert.Equal("client-9", properties.getCLIENT_UUID());
            Assert.Null(setup.TargetUDP);
            setup.stopHTTPunnel();
        }

        [Fact]
        public void ParsingAnAnswerLeavesItsMissingPartsNull()
        {
            XMLDocumentParser tunnelsOnly = Parsed("<TunnelMessage><ActiveTunnels UDP=\"true\"/></TunnelMessage>");
            Assert.True(tunnelsOnly.ActiveTunnelsOnTheUISide.isUDPAvailable);
            Assert.False(tunnelsOnly.ActiveTunnelsOnTheUISide.isHTTPSAvailable);
            Assert.Null(tunnelsOnly.UDPExchangeInfo);
            Assert.Null(tunnelsOnly.HttpInfo);

            XMLDocumentParser partial = Parsed("<TunnelMessage><UDPInfo PrivateEndPoint=\"10.0.0.1AND10.0.0.2:5000\"/><HttpInfo ClientUUID=\"c\"/></TunnelMessage>");
            Assert.Null(partial.ActiveTunnelsOnTheUISide);
            Assert.Null(partial.UDPExchangeInfo.PublicUdpAddresses);
            Assert.Null(partial.UDPExchangeInfo.EncryptionKey);
            Assert.Equal(new[] { new IPEndPoint(IPAddress.Parse("10.0.0.1"), 5000), new IPEndPoint(IPAddress.Parse("10.0.0.2"), 5000) },
                partial.UDPExchangeInfo.PrivateUdpAddresses.ToArray());
            Assert.Equal("c", partial.HttpInfo.ClientUUID);
            Assert.Null(partial.HttpInfo.TargetUUID);
        }

        private static bool ReceivesHandshake(UdpClient socket)
        {
            socket.Client.ReceiveTimeout = 1500;
            try
            {
                IPEndPoint from = null;
                byte[] datagram = socket.Receive(ref from);
                return ((TunnelData)TunnelData.readAll(datagram, 0, datagram.Length)[0]).Method == TunnelData.HANDSHAKE;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Which of the answer's endpoints the started UDP tunnel sends its handshakes to.
        /// </summary>
        private static (bool toPublic, bool toPrivate) HandshakesFor(string stunAddress, IPAddress publicAddress)
        {
            using UdpClient publicSocket = new UdpClient(new IPEndPoint(publicAddress, 0));
            using UdpClient privateSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            TunnelSetup setup = new TunnelSetup();
            setup.Message(stunAddress, "127.0.0.1");
            setup.processMessage(Answer(true, false, publicSocket.Client.LocalEndPoint.ToString(), privateSocket.Client.LocalEndPoint.ToString()), new TunnelProperties());
            (bool, bool) result = (ReceivesHandshake(publicSocket), ReceivesHandshake(privateSocket));
            setup.stopUDPTunnel();
            return result;
        }

        [Fact]
        public void HandshakeAddressesFollowThePublicAddresses()
        {
            Assert.Equal((false, true), HandshakesFor(coturn.Address, IPAddress.Loopback));
            Assert.Equal((true, false), HandshakesFor(coturn.Address, IPAddress.Parse("127.0.0.2")));
            Assert.Equal((false, true), HandshakesFor("127.0.0.1:" + Helpers.FreePort(), IPAddress.Parse("127.0.0.2")));
        }

        [Fact]
        public void ATunnelStartsOnlyWhenBothSidesAllowIt()
        {
            using UdpClient remote = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            string remoteEndPoint = remote.Client.LocalEndPoint.ToString();
            string configFile = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName + @"\config\tunnel_setup.cfg";
            File.WriteAllText(configFile, "true\nfalse\nfalse\n");
            try
            {
                TunnelSetup setup = new TunnelSetup();
                ActiveTunnels offered = Parsed(setup.Message(coturn.Address, "127.0.0.1")).ActiveTunnelsOnTheUISide;
                Assert.True(offered.isUDPAvailable);
                Assert.False(offered.isHTTPSAvailable);
                setup.processMessage(Answer(true, true, remoteEndPoint, remoteEndPoint), new TunnelProperties());
                Assert.NotNull(setup.TargetUDP);
                Assert.Null(setup.TargetHttps);
                setup.stopUDPTunnel();
            }
            finally
            {
                File.Delete(configFile);
            }

            TunnelSetup uiAllowsNone = new TunnelSetup();
            uiAllowsNone.processMessage(Answer(false, false, remoteEndPoint, remoteEndPoint), new TunnelProperties());
            Assert.Null(uiAllowsNone.TargetUDP);
            Assert.Null(uiAllowsNone.TargetHttps);

            TunnelSetup malformed = new TunnelSetup();
            malformed.processMessage("<TunnelMessage><ActiveTunnels UDP=\"true\"", new TunnelProperties());
            Assert.Null(malformed.TargetUDP);
            Assert.Null(malformed.TargetHttps);
        }
    }
}
