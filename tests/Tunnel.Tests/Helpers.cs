using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tunnel's session manager and connection-attempt count are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tunnel.Tests
{
    /// <summary>
    /// The local application of the tests: echoes what each connection sends and records it.
    /// </summary>
    public sealed class EchoApplication : IDisposable
    {
        public class Connection
        {
            public readonly StringBuilder Received = new StringBuilder();
            public volatile bool Closed;
        }

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<Connection> Connections = new List<Connection>();

        public EchoApplication(bool echo = true)
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Connection connection = new Connection();
                        lock (Connections) Connections.Add(connection);
                        new Thread(() => serve(client, connection, echo)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private static void serve(TcpClient client, Connection connection, bool echo)
        {
            byte[] buffer = new byte[4096];
            try
            {
                NetworkStream stream = client.GetStream();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (connection.Received) connection.Received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                    if (echo) stream.Write(buffer, 0, n);
                }
            }
            catch (Exception) { }
            connection.Closed = true;
            client.Close();
        }

        public void Dispose() => listener.Stop();
    }

    public static class Helpers
    {
        public static void WaitUntil(Func<bool> condition, int millis = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(millis);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Sends text through a viewer connection and reads the same number of bytes back.
        /// </summary>
        public static string RoundTrip(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.ReadTimeout = 10000;
            byte[] answer = new byte[bytes.Length];
            for (int read = 0; read < answer.Length;)
            {
                int n = stream.Read(answer, read, answer.Length - read);
                Assert.True(n > 0, "connection closed early");
                read += n;
            }
            return Encoding.ASCII.GetString(answer);
        }

        public static string RepositoryFile(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, path)))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, path);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
