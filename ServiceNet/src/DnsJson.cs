using System.Collections.Generic;

namespace ServiceNet
{
    public class DnsJson
    {
        public class Settings
        {
            /// <summary>
            /// Property initializers supply these defaults when a key is absent from the JSON.
            /// </summary>
            public List<string> Keywords { get; set; } = new List<string>();
            public List<string> Domains { get; set; } = new List<string>();
            public DnsSettings dnsSettings { get; set; } = new DnsSettings();
            public Server Server { get; set; } = new Server();
        }

        public class DnsSettings
        {
            public string primaryServer { get; set; } = "8.8.8.8";
            public string secondaryServer { get; set; } = "8.8.4.4";
        }

        public class Server
        {
            /// <summary>
            /// Defaults to false, which makes the service stop itself during initialization.
            /// </summary>
            public bool Enabled { get; set; }
            public bool PaymentProtection { get; set; }
        }
    }
}
