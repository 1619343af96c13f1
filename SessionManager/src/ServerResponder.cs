/*
 * Serializes status, message, code and optional data into the JSON reply string that the helper
 * methods return.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace SessionManager
{
    static class ServerResponder
    {
        public static async Task<string> ReplyToServer(string status, string message, int code, object data = null)
        {
            var response = new { status, message, data, code };
            return JsonConvert.SerializeObject(response);
        }

    }
}
