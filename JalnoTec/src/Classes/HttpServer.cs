using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using logmanager;
using SessionManager.enums;

namespace JalnoTec.Classes
{
    /// <summary>
    /// Answers the password vault's browser extension on this machine only:
    /// GET /pwd/{site}/{user} gives the matching vault entries as JSON.
    /// </summary>
    public static class HttpServer
    {
        public const string Prefix = "http://127.0.0.1:27400/";
        private static HttpListener _listener;

        public static void StartServer()
        {
            if (_listener != null)
                return;
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add(Prefix);
                _listener.Start();
                _ = Task.Run(Listen);
            }
            catch (Exception ex)
            {
                _listener = null;
                Logfunctions.Log("ERROR", "HttpServer could not start: " + ex.Message);
            }
        }

        private static async Task Listen()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                string json = "[]";
                // The vault is a premium feature, gated as the vault's MainCallback jobs are.
                if (User.UserStatus.IsLoggedIn && User.UserDeviceLicenceInfo.Access != "FREE" && !User.UserStatus.Expired)
                    json = await httplib.PasswordManager.ForPasswordManagerExtension(context.Request.Url.AbsolutePath);
                byte[] body = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
