// Stand-in for the leaked-password range service (k-anonymity): GET .../range/{first five hex of
// the SHA-1} answers "SUFFIX:COUNT" lines for the leaked passwords in a file it is given, one
// password a line (a password listed n times counts n).
// Usage: ApiServer.exe leaks [port] [file]   (default 4446 and leaked.txt beside it)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ApiServer
{
    public class RangeServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _file;

        public RangeServer(int port, string file)
        {
            _file = file;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    string prefix = context.Request.Url.AbsolutePath.Split('/').Last().ToUpperInvariant();
                    string body;
                    using (var sha = SHA1.Create())
                        body = string.Join("\r\n", File.ReadAllLines(_file).Where(l => l.Length > 0)
                            .Select(p => BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(p))).Replace("-", ""))
                            .Where(h => h.StartsWith(prefix)).GroupBy(h => h).Select(g => g.Key.Substring(5) + ":" + g.Count()));
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public void Stop() => _listener.Stop();
    }
}
