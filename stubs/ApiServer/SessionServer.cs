// Stand-in for the remote-support relay's session lookup (GetLiveData), whose relay commands
// other machines: answers the client's [{"GuestSessionInfo":{"sessionCodes":[..],"sessionIDs":[..]}},0]
// with the sessions of a JSON file it is given (a list of {SessionID, Code, ActiveConnections:
// [{ProcessType, ParticipantName}]}) that match a code or an ID.
// Usage: ApiServer.exe sessions [port] [file]   (default 4447 and sessions.json beside it)
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public static class SessionServer
    {
        public static HttpListener Start(int port, string file)
        {
            return Listener.Serve($"http://127.0.0.1:{port}/", request =>
            {
                JToken filter;
                using (var reader = new StreamReader(request.InputStream))
                    filter = JArray.Parse(reader.ReadToEnd())[0]["GuestSessionInfo"];
                var codes = filter["sessionCodes"].Select(c => (string)c).ToList();
                var ids = filter["sessionIDs"].Select(c => (string)c).ToList();
                var sessions = JArray.Parse(File.ReadAllText(file)).Where(s => codes.Contains((string)s["Code"]) || ids.Contains((string)s["SessionID"]));
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { ResponseInfoMap = new { GuestSessionInfo = new { Sessions = sessions } } }));
            });
        }
    }
}
