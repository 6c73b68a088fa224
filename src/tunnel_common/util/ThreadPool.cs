using System.Collections.Generic;
using System.Threading;
using log4net;

namespace com.branovik.agent.module.tunnel_common.util
{
    /// <summary>
    /// Runs commands on its own threads: an idle thread takes the next one, and a new thread is
    /// started while none is idle, up to maxThreads (further commands wait). stop() breaks every
    /// running command and drops the waiting ones.
    /// </summary>
    public class ThreadPool
    {
        private static TunnelLogger logger = new TunnelLogger(LogManager.GetLogger(typeof(ThreadPool)));

        private readonly int maxThreads;
        private readonly Queue<Command> waiting = new Queue<Command>();
        private readonly List<Command> running = new List<Command>();
        private int threads = 0;
        private int idleThreads = 0;
        private bool stopped = false;

        public ThreadPool(int minThreads, int maxThreads)
        {
            this.maxThreads = System.Math.Max(minThreads, maxThreads);
        }

        public void addCommand(Command command)
        {
            lock (waiting)
            {
                if (stopped)
                    throw new System.InvalidOperationException("Thread pool is stopped");
                waiting.Enqueue(command);
                if (idleThreads == 0 && threads < maxThreads)
                {
                    threads++;
                    Thread thread = new Thread(new ThreadStart(work));
                    thread.Name = "TunnelThreadPool-" + threads;
                    thread.IsBackground = true;
                    thread.Start();
                }
                else
                {
                    Monitor.Pulse(waiting);
                }
            }
        }

        private void work()
        {
            while (true)
            {
                Command command;
                lock (waiting)
                {
                    while (waiting.Count == 0 && !stopped)
                    {
                        idleThreads++;
                        Monitor.Wait(waiting);
                        idleThreads--;
                    }
                    if (stopped)
                    {
                        threads--;
                        return;
                    }
                    command = waiting.Dequeue();
                    running.Add(command);
                }
                try
                {
                    command.execute();
                }
                catch (System.Exception e)
                {
                    logger.Error("Command " + command.GetType().Name + " failed: " + e.Message, e);
                }
                finally
                {
                    lock (waiting)
                    {
                        running.Remove(command);
                    }
                }
            }
        }

        public void stop()
        {
            Command[] toBreak;
            lock (waiting)
            {
                stopped = true;
                waiting.Clear();
                toBreak = running.ToArray();
                Monitor.PulseAll(waiting);
            }
            foreach (Command command in toBreak)
            {
                try
                {
                    command.breakCommand();
                }
                catch (System.Exception e)
                {
                    logger.Error("Failed to break command " + command.GetType().Name + ": " + e.Message);
                }
            }
        }
    }
}
