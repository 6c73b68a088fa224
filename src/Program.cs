using com.branovik.agent.module.tunnel_common.io;
using com.branovik.agent.module.tunnel_target.https;

namespace com.branovik.agent.module
{
    /// <summary>
    /// Starts the HTTPS target alone: ./Target.conf, or the file given as the one argument.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Program).Assembly));
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository(typeof(Program).Assembly)).Root.Level = log4net.Core.Level.Info;
            new TargetHttps(new TunnelProperties()).test(args);
        }
    }
}
