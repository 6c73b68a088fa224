namespace com.branovik.agent.module.tunnel_target.https
{
    using System.Collections;
    using Logger = com.branovik.agent.module.tunnel_common.util.TunnelLogger;
    using LogManager = log4net.LogManager;

    /// <summary>
    /// One worker thread runs queued submitters in FIFO order, one at a time.
    /// </summary>
    public class HttpDataSubmitter
    {
        public Logger Logger = new Logger(LogManager.GetLogger(typeof(TargetHttpsImpl)));
        private HttpRequestQueue queue;
        private System.Threading.Thread thread;
        private volatile bool stopping = false;

        public HttpDataSubmitter(System.String id)
        {
            thread = new System.Threading.Thread(new System.Threading.ThreadStart(Work));
            thread.Name = "TunnelDataSubmitter:" + id;
            queue = new HttpRequestQueue(Logger);
            thread.Start();
        }

        /// <summary>
        /// Other exceptions restart the dequeue loop. Only an abort, or the stopping flag seen
        /// between items, ends the thread.
        /// </summary>
        private void Work()
        {
            while (true)
            {
                try
                {
                    while (!stopping)
                    {
                        queue.Dequeue();
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                    Shutdown();
                    // The abort is cancelled after setting stopping, so the loop's break ends the
                    // thread normally.
                    System.Threading.Thread.ResetAbort();
                }
                catch (System.Exception)
                {
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Only sets the flag. A worker blocked in Wait on an empty queue keeps waiting until
        /// another item arrives.
        /// </summary>
        public void Shutdown()
        {
            stopping = true;
        }

        public void Add(TargetDataSubmitter s)
        {
            queue.Enqueue(s);
        }

        public class HttpRequestQueue
        {
            private Logger logger;

            private System.Collections.Generic.Queue<TargetDataSubmitter> senderQueue =
                new System.Collections.Generic.Queue<TargetDataSubmitter>();

            public HttpRequestQueue(Logger logger)
            {
                this.logger = logger;
            }

            public void Dequeue()
            {
                TargetDataSubmitter data;
                lock (senderQueue)
                {
                    while (senderQueue.Count == 0)
                    {
                        logger.Info("HttpDataSubmitter Queue:no data to dequeue..waiting.");
                        System.Threading.Monitor.Wait(senderQueue);
                    }
                    data = senderQueue.Dequeue();
                    logger.Debug("HttpDataSubmitter Queue:Dequeued a task and about to execute it");
                    // execute runs while the queue lock is held, so Enqueue callers block until
                    // the task finishes.
                    data.execute();
                    System.Threading.Monitor.Pulse(senderQueue);
                }
            }

            public void Enqueue(TargetDataSubmitter sender)
            {
                lock (senderQueue)
                {
                    senderQueue.Enqueue(sender);
                    System.Threading.Monitor.Pulse(senderQueue);
                }
            }
        }
    }
}
