using System.Net;

namespace com.branovik.agent.module.tunnel_target.setup
{
    /// <summary>
    /// Availability flags for the UDP, HTTPS and SSH tunnels. HTTPS and SSH start as true. The
    /// setters exist so the flags can be overwritten from probes or the config file.
    /// </summary>
    public class ActiveTunnels
    {
        private bool UDP;
        private bool HTTPS;
        private bool SSH;

        public ActiveTunnels()
        {
            // Throws if the host has no address. ToString never returns null, so UDP always starts
            // as true.
            IPAddress PublicIP = System.Net.Dns.GetHostByName(System.Net.Dns.GetHostName()).AddressList[0];
            string pbIPString = PublicIP.ToString();
            if(pbIPString != null)
                UDP = true;
            else
                UDP = false;
            HTTPS = true;
            SSH = true;

        }

        public virtual bool isUDPAvailable
        {
            get
            {
                return UDP;
            }
        }

       


        public virtual bool setUDPavailability
        {
            set
            {
                UDP = value;
            }

        }

        public virtual bool isHTTPSAvailable
        {
            get
            {
                return HTTPS;
            }
        }



        public virtual bool setHTTPSavailability
        {
            set
            {
                HTTPS = value;
            }

        }

        public virtual bool isSSHAvailable
        {
            get
            {
                return SSH;
            }
        }



        public virtual bool setSSHavailability
        {
            set
            {
                SSH = value;
            }

        }

    }
}
