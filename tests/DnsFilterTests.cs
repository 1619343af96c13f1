using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using datalib;
using JalnoTec.Classes;
using Dns = ServiceNet.Dns;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The DNS filter service answering on 127.0.0.1:53 (needs root, as CI runs), with a resolver of
    /// the test's own on 127.0.0.2:53 as the upstream server the filter file names.
    /// </summary>
    public class DnsFilterTests
    {
        /// <summary>
        /// Counts queries for flaky names across the whole process. Interlocked is used because the
        /// upstream loop runs on a pool thread.
        /// </summary>
        private static int flakyQueries;

        /// <summary>
        /// Lazy runs this setup only once, however many tests call Resolve. The filter file is
        /// written before StartListening so the filter picks up this upstream server.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DnsData.DnsFilterFile));
            File.WriteAllText(DnsData.DnsFilterFile, "{\"Keywords\":[\"casino\"],\"Domains\":[\"blocked.example\",\"*.ads.example\"],\"dnsSettings\":{\"primaryServer\":\"127.0.0.2\",\"secondaryServer\":\"127.0.0.3\"},\"Server\":{\"Enabled\":true}}");
            var upstream = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 53));
            Task.Run(async () =>
            {
                while (true)
                {
                    var query = await upstream.ReceiveAsync();
                    // The first query for flaky.example is lost on the way, as UDP can lose it.
                    if (Encoding.ASCII.GetString(query.Buffer).Contains("flaky") && Interlocked.Increment(ref flakyQueries) == 1)
                        continue;
                    var answer = query.Buffer.Concat(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 10, 9, 9, 9 }).ToArray();
                    answer[2] = 0x81; answer[3] = 0x80; answer[7] = 1;
                    await upstream.SendAsync(answer, answer.Length, query.RemoteEndPoint);
                }
            });
            // The listening task is discarded, and the filter keeps running for the rest of the
            // process.
            _ = Dns.StartListening();
            return true;
        });

        /// <summary>
        /// Builds a query from a 12-byte header whose last byte is 1 only when additional bytes
        /// follow. Each label comes next with its length in front, so "ads.example" becomes 3 "ads"
        /// 7 "example". Then come a zero byte, four fixed bytes and any additional bytes.
        /// </summary>
        private static byte[] Query(string name, params byte[] additional)
        {
            return new byte[] { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, (byte)(additional.Length > 0 ? 1 : 0) }
                .Concat(name.Split('.').SelectMany(label => new[] { (byte)label.Length }.Concat(Encoding.ASCII.GetBytes(label))))
                .Concat(new byte[] { 0, 0, 1, 0, 1 }).Concat(additional).ToArray();
        }

        private static string Resolve(string name)
        {
            Assert.True(Started.Value);
            var query = Query(name);
            using (var client = new UdpClient())
            {
                client.Client.ReceiveTimeout = 5000;
                // A receive timeout throws SocketException. Attempts 0 to 4 wait 500 ms and send
                // again, and a sixth failure reaches the test.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        client.Send(query, query.Length, "127.0.0.1", 53);
                        var remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] reply = client.Receive(ref remote);
                        return string.Join(".", reply.Skip(reply.Length - 4));
                    }
                    catch (SocketException) when (attempt < 5)
                    {
                        Task.Delay(500).Wait();
                    }
                }
            }
        }

        [Fact]
        public void BlockedNamesGetTheLoopbackAndOthersTheUpstreamAnswer()
        {
            Assert.Equal("127.0.0.1", Resolve("blocked.example"));
            Assert.Equal("127.0.0.1", Resolve("tracker.ads.example"));
            // bestcasino.org is blocked only through the keyword, and ads.example below is not
            // covered by *.ads.example.
            Assert.Equal("127.0.0.1", Resolve("bestcasino.org"));
            Assert.Equal("10.9.9.9", Resolve("allowed.example"));
            Assert.Equal("10.9.9.9", Resolve("ads.example"));

            using (var client = new UdpClient())
            {
                client.Client.ReceiveTimeout = 10000;
                var remote = new IPEndPoint(IPAddress.Any, 0);
                // A blocked query with an EDNS record gets its question and then the answer.
                var edns = Query("blocked.example", 0, 0, 41, 16, 0, 0, 0, 0, 0, 0, 0);
                client.Send(edns, edns.Length, "127.0.0.1", 53);
                byte[] reply = client.Receive(ref remote);
                // The 11 extra bytes are dropped from the reply: the answer starts where they
                // began, and the reply is 16 bytes longer than the query without them.
                Assert.Equal(new byte[] { 0xC0, 0x0C }, reply.Skip(edns.Length - 11).Take(2));
                Assert.Equal(edns.Length - 11 + 16, reply.Length);
                // An upstream reply that never comes is asked for again, once, by the filter.
                var flaky = Query("flaky.example");
                client.Send(flaky, flaky.Length, "127.0.0.1", 53);
                // Skipping the query length plus 12 of the 16 appended bytes leaves only the four
                // address bytes.
                Assert.Equal("10.9.9.9", string.Join(".", client.Receive(ref remote).Skip(flaky.Length + 12)));
            }
        }

        [Fact]
        public async Task WebFilterAddsOnceAndDeletes()
        {
            // Adding returns 1 the first time and -1 for a duplicate. Deleting returns 1 when the
            // entry is found and 0 when it is absent. A type other than domain or keyword gives 0.
            Assert.Equal(1, await WebFilter.AddWebFilter("added.example", "domain"));
            Assert.Equal(-1, await WebFilter.AddWebFilter("added.example", "domain"));
            Assert.Contains("added.example", await Dns.GetFilters());
            Assert.Equal(1, await WebFilter.DeleteWebFilter("added.example", "domain"));
            Assert.Equal(0, await WebFilter.DeleteWebFilter("added.example", "domain"));
            Assert.Equal(0, await WebFilter.AddWebFilter("x", "other"));
            Assert.Equal(1, await WebFilter.AddWebFilter("poker", "keyword"));
            Assert.Equal(1, await WebFilter.DeleteWebFilter("poker", "keyword"));
        }
    }
}
