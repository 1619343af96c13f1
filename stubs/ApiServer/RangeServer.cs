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

namespace ApiServer
{
    public static class RangeServer
    {
        public static HttpListener Start(int port, string file)
        {
            return Listener.Serve($"http://127.0.0.1:{port}/", request =>
            {
                string prefix = request.Url.AbsolutePath.Split('/').Last().ToUpperInvariant();
                using (var sha = SHA1.Create())
                    return Encoding.UTF8.GetBytes(string.Join("\r\n", File.ReadAllLines(file).Where(l => l.Length > 0)
                        .Select(p => BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(p))).Replace("-", ""))
                        .Where(h => h.StartsWith(prefix)).GroupBy(h => h).Select(g => g.Key.Substring(5) + ":" + g.Count())));
            });
        }
    }
}
