namespace com.branovik.agent.module.tunnel_target.https
{
    using PropertiesLoader = com.branovik.agent.module.tunnel_common.io.TunnelProperties;
    using TextWriter = System.IO.TextWriter;
    using System.IO;
    using TunnelData = com.branovik.agent.module.tunnel_common.session.TunnelData;
    using TargetIdentification = com.branovik.agent.module.tunnel_common.http.TargetIdentification;
    using Session = com.branovik.agent.module.tunnel_common.session.Session;
    using Stream = System.IO.Stream;

    using Timer = System.Timers.Timer;
    using Console = System.Console;

    using System;

    using System.IO.Compression;
    using HttpResponseWrapper = com.branovik.agent.module.tunnel_common.http.HttpResponseWrapper;
    using Socket = System.Net.Sockets.Socket;
    using MemoryStream = System.IO.MemoryStream;

    using log4net;
    using TunnelLogger = com.branovik.agent.module.tunnel_common.util.TunnelLogger;

    using NetworkStream = System.Net.Sockets.NetworkStream;
    using InetAddress = System.Net.IPAddress;

    using TunnelDataUtil = com.branovik.agent.module.tunnel_common.session.TunnelDataUtil;
    using RemoteCertificateValidationCallback = System.Net.Security.RemoteCertificateValidationCallback;
    using SslProtocols = System.Security.Authentication.SslProtocols;
    using List = System.Collections.Generic.List<object>;

    using Thread = System.Threading.Thread;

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
    /// The HTTPS target: registers with the relay server (SERVER_URL), then polls it. Its replies
    /// are handed, in arrival order, through an HttpDataConsumer to a router: an HttpsHandler that
    /// is never started, whose processResponse starts and feeds each session's own HttpsHandler.
    /// </summary>
    public class TargetHttpsImpl : ITargetHttps, com.branovik.agent.module.tunnel_common.interfaces.ITunnel
    {
        private static TunnelLogger logger = new TunnelLogger(LogManager.GetLogger(typeof(TargetHttpsImpl)));

        private readonly PropertiesLoader tunnelProperties;
        private HttpsHandler router;
        private HttpDataConsumer dataConsumer;
        private HttpDataSubmitter dataSubmitter;
        private volatile bool registeredWithServer = false;
        private volatile bool stopped = false;

        public TargetHttpsImpl(PropertiesLoader IN_propertiesLoader)
        {
            tunnelProperties = IN_propertiesLoader;
        }

        public TargetIdentification TargetIdentification
        {
            get { return new TargetIdentification(tunnelProperties.getTARGET_UUID()); }
        }

        public PropertiesLoader PropertiesLoader
        {
            get { return tunnelProperties; }
        }

        public DateTime LastUpdated
        {
            get { return com.branovik.agent.module.tunnel_common.session.SessionManager.Instance.LastUpdated; }
        }

        /// <summary>
        /// Queues the REGISTER call; TargetRegistrationObserver starts the polling on its answer.
        /// </summary>
        public void start()
        {
            router = new HttpsHandler(new Session(tunnelProperties.getTARGET_UUID()), com.branovik.agent.module.tunnel_common.session.SessionManager.Instance, tunnelProperties);
            dataConsumer = new HttpDataConsumer(router);
            dataSubmitter = new HttpDataSubmitter(tunnelProperties.getTARGET_UUID());
            TargetDataSubmitter registration = new TargetDataSubmitter(new TunnelData(TunnelData.REGISTER, 0, null, null), this);
            registration.register1(new TargetRegistrationObserver(registration, this));
            logger.Info("Target " + tunnelProperties.getTARGET_UUID() + " registering with " + tunnelProperties.ServerUrl);
            dataSubmitter.Add(registration);
        }

        public void startReceivingHTTPSPackets()
        {
            TargetHttpsRequestSender requestSender = new TargetHttpsRequestSender(this);
            requestSender.register1(new TargetHttpsRequestSenderObsr(requestSender, this));
            Thread poller = new Thread(new System.Threading.ThreadStart(requestSender.run));
            poller.Name = "TargetHttpsRequestSender";
            poller.Start();
        }

        public void setRegisteredWithServer(bool registrationWithServer)
        {
            registeredWithServer = registrationWithServer;
        }

        public void processResponse(Object response)
        {
            dataConsumer.Add((HttpResponseWrapper)response);
        }

        /// <summary>
        /// Ends the polling and the workers, then shuts this target's sessions down on a thread of
        /// their own, as each may still have a CLOSE to send.
        /// </summary>
        public void stop()
        {
            lock (this)
            {
                if (stopped)
                    return;
                stopped = true;
            }
            logger.Info("Stopping HTTPS target " + tunnelProperties.getTARGET_UUID());
            com.branovik.agent.module.tunnel_common.TunnelManager.Instance.UnRegister(this);
            // The workers wait on their queues; the null entry wakes them to see the stop.
            if (dataSubmitter != null)
            {
                dataSubmitter.Shutdown();
                dataSubmitter.Add(null);
            }
            if (dataConsumer != null)
            {
                dataConsumer.Shutdown();
                dataConsumer.Add(null);
            }
            Thread stoppingThread = new Thread(new System.Threading.ThreadStart(shutdownSessions));
            stoppingThread.Name = "ThreadWhichStopsHTTPSTunnel";
            stoppingThread.Start();
        }

        private void shutdownSessions()
        {
            foreach (Session session in com.branovik.agent.module.tunnel_common.session.SessionManager.Instance.SessionList)
            {
                HttpsHandler handler = session.Handler as HttpsHandler;
                if (handler != null && handler.PropertiesLoader == tunnelProperties)
                    handler.shutdown();
            }
        }

        public bool isStarted()
        {
            return registeredWithServer;
        }

        public bool isStopped()
        {
            return stopped;
        }

        public TunnelLogger getLogger()
        {
            return logger;
        }

        public void createResponse(sbyte[] buffer, int dataSize, Session session)
        {
            router.createResponse(buffer, dataSize, session);
        }

        public void endAllSession(Session session)
        {
            session.Handler.shutdown();
        }

        public void startSessionWithApplication(Session session)
        {
            session.Handler.start();
        }

        /// <summary>
        /// A session's HttpsHandler takes its next data itself.
        /// </summary>
        public void checkNextData(Session session)
        {
        }

        public void submitDataToApplication(Session session)
        {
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
