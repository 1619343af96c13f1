// Stand-in for the product's update server: serves update_version.json, update.package and
// integrity.dat (the package's SHA-1) from a folder it is given, whatever the path before the file
// name (the updater asks for {server}/{client}/[testing/]{file}).
// Usage: ApiServer.exe updates [port] [folder]   (default 4445 and the current folder)
using System.IO;
using System.Net;

namespace ApiServer
{
    public static class UpdateServer
    {
        public static HttpListener Start(int port, string folder)
        {
            return Listener.Serve($"http://127.0.0.1:{port}/", request =>
            {
                string file = Path.Combine(folder, Path.GetFileName(request.Url.AbsolutePath));
                return File.Exists(file) ? File.ReadAllBytes(file) : null;
            });
        }
    }
}
