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
    /// Plain HTTP helper for the kit cloud. Endpoint names are resolved against BaseAddress, which
    /// comes from the appSetting "KitCloudBaseAddress" and defaults to the kit cloud host. One
    /// client serves every call, so the session cookie the cloud sets on a signed-in call goes
    /// with the later ones (the act upload carries no login of its own).
    /// </summary>
    public class LBCloud
    {
        public enum RequestType { GET, POST }

        public static string BaseAddress = ConfigurationManager.AppSettings["KitCloudBaseAddress"] ?? "https://kit-api.example";

        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Sends the parameters as a form for POST (or body, when given) and as the query for GET;
        /// returns the reply body.
        /// </summary>
        public static async Task<string> SendWebRequestAsync(RequestType type, string url, Dictionary<string, string> parameters, string body)
        {
            if (type == RequestType.GET)
            {
                return await Send(new HttpRequestMessage(HttpMethod.Get, url + "?" + Form(parameters)));
            }
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(body ?? Form(parameters), Encoding.UTF8, "application/x-www-form-urlencoded");
            return await Send(request);
        }

        /// <summary>
        /// Posts to the named endpoint. With jsonBody the form arguments go in the query and body is
        /// sent as JSON; otherwise the form arguments and body (already form text) make up the form.
        /// </summary>
        public static async Task<string> SendJsonPostRequestAsync(string endpoint, Dictionary<string, string> formArgs, string body, bool jsonBody)
        {
            string url = BaseAddress.TrimEnd('/') + "/" + endpoint;
            if (jsonBody)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, url + "?" + Form(formArgs));
                request.Content = new StringContent(body ?? "", Encoding.UTF8, "application/json");
                return await Send(request);
            }
            string form = string.Join("&", new[] { Form(formArgs), body }.Where(s => !string.IsNullOrEmpty(s)));
            return await SendWebRequestAsync(RequestType.POST, url, null, form);
        }

        private static string Form(Dictionary<string, string> args)
        {
            if (args == null)
            {
                return "";
            }
            return string.Join("&", args.Select(a => WebUtility.UrlEncode(a.Key) + "=" + WebUtility.UrlEncode(a.Value ?? "")));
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
