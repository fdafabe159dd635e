/*
 * Turns HTTP request and response messages into multi-line log text, with every line starting with
 * "┣" and headers and body in labelled sections. The request overload copies the content into a
 * memory stream and reads it back as text, but skips the body of multipart form content. Both
 * response overloads go through ProfilerCoreAsync, which reads the body once as a string and
 * returns it together with the log. The generic overload then turns that same string into
 * TResponse: simple types go through ChangeType, and all other types go through System.Text.Json.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace System.Net.Http;

/// <summary>
/// 探查器扩展类（Request、Response）
/// </summary>
public static class ProfilerExtensions
{
    /// <summary>
    /// 探查器解析 <see cref="HttpRequestMessage"/> 对象扩展方法
    /// </summary>
    /// <param name="httpRequestMessage">请求封闭实例</param>
    /// <returns>请求的头和体日志字符串</returns>
    /// <exception cref="ArgumentNullException">参数空异常</exception>
    public static async Task<string> ProfilerAsync(this HttpRequestMessage httpRequestMessage)
    {
        // A null request fails fast here, before any log text is built.
        if (httpRequestMessage is null)
        {
            throw new ArgumentNullException(nameof(httpRequestMessage));
        }

        StringBuilder strLog = new StringBuilder();

        // Keys are case-insensitive, and content headers are copied after message headers. So a
        // content header whose name differs from a message header only by case replaces it instead
        // of showing up twice.
        IDictionary<string, IEnumerable<string>> headers = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);

        // 请求里的内容
        string content = string.Empty;

        if (httpRequestMessage != null && httpRequestMessage.Headers != null && httpRequestMessage.Headers.Count() > 0)
        {
            foreach (var item in httpRequestMessage.Headers)
            {
                headers[item.Key] = item.Value;
            }
        }

        if (httpRequestMessage != null && httpRequestMessage.Content is not null)
        {
            if (httpRequestMessage.Content.Headers != null && httpRequestMessage.Content.Headers.Count() > 0)
            {
                foreach (var item in httpRequestMessage.Content.Headers)
                {
                    headers[item.Key] = item.Value;
                }
            }

            // Multipart form content adds only its headers to the log; its body is not read or
            // logged.
            if (httpRequestMessage.Content is not MultipartFormDataContent)
            {
                using (var ms = new MemoryStream())
                {
                    // 不使用 ReadAsStreamAsync
                    await httpRequestMessage.Content.CopyToAsync(ms).ConfigureAwait(false);
                    using (var reader = new StreamReader(ms))
                    {
                        // CopyToAsync leaves the position at the end of the stream; without
                        // rewinding to 0, ReadToEndAsync would return an empty string.
                        if (ms.CanSeek)
                        {
                            ms.Seek(0, SeekOrigin.Begin);
                        }

                        content = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }
                }
            }
        }

        //--------------------- 请求头 ---------------------
        if (headers != null && headers.Count > 0)
        {
            // Each section opens with a lone "┣" spacer line; the final Trim does not remove it
            // because "┣" is not whitespace.
            strLog.AppendLine("┣");
            strLog.AppendLine("┣--------------------- 请求头 ---------------------");
            foreach (KeyValuePair<string, IEnumerable<string>> keyValues in headers)
            {
                // A header with several values is written on one line, e.g. Accept with
                // "text/html" and "application/json" becomes "┣ Accept: text/html,
                // application/json".
                strLog.AppendFormat("┣ {0}: {1}", keyValues.Key, string.Join(", ", keyValues.Value));
                strLog.AppendLine();
            }
        }

        //--------------------- 请求体 ---------------------
        if (!string.IsNullOrWhiteSpace(content))
        {
            strLog.AppendLine("┣");
            strLog.AppendLine("┣--------------------- 请求体 ---------------------");
            // The request body is trimmed before logging, while the response body in
            // ProfilerCoreAsync is logged as read.
            strLog.AppendFormat("┣ {0}", content.Trim());
            strLog.AppendLine();
        }

        // Trim drops the trailing newline; with no headers and a blank body the result is an empty
        // string.
        return strLog.ToString().Trim();
    }

    /// <summary>
    /// 探查器解析 <see cref="HttpResponseMessage"/> 对象扩展方法
    /// </summary>
    /// <typeparam name="TResponse">响应体类型</typeparam>
    /// <param name="httpResponseMessage">响应封闭实例</param>
    /// <param name="options">Json 解析选项</param>
    /// <returns>响应的反解析对象和响应的头和体日志字符串</returns>
    public static async Task<(TResponse?, string)> ProfilerAsync<TResponse>(this HttpResponseMessage httpResponseMessage, JsonSerializerOptions options)
    {
        // Stays default (null, or zero for value types) when the response body is empty or
        // whitespace.
        TResponse? tresp = default;

        var (content, log) = await ProfilerCoreAsync(httpResponseMessage).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(content) && typeof(TResponse) != typeof(void))
        {
            // Simple types are converted from the raw text, e.g. body "42" with TResponse int
            // gives 42. A string TResponse gets the body unchanged, so a JSON body "\"abc\"" keeps
            // its quotes.
            if (typeof(TResponse).IsSimpleType())
            {
                tresp = content.ChangeType<TResponse>();
            }
            else
            {
                // Malformed JSON makes Deserialize throw, and the exception leaves this method
                // with the log text lost.
                tresp = JsonSerializer.Deserialize<TResponse>(content, options);
            }
        }

        return (tresp, log);
    }

    /// <summary>
    /// 探查器解析 <see cref="HttpResponseMessage"/> 对象扩展方法
    /// </summary>
    /// <param name="httpResponseMessage">响应封闭实例</param>
    /// <returns>响应的头和体日志字符串</returns>
    public static async Task<string> ProfilerAsync(this HttpResponseMessage httpResponseMessage) => (await ProfilerCoreAsync(httpResponseMessage).ConfigureAwait(false)).Item2;

    /// <summary>
    /// 探查器核心方法
    /// </summary>
    /// <param name="httpResponseMessage">响应封闭实例</param>
    /// <returns>响应的反解析对象和响应的头和体日志字符串的元组</returns>
    private static async Task<(string, string)> ProfilerCoreAsync(this HttpResponseMessage httpResponseMessage)
    {
        StringBuilder strLog = new StringBuilder();

        IDictionary<string, IEnumerable<string>> headers = new Dictionary<string, IEnumerable<string>>(StringComparer.OrdinalIgnoreCase);

        if (httpResponseMessage != null && httpResponseMessage.Headers != null && httpResponseMessage.Headers.Count() > 0)
        {
            foreach (var item in httpResponseMessage.Headers)
            {
                headers[item.Key] = item.Value;
            }
        }

        //--------------------- 状态码 ---------------------
        strLog.AppendLine("┣");
        // The status line always comes first in a response log, e.g. "┣ 响应状态码: 404 (Not Found)".
        strLog.AppendFormat("┣ 响应状态码: {0} ({1})", (int)httpResponseMessage.StatusCode, httpResponseMessage.ReasonPhrase);
        strLog.AppendLine();

        string content = string.Empty;
        //--------------------- 响应内容 ---------------------
        // 读取内容，并没有关闭响应流，所以不存在重复读取问题
        if (httpResponseMessage.Content is not null)
        {
            if (httpResponseMessage.Content.Headers != null && httpResponseMessage.Content.Headers.Count() > 0)
            {
                foreach (var item in httpResponseMessage.Content.Headers)
                {
                    headers[item.Key] = item.Value;
                }
            }

            // The text read here is both logged and returned, so the generic overload parses this
            // exact string without a second read.
            content = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        //--------------------- 响应头 ---------------------
        if (headers != null && headers.Count > 0)
        {
            strLog.AppendLine("┣");
            strLog.AppendLine("┣--------------------- 响应头 ---------------------");
            foreach (KeyValuePair<string, IEnumerable<string>> keyValues in headers)
            {
                strLog.AppendFormat("┣ {0}: {1}", keyValues.Key, string.Join(", ", keyValues.Value));
                strLog.AppendLine();
            }
        }

        //--------------------- 响应体 ---------------------
        if (!string.IsNullOrWhiteSpace(content))
        {
            strLog.AppendLine("┣");
            strLog.AppendLine("┣--------------------- 响应体 ---------------------");
            strLog.AppendFormat("┣ {0}", content);
            strLog.AppendLine();
            // Unlike the request log, the response body section ends with an extra "┣" line; only
            // the newline after it is trimmed.
            strLog.AppendLine("┣");
        }

        // The raw content is returned untrimmed for parsing, next to the trimmed log text.
        return (content, strLog.ToString().Trim());
    }
}
