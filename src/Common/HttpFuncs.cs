/*
 * Makes blocking HTTP calls through one shared HttpClient with a 5-second timeout; the generic
 * overload turns the response text from JSON into T.
 */
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace PelteTor.Common
{
    /// <summary>
    /// HTTP 调用: GET, 或带 JSON 内容的 POST; 应答按 JSON 解析, 通信失败时抛出异常
    /// </summary>
    public static class HttpFuncs
    {
        private static readonly HttpClient _client = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };

        public static T HttpApi<T>(string url, string body = "", string method = "get")
        {
            return JsonConvert.DeserializeObject<T>(HttpApi(url, body, method));
        }

        /// <summary>
        /// Any method other than "post", in any letter case, becomes a GET and the body is ignored;
        /// a non-success status throws from EnsureSuccessStatusCode.
        /// </summary>
        public static string HttpApi(string url, string body = "", string method = "get")
        {
            using HttpResponseMessage resp = method.ToLower() == "post"
                ? _client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult()
                : _client.GetAsync(url).GetAwaiter().GetResult();
            resp.EnsureSuccessStatusCode();
            return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
