using System;
using log4net;
using log4net.Core;

namespace com.branovik.agent.module.tunnel_common.util
{
    /// <summary>
    /// The tunnel's logger over log4net. LogLevel overrides the level of this logger (null follows
    /// the configuration).
    /// </summary>
    public class TunnelLogger
    {
        private readonly ILog log;

        public TunnelLogger(ILog log)
        {
            this.log = log;
        }

        public bool IsDebugEnabled
        {
            get { return log.IsDebugEnabled; }
        }

        public Level LogLevel
        {
            get { return ((log4net.Repository.Hierarchy.Logger)log.Logger).Level; }
            set { ((log4net.Repository.Hierarchy.Logger)log.Logger).Level = value; }
        }

        public void Debug(string message)
        {
            log.Debug(message);
        }

        public void Info(string message)
        {
            log.Info(message);
        }

        public void Error(string message)
        {
            log.Error(message);
        }

        public void Error(string message, Exception exception)
        {
            log.Error(message, exception);
        }
    }
}
