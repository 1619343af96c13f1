using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using logmanager;

namespace httplib
{
    public static class HttpLoader
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Posts the values as a form and returns the reply's body; "" when the request fails.
        /// </summary>
        public static Task<string> HttpPostRequest(string url, Dictionary<string, string> values)
        {
            return Post(url, new FormUrlEncodedContent(values));
        }

        /// <summary>
        /// Posts the text as the body with the content type, e.g. JSON; "" when the request fails.
        /// </summary>
        public static Task<string> HttpPostRequest(string url, string body, string contentType)
        {
            return Post(url, new StringContent(body, Encoding.UTF8, contentType));
        }

        private static async Task<string> Post(string url, HttpContent content)
        {
            try
            {
                using (var response = await Client.PostAsync(url, content))
                    return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"POST {url} failed: {ex.Message}");
                return "";
            }
        }

        public static async Task<bool> DownloadFileAsync(string url, string path)
        {
            try
            {
                using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var file = File.Create(path))
                        await response.Content.CopyToAsync(file);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logfunctions.Log("ERROR", $"Download {url} failed: {ex.Message}");
                return false;
            }
        }
    }

    public static class NetInfo
    {
        /// <summary>
        /// The MAC address of the first working network adapter that has one, as hex digits.
        /// </summary>
        public static string GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(mac => !string.IsNullOrEmpty(mac)) ?? "";
        }
    }
}
