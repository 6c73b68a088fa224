using System.Collections;
using System.IO;
using System.Linq;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_common.session;
using Xunit;

namespace Tunnel.Tests
{
    public class SharedLayerTests
    {
        [Fact]
        public void SeveralRecordsInOneBodyParseBackAsWritten()
        {
            TunnelData[] written =
            {
                new TunnelData(TunnelData.SEND, 3, "session-é", new sbyte[] { 1, -2, 127 }),
                new TunnelData(TunnelData.KEEPALIVE, 0, null, null),
                new TunnelData(TunnelData.CLOSE, 70000, "s2", new sbyte[0]),
            };
            byte[] body = written.SelectMany(t => t.toBytes()).ToArray();

            ArrayList read = TunnelData.readAll(body, 0, body.Length);

            Assert.Equal(3, read.Count);
            for (int i = 0; i < 3; i++)
            {
                TunnelData t = (TunnelData)read[i];
                Assert.Equal(written[i].Method, t.Method);
                Assert.Equal(written[i].Sequence, t.Sequence);
                Assert.Equal(written[i].CompleteSessionUUID, t.CompleteSessionUUID);
                Assert.Equal(written[i].Buffer, t.Buffer);
            }
            Assert.Throws<IOException>(() => TunnelData.readAll(body, 0, body.Length - 1));
        }

        [Fact]
        public void SessionHandsOutInSequenceOrderOnceEachAndHoldsBackWhileBusy()
        {
            Session session = new Session("s");
            foreach (int sequence in new[] { 3, 1, 0, 1, 2 })
                session.putData(new TunnelData(TunnelData.SEND, sequence, "s", null));

            TunnelData first = session.NextTunnelData;
            Assert.Equal(1, first.Sequence);
            Assert.True(session.Busy);
            Assert.Null(session.NextTunnelData);
            session.clearBusy();
            Assert.Equal(2, session.NextTunnelData.Sequence);
            session.clearBusy();
            session.putData(new TunnelData(TunnelData.SEND, 2, "s", null));
            Assert.Equal(3, session.NextTunnelData.Sequence);
            session.clearBusy();
            Assert.Null(session.NextTunnelData);
            Assert.False(session.hasNextTunnelData());
        }

        [Fact]
        public void PropertiesReadEveryKeyOfTheShippedTargetConf()
        {
            TunnelProperties properties = new TunnelProperties();
            properties.loadHttpTargetProperties(Helpers.RepositoryFile("src/Target.conf"));

            Assert.Equal("target-1", properties.getTARGET_UUID());
            Assert.Equal("client-1", properties.getCLIENT_UUID());
            Assert.Equal("http://127.0.0.1:8443/tunnel", properties.ServerUrl);
            Assert.Equal("127.0.0.1", properties.TargetHost);
            Assert.Equal(8000, properties.TargetPort);
            Assert.Equal("VNC", properties.RemoteControlType);
            Assert.Equal("1", properties.RemoteControlTaskId);
            Assert.True(properties.UdpAcking);
        }
    }
}
