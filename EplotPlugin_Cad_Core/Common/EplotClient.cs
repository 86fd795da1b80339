/*
 * Sends HTTP requests to the configured server through one shared HttpClient. GetAsync and
 * PostAsync build the URL from Config.ServerUrl. ReadAsync then turns any response into an
 * ApiResponse: a failure status becomes a failed response carrying the body text, and a success
 * body is parsed as JSON. DownloadAsync instead returns raw bytes and throws on a failure status.
 * InvokeWorkflowAsync posts a prompt to a named workflow.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EplotPlugin_Cad_Core.Design;
using Newtonsoft.Json;

namespace EplotPlugin_Cad_Core.Common
{
    /// <summary>
    /// 服务端统一返回
    /// </summary>
    public class ApiResponse<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    /// <summary>
    /// AI 工作流生成的 AutoLISP 脚本
    /// </summary>
    public class AutoLispContent
    {
        public string Content { get; set; }
    }

    /// <summary>
    /// 访问易普服务端（Config.ServerUrl）的 HTTP 客户端
    /// </summary>
    public static class EplotClient
    {
        /// <summary>
        /// One client serves the whole process, and its 30-second timeout applies to every call,
        /// downloads included.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private static Uri BuildUri(string relativeUrl)
        {
            // Config is read on every call, so a changed ServerUrl takes effect at the next
            // request. A blank one throws before anything is sent.
            string baseUrl = Singleton<Config>.Instance.ServerUrl;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new InvalidOperationException("未配置服务地址。");
            }
            // The base gets exactly one trailing slash and the relative part loses its leading
            // ones, so the relative path is appended instead of replacing the base path. A base
            // ending in /eplot with "/api/x" resolves to /eplot/api/x.
            return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), relativeUrl.TrimStart('/'));
        }

        public static async Task<ApiResponse<T>> GetAsync<T>(string relativeUrl, CancellationToken cancellationToken = default)
        {
            using (HttpResponseMessage response = await httpClient.GetAsync(BuildUri(relativeUrl), cancellationToken).ConfigureAwait(false))
            {
                return await ReadAsync<T>(response).ConfigureAwait(false);
            }
        }

        public static async Task<ApiResponse<T>> PostAsync<T>(string relativeUrl, object body, CancellationToken cancellationToken = default)
        {
            // The body is serialized with Json.NET's default settings, so property names keep
            // their C# casing.
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await httpClient.PostAsync(BuildUri(relativeUrl), content, cancellationToken).ConfigureAwait(false))
            {
                return await ReadAsync<T>(response).ConfigureAwait(false);
            }
        }

        public static async Task<byte[]> DownloadAsync(string url, CancellationToken cancellationToken = default)
        {
            // Absolute URLs are used as given, and anything else is resolved against the server
            // base.
            Uri uri = Uri.IsWellFormedUriString(url, UriKind.Absolute) ? new Uri(url) : BuildUri(url);
            using (HttpResponseMessage response = await httpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false))
            {
                // Unlike GetAsync, a failure status throws HttpRequestException here.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 调用 AI 工作流，返回生成的 LISP 脚本
        /// </summary>
        public static Task<ApiResponse<AutoLispContent>> InvokeWorkflowAsync(string workflowName, string prompt, CancellationToken cancellationToken)
        {
            // A null workflow name becomes empty. The anonymous object is sent as a JSON object
            // with a single prompt property.
            return PostAsync<AutoLispContent>("api/workflow/" + Uri.EscapeDataString(workflowName ?? string.Empty), new { prompt }, cancellationToken);
        }

        private static async Task<ApiResponse<T>> ReadAsync<T>(HttpResponseMessage response)
        {
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // On a failure status, the raw body becomes Message and Data keeps its default.
            if (!response.IsSuccessStatusCode)
            {
                return new ApiResponse<T> { Success = false, Message = text };
            }
            // An empty body or a literal null deserializes to null and is replaced by a failed
            // response. Malformed JSON throws to the caller.
            return JsonConvert.DeserializeObject<ApiResponse<T>>(text) ?? new ApiResponse<T> { Success = false, Message = "空响应" };
        }
    }
}
