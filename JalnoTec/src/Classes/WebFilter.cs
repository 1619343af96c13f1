using System.Threading.Tasks;
using datalib;
using logmanager;
using ProcessManager;
using ServiceNet;

namespace JalnoTec.Classes
{
    /// <summary>
    /// The web filter's switches and rules, kept in the DNS service's filter file. The service
    /// reads that file when it starts, so a change is applied by starting, stopping or restarting
    /// it.
    /// </summary>
    public static class WebFilter
    {
        public static async Task<bool> EnableWebFilter(bool enable)
        {
            if (Dns.UpdateSettingsFile(Dns.Setting.EnableProxy, enable ? "1" : "0") != 1)
                return false;
            return await ServiceUtil.ManageService(DnsData.DNSServiceName, enable ? ServiceUtil.ServiceAction.Start : ServiceUtil.ServiceAction.Stop, new Logger());
        }

        /// <summary>
        /// ruletype "domain" adds a domain or wildcard pattern, "keyword" a keyword. 1 when added,
        /// -1 when already there, 0 otherwise.
        /// </summary>
        public static Task<int> AddWebFilter(string domain, string ruletype)
        {
            return Apply(ruletype == "domain" ? Dns.Setting.Domain : ruletype == "keyword" ? Dns.Setting.Keyword : Dns.Setting.Invalid, domain);
        }

        /// <summary>1 when removed, 0 otherwise.</summary>
        public static Task<int> DeleteWebFilter(string domain, string ruletype)
        {
            return Apply(ruletype == "domain" ? Dns.Setting.RemoveDomain : ruletype == "keyword" ? Dns.Setting.RemoveKeyword : Dns.Setting.Invalid, domain);
        }

        private static async Task<int> Apply(Dns.Setting setting, string value)
        {
            int result = Dns.UpdateSettingsFile(setting, value);
            if (result == 1 && ServiceUtil.IsServiceActive(DnsData.DNSServiceName) == 1)
                await ServiceUtil.ManageService(DnsData.DNSServiceName, ServiceUtil.ServiceAction.Restart, new Logger());
            return result;
        }
    }
}
