using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace TalleRix.Core
{
    /// <summary>
    /// Plain HTTP helper for the kit cloud. Endpoint names are resolved against BaseAddress,
    /// which comes from the appSetting "KitCloudBaseAddress" and defaults to the kit cloud host;
    /// absolute URLs on that host are sent to BaseAddress too, so the setting can point every
    /// call at another machine.
    /// </summary>
    public class LBCloud
    {
        public enum RequestType { GET, POST }

        public const string DefaultBaseAddress = "https://kit-api.example/";

        public static string BaseAddress = ConfigurationManager.AppSettings["KitCloudBaseAddress"] ?? DefaultBaseAddress;

        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Sends the parameters as a form for POST and as the query for GET; returns the reply body.
        /// </summary>
        public static async Task<string> SendWebRequestAsync(RequestType type, string url, Dictionary<string, string> parameters, string body)
        {
            if (url.StartsWith(DefaultBaseAddress) && BaseAddress != DefaultBaseAddress)
            {
                url = BaseAddress.TrimEnd('/') + "/" + url.Substring(DefaultBaseAddress.Length);
            }
            HttpRequestMessage request;
            if (type == RequestType.POST)
            {
                request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = body != null
                    ? new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded")
                    : new FormUrlEncodedContent(parameters ?? new Dictionary<string, string>());
            }
            else
            {
                request = new HttpRequestMessage(HttpMethod.Get, url + Query(parameters));
            }
            return await Send(request);
        }

        /// <summary>
        /// Posts body to the named endpoint with the form arguments in the query. The body is sent
        /// as JSON when jsonBody is set, otherwise as form data.
        /// </summary>
        public static async Task<string> SendJsonPostRequestAsync(string endpoint, Dictionary<string, string> formArgs, string body, bool jsonBody)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, BaseAddress.TrimEnd('/') + "/" + endpoint + Query(formArgs));
            request.Content = new StringContent(body ?? "", Encoding.UTF8, jsonBody ? "application/json" : "application/x-www-form-urlencoded");
            return await Send(request);
        }

        private static string Query(Dictionary<string, string> args)
        {
            if (args == null || args.Count == 0)
            {
                return "";
            }
            return "?" + string.Join("&", args.Select(a => WebUtility.UrlEncode(a.Key) + "=" + WebUtility.UrlEncode(a.Value)));
        }

        private static async Task<string> Send(HttpRequestMessage request)
        {
            using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
    }
}
