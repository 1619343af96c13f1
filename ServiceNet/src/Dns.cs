using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using datalib;
using DebugConsole;
using logmanager;
using wmilb;

#pragma warning disable CA1416 // Validate platform compatibility

namespace ServiceNet
{
    public static class Dns
    {

        private const int DnsPort = 53;
        private static HashSet<string> exactDomainBlocklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keywords from the settings file, tested as substrings of the queried name; the
        /// ignore-case comparer only decides which entries the set treats as duplicates.
        /// </summary>
        private static HashSet<string> keywordBlocklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One anchored, compiled regex per Domains entry, built by WildcardPatternToRegex and
        /// tried in file order after the keywords.
        /// </summary>
        private static List<Regex> regexBlocklist = new List<Regex>();
        private static readonly ReaderWriterLockSlim blocklistLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Clears the Windows resolver cache and returns false when the flush fails.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern bool DnsFlushResolverCache();

        /// <summary>
        /// Loading settings and flushing the cache run synchronously before the first await, so a
        /// caller gets control back only once the loop is waiting on its first receive; the
        /// returned task completes only when the loop ends.
        /// </summary>
        public static async Task StartListening()
        {
            // Initialize DNS Settings                      
            InitializeSettings();
            // Flush DNS
            FlushDNS();

            IPEndPoint groupEP = new IPEndPoint(IPAddress.Loopback, DnsPort);
            // The bind runs before the try, so a port that is taken or refused makes this throw to
            // the caller instead of being logged.
            UdpClient listener = new UdpClient(groupEP);

            try
            {
                // A failed receive, such as a reset from a client port that has closed, is logged
                // and the loop goes on. Any other exception ends the loop and closes the listener.
                while (true)
                {
                    UdpReceiveResult result;
                    try
                    {
                        result = await listener.ReceiveAsync();
                    }
                    catch (SocketException e)
                    {
                        Logfunctions.DNSService_Log("ERROR", "Error receiving a DNS query: " + e.Message, ConsoleColor.White);
                        continue;
                    }
                    byte[] bytes = result.Buffer;
                    var remoteEP = result.RemoteEndPoint;
                    // The task is not awaited, so a slow upstream reply does not hold up the next
                    // receive; ProcessQuery catches its own exceptions, so nothing is lost by
                    // discarding the task.
                    _ = Task.Run(async () => await ProcessQuery(listener, bytes, remoteEP));
                }
            }
            catch (Exception e)
            {
                Logfunctions.DNSService_Log("ERROR", "Error in StartListening: " + e.Message, ConsoleColor.White);
            }
            finally
            {
                listener.Close();
            }
        }

        public static bool SetDNSServers(params string[] dnsServers)
        {
            return WmiManager.WmiSetDnsServers(dnsServers);
        }

        private static async Task ProcessQuery(UdpClient listener, byte[] bytes, IPEndPoint clientEP)
        {
            try
            {
                string domainName = ExtractDomainName(bytes);
                // A keyword or regex hit returns a text naming the rule, which is logged, and the
                // query is answered locally without contacting upstream.
                string blockingRule = GetBlockingRule(domainName);
                if (blockingRule != null)
                {
                    Logfunctions.DNSService_Log("INFO", $"Blocked domain request: {domainName} from {clientEP}. Rule: {blockingRule}", ConsoleColor.White);
                    SendBlockedDomainResponse(listener, clientEP, bytes);
                    return;
                }

                Logfunctions.DNSService_Log("DEBUG", $"Requested domain: {domainName} from {clientEP}", ConsoleColor.White);
                // The bool from the retry loop is not checked; after the last failed attempt the
                // client gets no reply.
                await ForwardQueryToUpstreamDNS(listener, bytes, clientEP);
            }
            catch (Exception e)
            {
                Logfunctions.DNSService_Log("ERROR", "Error processing query: " + e.Message, ConsoleColor.White);
            }
        }

        /// <summary>
        /// Loads the settings file into DnsData and the blocklists. A missing file asks the service
        /// to stop and returns, while a disabled server asks it to stop but still fills the
        /// blocklists. Errors go to the console rather than the service log and keep whatever was
        /// loaded before the failure.
        /// </summary>
        internal static void InitializeSettings()
        {
            string settingsFile = DnsData.DnsFilterFile;

            try
            {
                if (!File.Exists(settingsFile))
                {
                    Logfunctions.DNSService_Log("ERROR", "Settings file not found.", ConsoleColor.White);
                    Service1.CurrentInstance.StopService();
                    return;
                }
                string jsonString = File.ReadAllText(settingsFile);
                DnsJson.Settings settings = Newtonsoft.Json.JsonConvert.DeserializeObject<DnsJson.Settings>(jsonString);
              
                Logfunctions.DNSService_Log("DEBUG", "Reading Config Settings: Primary DNS Server: " + settings.dnsSettings.primaryServer, ConsoleColor.White);
                Logfunctions.DNSService_Log("DEBUG", "Reading Config Settings: Secondary DNS Server: " + settings.dnsSettings.secondaryServer, ConsoleColor.White);
                // The ?? only covers a key that is present with a null value; a missing key
                // already keeps the DnsJson defaults.
                DnsData.PrimaryDNSServer = settings.dnsSettings.primaryServer ?? "8.8.8.8";
                DnsData.SecondaryDNSServer = settings.dnsSettings.secondaryServer ?? "8.8.4.4";
                DnsData.serverEnabled = settings.Server.Enabled;

                // Set DNS Server to localhost if enabled in settings file
                if (DnsData.serverEnabled)
                {
                    // The loopback address comes first and the two upstream servers follow it in
                    // the list.
                    SetDNSServers("127.0.0.1", DnsData.PrimaryDNSServer, DnsData.SecondaryDNSServer);
                }
                else
                {
                    // Disable Service if dns server not enabled in settings
                    Service1.CurrentInstance.StopService();
                }

                // Keywords are stored as given; one that differs from an earlier entry only in
                // case is dropped by the set.
                foreach (string keyword in settings.Keywords)
                {
                    keywordBlocklist.Add(keyword.ToString());
                }

                foreach (string rule in settings.Domains)
                {
                    string pattern = WildcardPatternToRegex(rule.ToString());
                    regexBlocklist.Add(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled));
                }
            }
            catch (IOException ioEx)
            {
                Console.WriteLine($"Error reading the blocklist file: {ioEx.Message}");
            }
            catch (Newtonsoft.Json.JsonException jsonEx)
            {
                Console.WriteLine($"Error parsing the blocklist JSON: {jsonEx.Message}");
            }
            catch (ArgumentException argEx)
            {
                Console.WriteLine($"Error compiling regex pattern: {argEx.Message}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"An unexpected error occurred initializing the blocklist: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the raw settings JSON text, or an empty string when the file is missing or
        /// cannot be read; the in-memory blocklists are not used.
        /// </summary>
        public static async Task<string> GetFilters()
        {
            string settingsFile = DnsData.DnsFilterFile;
            if (!File.Exists(settingsFile))
            {              
                return "";
            }

            string str;
            try
            {
                str = File.ReadAllText(settingsFile);
            }
            catch (Exception ex)
            {
              Logfunctions.Log("ERROR", "Error reading web filters in settings file: " + ex.Message, ConsoleColor.White);              
              return "";
            }
            return str;
        }

        public static bool isProxyServerEnabled()
        {
            return false;
        }

        /// <summary>
        /// Regex.Escape escapes every special character, and each escaped asterisk then becomes .*.
        /// For *.ads.com the escape gives \*\.ads\.com and the result is ^.*\.ads\.com$, which
        /// matches x.ads.com but not ads.com. A rule without an asterisk must equal the whole name;
        /// case is ignored through the options set by the caller.
        /// </summary>
        private static string WildcardPatternToRegex(string pattern)
        {
            try
            {
                // Escape regex-specific characters except asterisk
                string escapedPattern = Regex.Escape(pattern).Replace(@"\*", ".*");
                // Anchor the pattern to match the whole domain name
                return $"^{escapedPattern}$";
            }
            catch (ArgumentException argEx)
            {
                Console.WriteLine($"Invalid regex pattern: {pattern}. Error: {argEx.Message}");
                return "^$"; // Return pattern that matches nothing
            }
            catch (Exception e)
            {
                Console.WriteLine($"An unexpected error occurred converting wildcard to regex for pattern: {pattern}. Error: {e.Message}");
                return "^$"; // Return pattern that matches nothing
            }
        }

        private static string ExtractDomainName(byte[] bytes)
        {
            int offset = 12;
            StringBuilder domainNameBuilder = new StringBuilder();

            try
            {
                while (bytes[offset] != 0x00)
                {
                    int labelLength = bytes[offset];
                    if (domainNameBuilder.Length > 0)
                        domainNameBuilder.Append('.');
                    domainNameBuilder.Append(Encoding.ASCII.GetString(bytes, offset + 1, labelLength));
                    offset += labelLength + 1;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error parsing domain name: {e.Message}");
                return string.Empty;
            }

            return domainNameBuilder.ToString();
        }

        /// <summary>
        /// Keywords are tested before regexes, and the first hit wins. A regex that throws is
        /// logged and the next one is tried. null means the name is allowed.
        /// </summary>
        private static string GetBlockingRule(string domain)
        {
            // This is a plain substring test, so the keyword ads blocks both ads.com and
            // downloads.net.
            string keywordMatch = keywordBlocklist.FirstOrDefault(keyword => domain.Contains(keyword));
            if (keywordMatch != null)
                return "Keyword match: " + keywordMatch;

            foreach (Regex regex in regexBlocklist)
            {
                try
                {
                    if (regex.IsMatch(domain))
                        return $"Domain Regex match: {regex}";
                }
                catch (RegexMatchTimeoutException ex)
                {
                    Console.WriteLine($"Regex match timeout for domain '{domain}' with pattern '{regex}': {ex.Message}");
                }
                catch (Exception ex)
                {
                    Logfunctions.DNSService_Log("ERROR", $"Unexpected error during regex match for domain '{domain}' with pattern '{regex}': {ex.Message}", ConsoleColor.White);
                }
            }

            return null;
        }

        /// <summary>
        /// Calls the single-attempt forwarder up to maxRetries times and waits initialDelay ×
        /// 2^(attempts−1) ms after each failure. With the defaults the waits are 100, 200 and 400
        /// ms, and the last one comes after the final attempt, just before false is returned. Each
        /// attempt can also spend up to two seconds waiting for a reply.
        /// </summary>
        private static async Task<bool> ForwardQueryToUpstreamDNS(UdpClient listener, byte[] queryBytes, IPEndPoint clientEP, int maxRetries = 3, int initialDelay = 100)
        {
            int attempts = 0;
            while (attempts < maxRetries)
            {
                try
                {
                    await _ForwardQueryToUpstreamDNS(listener, queryBytes, clientEP);
                    return true;
                }
                catch (Exception ex)
                {
                    attempts++;
                    Logfunctions.DNSService_Log("ERROR", $"Attempt {attempts} failed: {ex.Message}", ConsoleColor.White);
                    await Task.Delay((int)(initialDelay * Math.Pow(2, attempts - 1))); // Exponential backoff
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the query unchanged from a new UDP socket and relays the first datagram that comes
        /// back to the client through the listener, so the client sees the reply come from port 53.
        /// Any failure is logged and rethrown.
        /// </summary>
        private static async Task _ForwardQueryToUpstreamDNS(UdpClient listener, byte[] queryBytes, IPEndPoint clientEP)
        {
            try
            {
                // Only the primary server is used here. A value that is not an IP literal makes
                // IPAddress.Parse throw, so every attempt fails the same way.
                IPEndPoint upstreamEndpoint = new IPEndPoint(IPAddress.Parse(DnsData.PrimaryDNSServer), DnsPort);
                using (UdpClient upstreamClient = new UdpClient())
                {
                    // Connect makes the socket accept datagrams only from the upstream endpoint.
                    upstreamClient.Connect(upstreamEndpoint);
                    await upstreamClient.SendAsync(queryBytes, queryBytes.Length);
                    // A reply that does not come within two seconds counts as a failed attempt.
                    Task<UdpReceiveResult> receive = upstreamClient.ReceiveAsync();
                    if (await Task.WhenAny(receive, Task.Delay(2000)) != receive)
                        throw new TimeoutException("No reply from the upstream DNS server");
                    UdpReceiveResult result = await receive;
                    await listener.SendAsync(result.Buffer, result.Buffer.Length, clientEP);
                }
            }
            catch (Exception e)
            {
                Logfunctions.DNSService_Log("ERROR", "Error forwarding query to upstream DNS: " + e.Message, ConsoleColor.White);
                // The caller retries a failed attempt.
                throw;
            }
        }

        private static void SendBlockedDomainResponse(UdpClient listener, IPEndPoint clientEP, byte[] requestBytes)
        {
            try
            {
                byte[] responseBuffer = new byte[512];
                Array.Copy(requestBytes, 0, responseBuffer, 0, 2); // Transaction ID
                responseBuffer[2] = 0x81; // Flags: QR + Opcode + AA + TC + RD
                responseBuffer[3] = 0x80; // Flags: RA + Z + RCODE (No Error)
                responseBuffer[4] = requestBytes[4]; // Questions (MSB)
                responseBuffer[5] = requestBytes[5]; // Questions (LSB)
                responseBuffer[6] = 0x00; // Answer RRs (MSB)
                responseBuffer[7] = 0x01; // Answer RRs (LSB)
                responseBuffer[8] = responseBuffer[9] = responseBuffer[10] = responseBuffer[11] = 0x00; // Authority & Additional RRs

                // Copy question section
                // The question is the name's labels up to its zero byte, then type and class.
                // Records after it, such as an EDNS record, are not copied, as the counts above
                // declare one answer and zero authority or additional records.
                int nameEnd = 12;
                while (requestBytes[nameEnd] != 0)
                    nameEnd += requestBytes[nameEnd] + 1;
                int questionSectionLength = nameEnd + 5 - 12;
                Array.Copy(requestBytes, 12, responseBuffer, 12, questionSectionLength);

                // Answer Section: Pointer to the domain name (C00C), Type A (0001), Class IN (0001), TTL (0000003C), RDLENGTH (0004), Data (127.0.0.1)
                int responseOffset = 12 + questionSectionLength;
                responseBuffer[responseOffset] = 0xC0;
                responseBuffer[responseOffset + 1] = 0x0C;
                responseBuffer[responseOffset + 2] = 0x00;
                responseBuffer[responseOffset + 3] = 0x01;
                responseBuffer[responseOffset + 4] = 0x00;
                responseBuffer[responseOffset + 5] = 0x01;
                responseBuffer[responseOffset + 6] = 0x00;
                responseBuffer[responseOffset + 7] = 0x00;
                responseBuffer[responseOffset + 8] = 0x00;
                responseBuffer[responseOffset + 9] = 0x3C; // TTL: 60 seconds
                responseBuffer[responseOffset + 10] = 0x00;
                responseBuffer[responseOffset + 11] = 0x04;
                responseBuffer[responseOffset + 12] = 0x7F; // IP: 127
                responseBuffer[responseOffset + 13] = 0x00; // IP: 0
                responseBuffer[responseOffset + 14] = 0x00; // IP: 0
                responseBuffer[responseOffset + 15] = 0x01; // IP: 1

                // The answer takes 16 bytes after the question, so for the example above 12 + 21 +
                // 16 = 49 bytes are sent and the rest of the 512-byte buffer is left out.
                listener.Send(responseBuffer, responseOffset + 16, clientEP);
            }
            catch (Exception e)
            {
                Logfunctions.DNSService_Log("ERROR", "Failed to send blocked domain response: " + e.Message + "\nStack Trace: " + e.StackTrace, ConsoleColor.White);
            }
        }

        /// <summary>
        /// Runs at each start so that names cached before filtering began are looked up again. Any
        /// exception, such as one from loading dnsapi.dll, is logged and reported as false.
        /// </summary>
        public static bool FlushDNS()
        {
            try
            {
                if (DnsFlushResolverCache())
                {
                    Logfunctions.DNSService_Log("DEBUG", "DNS cache flushed successfully.", ConsoleColor.White);
                    return true;
                }
                Logfunctions.DNSService_Log("DEBUG", "Failed to flush DNS cache.", ConsoleColor.White);
                return false;
            }
            catch (Exception ex)
            {
                Logfunctions.DNSService_Log("ERROR", "Error FlushDNS: " + ex.Message, ConsoleColor.White);
                return false;
            }
        }

        public static void EnsureSettingsFileExists(string settingsFilePath)
        {
            if (!File.Exists(settingsFilePath))
            {
                string defaultSettingsJson = Newtonsoft.Json.JsonConvert.SerializeObject(new DnsJson.Settings(), Newtonsoft.Json.Formatting.Indented);
                string directoryPath = Path.GetDirectoryName(settingsFilePath);
                if (!string.IsNullOrEmpty(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath); // Ensure that the directory exists
                }
                File.WriteAllText(settingsFilePath, defaultSettingsJson); // Create a new settings file with default values
            }
        }

        /// <summary>
        /// Returns 1 when the file was rewritten and -1 for a domain or keyword already listed.
        /// Missing removals, Invalid and errors return 0. Changes reach the running filter only
        /// when InitializeSettings runs again.
        /// </summary>
        public static int UpdateSettingsFile(Setting settingsType, string value)
        {
            try
            {
                string settingsFilePath = DnsData.DnsFilterFile;
                EnsureSettingsFileExists(settingsFilePath);
                // Changes are made to this deserialized copy, and the file is rewritten only when
                // settingsUpdated ends at 1.
                DnsJson.Settings settings = Newtonsoft.Json.JsonConvert.DeserializeObject<DnsJson.Settings>(File.ReadAllText(settingsFilePath));
                Logfunctions.Log("DEBUG", $"WebFilter UpdateSettingsFile [{settingsFilePath}]: {settingsType} -> {value}", ConsoleColor.White);
                int settingsUpdated = 0;
                // Invalid has no case, so it leaves settingsUpdated at 0 and nothing is written.
                switch (settingsType)
                {
                    case Setting.Keyword:
                        // List.Contains compares case-sensitively, so Ads and ads are kept as two
                        // entries here, though the in-memory keyword set later keeps only one of
                        // them.
                        if (!settings.Keywords.Contains(value))
                        {
                            settings.Keywords.Add(value);
                            settingsUpdated = 1;
                        }
                        else
                        {
                            settingsUpdated = -1;
                        }
                        break;
                    case Setting.Domain:
                        if (!settings.Domains.Contains(value))
                        {
                            settings.Domains.Add(value);
                            settingsUpdated = 1;
                        }
                        else
                        {
                            settingsUpdated = -1;
                        }
                        break;
                    // Server addresses are stored without checks and always count as a change,
                    // even when the value is the same.
                    case Setting.PrimaryServer:
                        settings.dnsSettings.primaryServer = value;
                        settingsUpdated = 1;
                        break;
                    case Setting.SecondaryServer:
                        settings.dnsSettings.secondaryServer = value;
                        settingsUpdated = 1;
                        break;
                    case Setting.EnableProxy:
                        // Only the exact string 1 sets the flag; any other value, including true,
                        // clears it. InitializeSettings reads this flag as DnsData.serverEnabled.
                        settings.Server.Enabled = value == "1";
                        settingsUpdated = 1;
                        break;
                    case Setting.PaymentProtection:
                        settings.Server.PaymentProtection = value == "1";
                        settingsUpdated = 1;
                        break;
                    case Setting.RemoveKeyword:
                        if (settings.Keywords.Contains(value))
                        {
                            settings.Keywords.Remove(value);
                            settingsUpdated = 1;
                        }
                        break;
                    case Setting.RemoveDomain:
                        if (settings.Domains.Contains(value))
                        {
                            settings.Domains.Remove(value);
                            settingsUpdated = 1;
                        }
                        break;
                }

                if (settingsUpdated == 1)
                {
                    File.WriteAllText(settingsFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented));
                    return 1;
                }
                return settingsUpdated;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", "Error in UpdateSettingsFile for DNS Settings: " + ex.Message, ConsoleColor.White);
            }
            return 0;
        }

        /// <summary>
        /// Selects the edit that UpdateSettingsFile makes.
        /// </summary>
        public enum Setting
        {
            Domain,
            Keyword,
            Invalid,
            PrimaryServer,
            SecondaryServer,
            EnableProxy,
            PaymentProtection,
            RemoveKeyword,
            RemoveDomain
        }

        public enum DomainType
        {
            ExactDomain,
            RegexPattern,
            Invalid
        }
    }
}
