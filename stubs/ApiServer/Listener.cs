// Part of the stand-in servers (ApiServer.cs): the one loop that answers their HTTP requests.
using System;
using System.Net;
using System.Threading.Tasks;

namespace ApiServer
{
    internal static class Listener
    {
        /// <summary>
        /// Answers each request to the prefix with the body the handler gives; a null body is 404.
        /// </summary>
        public static HttpListener Serve(string prefix, Func<HttpListenerRequest, byte[]> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    byte[] body = handle(context.Request);
                    if (body == null)
                        context.Response.StatusCode = 404;
                    else
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }
    }
}
