using System;
using System.IO;

namespace com.branovik.agent.module.tunnel_common.io
{
    /// <summary>
    /// The settings of a target, read from a Target.conf of KEY=value lines (# starts a comment).
    /// </summary>
    public class TunnelProperties
    {
        private string targetUUID;
        private string clientUUID;

        public TunnelProperties()
        {
            RemoteControlType = "";
            RemoteControlTaskId = "0";
        }

        public string ServerUrl { get; set; }

        public string TargetHost { get; set; }

        public int TargetPort { get; set; }

        public string RemoteControlType { get; set; }

        public string RemoteControlTaskId { get; set; }

        public bool UdpAcking { get; set; }

        public string getTARGET_UUID()
        {
            return targetUUID;
        }

        public void setTARGET_UUID(string targetUUID)
        {
            this.targetUUID = targetUUID;
        }

        public string getCLIENT_UUID()
        {
            return clientUUID;
        }

        public void setCLIENT_UUID(string clientUUID)
        {
            this.clientUUID = clientUUID;
        }

        /// <summary>
        /// Reads the given file, or ./Target.conf when file is empty. Unknown keys are ignored.
        /// </summary>
        public void loadHttpTargetProperties(string file)
        {
            if (String.IsNullOrEmpty(file))
                file = "./Target.conf";
            foreach (string rawLine in File.ReadAllLines(file))
            {
                string line = rawLine.Trim();
                int separator = line.IndexOf('=');
                if (line.StartsWith("#") || separator < 0)
                    continue;
                string key = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                switch (key)
                {
                    case "TARGET_UUID": setTARGET_UUID(value); break;
                    case "CLIENT_UUID": setCLIENT_UUID(value); break;
                    case "SERVER_URL": ServerUrl = value; break;
                    case "TARGET_HOST": TargetHost = value; break;
                    case "TARGET_PORT": TargetPort = Convert.ToInt32(value); break;
                    case "REMOTE_CONTROL_TYPE": RemoteControlType = value; break;
                    case "REMOTE_CONTROL_TASK_ID": RemoteControlTaskId = Convert.ToInt32(value).ToString(); break;
                    case "UDP_ACKING": UdpAcking = Boolean.Parse(value); break;
                }
            }
        }
    }
}
