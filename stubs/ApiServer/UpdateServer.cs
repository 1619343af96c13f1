// Stand-in for the product's update server: serves update_version.json, update.package and
// integrity.dat (the package's SHA-1) from a folder it is given, whatever the path before the file
// name (the updater asks for {server}/{client}/[testing/]{file}).
// Usage: ApiServer.exe updates [port] [folder]   (default 4445 and the current folder)
using System.IO;
using System.Net;

namespace ApiServer
{
    public class UpdateServer
    {
        private readonly int _port;
        private readonly string _folder;
        private HttpListener _listener;

        public UpdateServer(int port, string folder)
        {
            _port = port;
            _folder = folder;
        }

        public void Start()
        {
            _listener = Listener.Serve($"http://127.0.0.1:{_port}/", request =>
            {
                string file = Path.Combine(_folder, Path.GetFileName(request.Url.AbsolutePath));
                return File.Exists(file) ? File.ReadAllBytes(file) : null;
            });
        }

        public void Stop() => _listener.Stop();
    }
}
