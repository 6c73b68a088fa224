// STAND-IN for the agent, the host program that calls TunnelSetup (not part of this project):
//   Agent <stun host:port> <server ip> <Target.conf>
// prints the offer, reads the answer XML from standard input up to an empty line, starts the
// tunnels it allows, prints their state every few seconds, and stops both on a line "stop".
using System;
using System.Text;
using System.Threading;
using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_target.setup;

namespace AgentExample
{
    public class Agent
    {
        public static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Agent).Assembly));
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository(typeof(Agent).Assembly)).Root.Level = log4net.Core.Level.Info;
            TunnelSetup setup = new TunnelSetup();
            Console.WriteLine("OFFER: " + setup.Message(args[0], args[1]));

            StringBuilder answer = new StringBuilder();
            string line;
            while (!String.IsNullOrEmpty(line = Console.ReadLine()))
                answer.AppendLine(line);
            TunnelProperties properties = new TunnelProperties();
            properties.loadHttpTargetProperties(args[2]);
            setup.processMessage(answer.ToString(), properties);

            Thread state = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(3000);
                    Console.WriteLine("STATE: UDP " + (setup.TargetUDP == null ? "none" : "started=" + setup.isUDPStarted() + " stopped=" + setup.isUDPStopped() + " lastUpdated=" + setup.lastUpdatedUDP())
                        + " | HTTPS " + (setup.TargetHttps == null ? "none" : "started=" + setup.isHTTPStarted() + " stopped=" + setup.isHttpsStopped() + " lastUpdated=" + setup.lastUpdatedHttps()));
                }
            });
            state.IsBackground = true;
            state.Start();

            while ((line = Console.ReadLine()) != null && line.Trim() != "stop")
            {
            }
            setup.stopUDPTunnel();
            setup.stopHTTPunnel();
            Console.WriteLine("Tunnels stopped.");
            Environment.Exit(0);
        }
    }
}
