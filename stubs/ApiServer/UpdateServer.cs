// Stand-in for the product's update server: serves update_version.json, update.package and
// integrity.dat (the package's SHA-1) from a folder it is given, whatever the path before the file
// name (the updater asks for {server}/{client}/[testing/]{file}).
// Usage: ApiServer.exe updates [port] [folder]   (default 4445 and the current folder)
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace ApiServer
{
    public class UpdateServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public UpdateServer(int port, string folder)
        {
            _folder = folder;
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
                    string file = Path.Combine(_folder, Path.GetFileName(context.Request.Url.AbsolutePath));
                    if (File.Exists(file))
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
        }

        public void Stop() => _listener.Stop();
    }
}
