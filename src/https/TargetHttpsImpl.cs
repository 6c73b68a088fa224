namespace com.branovik.agent.module.tunnel_target.https
{
    using nHTTPd_minimal = com.branovik.agent.module.tunnel_target.nHTTPd_minimal;
    using PropertiesLoader = com.branovik.agent.module.tunnel_common.io.TunnelProperties;
    using IRequestContext = com.branovik.agent.module.tunnel_target.nHTTPd_minimal.IRequestContext;
    using TextWriter = System.IO.TextWriter;
    using System.IO;
    using TunnelData = com.branovik.agent.module.tunnel_common.session.TunnelData;
    using TargetIdentification = com.branovik.agent.module.tunnel_common.http.TargetIdentification;
    using Session = com.branovik.agent.module.tunnel_common.session.Session;
    using Stream = System.IO.Stream;

    using IConsumer = com.branovik.agent.module.tunnel_common.queue.IConsumer;
    using Timer = System.Timers.Timer;
    using Console = System.Console;

    using System;

    using System.IO.Compression;
    using TargetSessionManager = com.branovik.agent.module.tunnel_target.common.TargetSessionManager;
    using HandleWebRequestException = com.branovik.agent.module.tunnel_common.Exceptions.HandleWebRequestException;
    using InputStreamDataConsumer = com.branovik.agent.module.tunnel_common.queue.InputStreamDataConsumer;
    using PrefHttpRequestHeader = com.branovik.agent.module.tunnel_common.http.PrefHttpRequestHeader;
    using DataSocket = com.branovik.agent.module.tunnel_common.io.DataSocket;
    using Dataparser = com.branovik.agent.module.tunnel_common.io.Dataparser;
    using HttpResponseWrapper = com.branovik.agent.module.tunnel_common.http.HttpResponseWrapper;
    using Socket = System.Net.Sockets.Socket;
    using MemoryStream = System.IO.MemoryStream;

    using TargetSession = com.branovik.agent.module.tunnel_target.common.TargetSession;
    using Define = com.branovik.agent.module.tunnel_common.util.Define;
    using log4net;
    using TunnelLogger = com.branovik.agent.module.tunnel_common.util.TunnelLogger;

    using NetworkStream = System.Net.Sockets.NetworkStream;
    using InetAddress = System.Net.IPAddress;

    using SessionMsgHandler = com.branovik.agent.module.tunnel_common.session.SessionMsgHandler;
    using TunnelCountManager = com.branovik.agent.module.tunnel_common.session.TunnelCountManager;
    using TunnelDataUtil = com.branovik.agent.module.tunnel_common.session.TunnelDataUtil;
    using RemoteCertificateValidationCallback = System.Net.Security.RemoteCertificateValidationCallback;
    using SslProtocols = System.Security.Authentication.SslProtocols;
    using List = System.Collections.Generic.List<object>;

    using Thread = System.Threading.Thread;
    using com.branovik.agent.module.tunnel_common.profiling;

    public class TargetHttps : TargetHttpsImpl
    {
        public TargetHttps(PropertiesLoader IN_propertiesLoader) : base(IN_propertiesLoader)
        {
        }

        public void test(System.String[] args)
        {
            //Check is there any argument to use custom configuration
            bool useArgument = false;

            if (args.Length == 1)
            {
                useArgument = true;
            }

            FileSystemInfo configurationFile;
            configurationFile = new FileInfo("./Target.conf");

            if ((!System.IO.File.Exists(configurationFile.FullName) && !System.IO.Directory.Exists(configurationFile.FullName)) && !useArgument)
            {
                throw new System.Exception("USAGE: please provide Client.conf as program argument or move Target.conf into directory where Target.jar is located");
            }

            com.branovik.agent.module.tunnel_common.io.TunnelProperties p = new PropertiesLoader();

            if (useArgument)
            {
                p.loadHttpTargetProperties(args[0]);
            }
            else
            {
                p.loadHttpTargetProperties("");
            }

            TargetHttps t = new TargetHttps(p);
            t.start();
        }
    }

    /// <summary>
    /// One worker per instance passes queued responses to iTarget.processResponse in arrival order.
    /// </summary>
    public class HttpDataConsumer
    {
        public TunnelLogger Logger = new TunnelLogger(LogManager.GetLogger(typeof(HttpDataConsumer)));
        private HttpResponseQueue consumerQueue;

        private static int count = 0; //for tracking

        private volatile bool stopping;

        private System.Threading.Thread worker;

        public HttpDataConsumer(ITargetHttps IN_iTarget)
        {
            // This counter is shared by all instances and is not synchronized, so thread names can
            // repeat when instances are created concurrently.
            count++;
            worker = new System.Threading.Thread(new System.Threading.ThreadStart(Work));
            worker.Name = "HttpDataConsumer-" + count;
            consumerQueue = new HttpResponseQueue(Logger, IN_iTarget);
            worker.Start();
        }

        private void Work()
        {
            while (true)
            {
                try
                {
                    while (!stopping)
                    {
                        consumerQueue.Dequeue();
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                    Shutdown();
                    System.Threading.Thread.ResetAbort();
                }
                catch (System.Exception)
                {
                    continue;
                }
                break;
            }
        }

        public void Shutdown()
        {
            stopping = true;
        }

        public void Add(HttpResponseWrapper r)
        {
            consumerQueue.Enqueue(r);
        }

        public class HttpResponseQueue
        {
            private ITargetHttps iTarget;
            private TunnelLogger logger;

            private System.Collections.Generic.Queue<HttpResponseWrapper> consumerQueue =
                new System.Collections.Generic.Queue<HttpResponseWrapper>();

            public HttpResponseQueue(TunnelLogger logger, ITargetHttps IN_iTarget)
            {
                this.logger = logger;
                iTarget = IN_iTarget;
            }

            public void Dequeue()
            {
                HttpResponseWrapper data;

                lock (consumerQueue)
                {
                    while (consumerQueue.Count == 0)
                    {
                        logger.Debug("HttpDataConsumer Queue no data to dequeue..waiting.");
                        System.Threading.Monitor.Wait(consumerQueue);
                    }
                    data = consumerQueue.Dequeue();
                    // Null entries are accepted by Enqueue and skipped here.
                    if (data != null)
                    {
                        // processResponse runs while the queue lock is held, so producers calling
                        // Add wait until it returns.
                        iTarget.processResponse(data);
                    }
                    System.Threading.Monitor.Pulse(consumerQueue);
                }
            }

            public void Enqueue(HttpResponseWrapper response)
            {
                lock (consumerQueue)
                {
                    consumerQueue.Enqueue(response);
                    System.Threading.Monitor.Pulse(consumerQueue);
                }
            }
        }
    }
}
