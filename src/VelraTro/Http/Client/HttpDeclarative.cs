/*
 * Sends a DynamicHttpRequest through the injected HttpClient and returns the response deserialized
 * into the caller's type, writing one log entry for each exchange. SendAsync drives the flow, and
 * CreateHttpRequestMessage builds the message. It resolves the URI and query string, copies
 * headers from the current incoming ASP.NET Core request (except a few) and then adds the
 * request's own headers. It then chooses a body encoding. Multipart is used when file parameters
 * exist or the body holds file-like property values (HasFileParams, IsFileData); otherwise the
 * client's default Accept headers pick form-urlencoded, XML or JSON. AddContent turns each value
 * into a multipart part, and GetFormName picks field names from serialization attributes.
 */
using VelraTro.Core;
using VelraTro.Http.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace VelraTro.Http.Client
{
    /// <summary>
    /// 默认HTTP客户端实现
    /// </summary>
    public class HttpDeclarative : IHttpDeclarative
    {
        /// <summary>
        /// Shared client: its BaseAddress is the fallback base and its DefaultRequestHeaders.Accept
        /// list decides how a non-file body is encoded.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Used both to serialize JSON bodies and non-simple multipart values and to read the
        /// response in ProfilerAsync.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;

        /// <summary>
        /// 初始化HTTP客户端
        /// </summary>
        /// <param name="httpClient">HTTP客户端实例</param>
        /// <param name="loggerFactory">日志工厂实例（用于创建Logger）</param>
        /// <param name="jsonOptions">JSON序列化选项（可选）</param>
        public HttpDeclarative(HttpClient httpClient, ILoggerFactory loggerFactory, JsonSerializerOptions jsonOptions = null)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            // Created once per instance; each SendAsync call writes exactly one Information or
            // Error entry through it.
            _logger = loggerFactory.CreateLogger<HttpDeclarative>();

            // Default options write camelCase names without indentation and treat numbers as
            // strings both ways, e.g. an Id of 42 is written as "id":"42" and "42" can be read
            // back into an int.
            _jsonOptions = jsonOptions ?? new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false,
                NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString
            };
        }

        /// <summary>
        /// 异步发送HTTP请求并获取响应对象（支持自定义Body对象）
        /// </summary>
        /// <typeparam name="TResponse">期望返回的响应类型</typeparam>
        /// <param name="request">请求对象（必须实现IHttpRequest）</param>
        /// <param name="cancellationToken">异步取消令牌（可选）</param>
        /// <returns>反序列化后的响应对象</returns>
        public async Task<TResponse> SendAsync<TResponse>(IHttpRequest request, CancellationToken cancellationToken = default)
        {
            // Only DynamicHttpRequest is accepted; any other IHttpRequest implementation throws
            // ArgumentException before anything is built or sent.
            if (request is not DynamicHttpRequest dynamicRequest)
            {
                throw new ArgumentException("请求必须是 DynamicHttpRequest<TResponse> 类型");
            }

            // Disposing the message at the end of SendAsync also disposes its content, so streams
            // wrapped into multipart parts are closed after the call.
            using var httpRequest = CreateHttpRequestMessage<TResponse>(dynamicRequest);

            TResponse response = default;
            // Stays false unless a response with a 2xx status arrives; the finally block uses it
            // to choose the log level.
            bool isSuccessStatusCode = false;
            var strLog = new StringBuilder();

            strLog.AppendLine("┏━━━━━━━━━━━━━━━━━━━━━━ HTTP 请求开始 ━━━━━━━━━━━━━━━━━━━━━━");
            strLog.AppendFormat("┣ {0} {1}", httpRequest.Method, httpRequest.RequestUri);
            strLog.AppendLine();
            // Request details are captured before sending, so they are logged even when the send
            // throws.
            strLog.AppendLine(await httpRequest.ProfilerAsync().ConfigureAwait(false));

            try
            {
                // Cancellation and transport errors surface as exceptions here and go through the
                // catch block.
                using var httpResponseMessage = await _httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
                isSuccessStatusCode = httpResponseMessage.IsSuccessStatusCode;
                (response, var strLogProfiler) = await httpResponseMessage.ProfilerAsync<TResponse>(_jsonOptions).ConfigureAwait(false);
                strLog.AppendLine(strLogProfiler);

                // A non-2xx status does not throw; whatever ProfilerAsync produced is returned,
                // and only the log level changes to Error.
                return response;
            }
            catch (Exception ex)
            {
                // The exception text and stack trace join the same log entry instead of a separate
                // one.
                strLog.AppendLine("┣");
                strLog.AppendLine("┣--------------------- 异常信息 ---------------------");
                strLog.AppendFormat("┣ {0}", ex.ToString()); strLog.AppendLine();
                strLog.AppendFormat("┣ {0}", ex.StackTrace); strLog.AppendLine();

                isSuccessStatusCode = false;
                // Bare throw keeps the original stack trace; the finally block still writes the
                // log.
                throw;
            }
            finally
            {
                // All lines collected for this call are written as one entry: Error on a non-2xx
                // status or an exception, Information otherwise.
                strLog.AppendLine("┗━━━━━━━━━━━━━━━━━━━━━━ HTTP 请求结束 ━━━━━━━━━━━━━━━━━━━━━━");

                if (!isSuccessStatusCode)
                {
                    _logger.LogError(strLog.ToString().Trim());
                }
                else
                {
                    _logger.LogInformation(strLog.ToString().Trim());
                }
            }
        }
        // 创建HTTP请求消息
        private HttpRequestMessage CreateHttpRequestMessage<TResponse>(DynamicHttpRequest request)
        {
            // 处理相对路径
            var baseAddress = request.BaseAddress ?? _httpClient.BaseAddress;
            var uri = baseAddress != null
                ? new UriBuilder(new Uri(baseAddress, request.Path ?? "/"))
                : new UriBuilder(request.Path ?? "/");

            // 添加查询参数
            if (request.QueryParams != null && request.QueryParams.Count > 0)
            {
                // Entries with null or empty values are dropped and keys and values are
                // percent-encoded, e.g. {q:"a b", page:"2"} gives q=a%20b&page=2.
                var queryString = string.Join("&", request.QueryParams
                     .Where(q => !string.IsNullOrEmpty(q.Value))
                    .Select(q => $"{Uri.EscapeDataString(q.Key)}={Uri.EscapeDataString(q.Value)}"));

                // A query already present in Path is kept and the new pairs are appended, e.g.
                // Path "list?x=1" with page=2 gives x=1&page=2.
                if (!string.IsNullOrWhiteSpace(queryString))
                    uri.Query = string.IsNullOrWhiteSpace(uri.Query.Trim('?')) ? queryString : $"{uri.Query.TrimStart('?')}&{queryString}";
            }

            var httpRequest = new HttpRequestMessage(request.Method, uri.Uri);
            // When the service lookup returns an accessor with a live HttpContext, headers of the
            // incoming request are forwarded to the outgoing one.
            var httpContextAccessor = App.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>();
            if (httpContextAccessor?.HttpContext != null)
            {
                if (httpContextAccessor.HttpContext.Request?.Headers != null)
                {
                    foreach (var header in httpContextAccessor.HttpContext.Request.Headers)
                    {
                        // Names in IgnoreHeaderNames are skipped, compared case-insensitively.
                        if (!IgnoreHeaderNames.Contains(header.Key, StringComparer.OrdinalIgnoreCase))
                        {
                            // Multi-valued headers are joined into one string.
                            // TryAddWithoutValidation returns false for content headers such as
                            // Content-Type, so those are not forwarded.
                            httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value.ToString());
                        }
                    }
                }
            }

            // 添加请求头
            foreach (var header in request.HeaderParams.Where(h => h.Value != null))
            {
                // Explicit headers are added after the forwarded ones; on a name clash the value
                // is appended alongside the forwarded value rather than replacing it.
                httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // 处理文件上传部分
            if (request.FileParams != null && request.FileParams.Count > 0)
            {
                // Any FileParams forces multipart, and the Body's properties become extra form
                // fields in the same payload.
                var multipartFormDataContent = new MultipartFormDataContent();
                foreach (var fileParam in request.FileParams)
                {
                    // Null entries and entries without Content add no part.
                    if (fileParam != null && fileParam.Content != null)
                    {
                        AddContent(multipartFormDataContent, fileParam.Content, fileParam.Name, request.FilePrefix);
                    }
                }

                if (request.Body != null)
                {
                    // RouteValueDictionary turns the body object's public properties into
                    // name/value pairs.
                    var dictionary = new RouteValueDictionary(request.Body);
                    var bodyType = request.Body.GetType();
                    var formName = string.Empty;

                    foreach (var item in dictionary)
                    {
                        if (item.Value != null)
                        {
                            // The field name follows serialization attributes on the matching
                            // property of the body type.
                            formName = GetFormName(bodyType, item.Key);
                            AddContent(multipartFormDataContent, item.Value, formName, request.FilePrefix);
                        }
                    }
                }

                httpRequest.Content = multipartFormDataContent;
            }
            else //处理请求体
            if (request.Body != null)
            {
                // The runtime type is needed both to inspect property values for files and to map
                // form names.
                var bodyType = request.Body.GetType();

                // 处理请求体
                if (HasFileParams(request.Body, bodyType))
                {
                    // A body with at least one file-like property value goes multipart even
                    // without FileParams; its other properties become plain text or JSON fields.
                    var multipartFormDataContent = new MultipartFormDataContent();
                    var dictionary = new RouteValueDictionary(request.Body);

                    foreach (var item in dictionary)
                    {
                        if (item.Value != null)
                        {
                            var formName = GetFormName(bodyType, item.Key);
                            AddContent(multipartFormDataContent, item.Value, formName, request.FilePrefix);
                        }
                    }

                    httpRequest.Content = multipartFormDataContent;
                }
                else if (_httpClient.DefaultRequestHeaders.Accept.Any(x => x.MediaType.Contains(MediaTypeNames.Application.FormUrlEncoded, StringComparison.OrdinalIgnoreCase) ||
                                                                                x.MediaType.Contains(MediaTypeNames.Multipart.FormData, StringComparison.OrdinalIgnoreCase)))
                {
                    // Used when a default Accept header contains form-urlencoded or
                    // multipart/form-data. Every property is sent with ToString. If two properties
                    // map to the same form name, ToDictionary throws.
                    var formPostData = new RouteValueDictionary(request.Body)
                        .ToDictionary(x => GetFormName(bodyType, x.Key), x => x.Value?.ToString());

                    httpRequest.Content = new FormUrlEncodedContent(formPostData);
                }
                else if (_httpClient.DefaultRequestHeaders.Accept.Any(x => x.MediaType.Contains("/xml", StringComparison.OrdinalIgnoreCase)))
                {
                    var xmlContent = string.Empty;
                    // Used when any default Accept media type contains "/xml". XmlSerializer
                    // requires the body type to be public with a parameterless constructor.
                    var serializer = new XmlSerializer(request.Body.GetType());
                    using (var stringWriter = new StringWriter())
                    {
                        serializer.Serialize(stringWriter, request.Body);
                        xmlContent = stringWriter.ToString();
                    }

                    // Content-Type is the first Accept media type containing "/xml", e.g.
                    // application/xml or text/xml.
                    httpRequest.Content = new StringContent(xmlContent, Encoding.UTF8, _httpClient.DefaultRequestHeaders.Accept.First(x => x.MediaType.Contains("/xml", StringComparison.OrdinalIgnoreCase)).MediaType);
                }
                else
                {
                    // JSON is the fallback when no Accept header selects forms or XML.
                    var strJson = System.Text.Json.JsonSerializer.Serialize(request.Body, _jsonOptions);
                    // Content-Type is the first Accept media type containing "/json", otherwise
                    // application/json.
                    var jsonMediaType = _httpClient.DefaultRequestHeaders.Accept.FirstOrDefault(x => x.MediaType.Contains("/json", StringComparison.OrdinalIgnoreCase))?.MediaType
                        ?? MediaTypeNames.Application.Json;
                    httpRequest.Content = new StringContent(strJson, Encoding.UTF8, jsonMediaType);
                }
            }

            return httpRequest;
        }

        /// <summary>
        /// Looks up a public property named exactly key and returns the first non-blank, trimmed
        /// name from JsonPropertyName, Newtonsoft JsonProperty, XmlElement or DataMember, in that
        /// order. For example, [JsonPropertyName(" user_id ")] on UserId gives "user_id".
        /// </summary>
        private string GetFormName(Type type, string key)
        {
            var prop = type.GetProperty(key);
            // Keys with no matching public property, e.g. from a dictionary body, are used
            // unchanged.
            if (prop is null) return key;

            //1：优先取 System.Text.Json 特性
            var jsonPropertyNameAttribute = prop.GetCustomAttribute<JsonPropertyNameAttribute>(true);
            if (jsonPropertyNameAttribute is not null && !string.IsNullOrWhiteSpace(jsonPropertyNameAttribute.Name))
            {
                return jsonPropertyNameAttribute.Name.Trim();
            }

            //2：再取 Newtonsoft.Json 特性
            var jsonPropertyAttribute = prop.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>(true);
            if (jsonPropertyAttribute is not null && !string.IsNullOrWhiteSpace(jsonPropertyAttribute.PropertyName))
            {
                return jsonPropertyAttribute.PropertyName.Trim();
            }

            //3：再取 System.Xml 特性
            var xmlElementAttribute = prop.GetCustomAttribute<XmlElementAttribute>(true);
            if (xmlElementAttribute is not null && !string.IsNullOrWhiteSpace(xmlElementAttribute.ElementName))
            {
                return xmlElementAttribute.ElementName.Trim();
            }

            //4：再取 System.Runtime.Serialization 特性
            var dataMemberAttribute = prop.GetCustomAttribute<DataMemberAttribute>(true);
            if (dataMemberAttribute is not null && !string.IsNullOrWhiteSpace(dataMemberAttribute.Name))
            {
                return dataMemberAttribute.Name.Trim();
            }

            //5：返回原始Key，不做任何处理
            return key;
        }

        // 检查请求体是否包含文件属性
        private bool HasFileParams(object body, Type? bodyType = null)
        {
            // Returns false for a null body; otherwise true when any property that is not an
            // indexer currently holds a file-like value according to IsFileData.
            var result = false;
            if (body == null) return result;

            if (bodyType == null)
                bodyType = body?.GetType();
            if (bodyType == null) return result;

            // Indexers are excluded because GetValue on them needs index arguments.
            result = bodyType.GetProperties().Any(p => p.GetIndexParameters().Length == 0 && IsFileData(body, p));

            return result;
        }

        // 判断是否为文件属性
        private bool IsFileData(object body, PropertyInfo property)
        {
            // True for IFormFile, IFormFileCollection, any Stream, a non-empty byte array, or a
            // non-blank string that is a data: URI, passes IsBase64ByString or names an existing
            // file. Null, empty arrays and all other types give false.
            var result = false;
            if (body == null) return result;

            // Reading the value runs the property's getter.
            var value = property.GetValue(body);
            if (value == null) return result;

            if (value is IFormFile)
            {
                result = true;
            }
            else if (value is IFormFileCollection)
            {
                result = true;
            }
            else if (value is Stream)
            {
                result = true;
            }
            else if (value is byte[] bytes && bytes.Length > 0)
            {
                result = true;
            }
            else if (value is string bStr && !string.IsNullOrWhiteSpace(bStr))
            {
                if (bStr.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || bStr.IsBase64ByString())
                {
                    result = true;
                }
                else
                {
                    // Any string naming a file visible to this process counts, so a text property
                    // whose value is an existing path makes the body multipart and is uploaded as
                    // that file.
                    if (File.Exists(bStr))
                    {
                        result = true;
                    }
                }
            }


            return result;
        }

        // 添加MultipartFormDataContent
        private void AddContent(MultipartFormDataContent content, object value, string formName, string filePrefix)
        {
            // Octet-stream is the starting default, replaced by detection from the file name or
            // bytes where possible.
            var contentType = MediaTypeNames.Application.Octet;
            // 如果是文件
            if (value is IFormFile formFile)
            {
                // 将IFormFile转换为StreamContent
                var streamContent = new StreamContent(formFile.OpenReadStream());
                // IFormFile parts keep their own field name and file name; formName is not used.
                // Names are quoted for the Content-Disposition header.
                streamContent.Headers.ContentType = new MediaTypeHeaderValue(formFile.ContentType ?? MediaTypeNames.Application.Octet);
                content.Add(streamContent, $"\"{formFile.Name}\"", $"\"{formFile.FileName}\"");
            }
            else if (value is IFormFileCollection formFiles)
            {
                // Each file in the collection becomes its own part under its own Name.
                foreach (var file in formFiles)
                {
                    var fileContent = new StreamContent(file.OpenReadStream());
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType ?? MediaTypeNames.Application.Octet);
                    content.Add(fileContent, $"\"{file.Name}\"", $"\"{file.FileName}\"");
                }
            }
            else if (value is Stream stream)
            {
                // The stream is wrapped, not copied; it is read while sending and closed when the
                // request content is disposed.
                var sContent = new StreamContent(stream);

                // File name comes from GetFileInfo with the prefix, and the content type is
                // inferred from that name.
                var (fileName, _) = stream.GetFileInfo(filePrefix);
                contentType = fileName.GetContentTypeFromFilename();

                sContent.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? MediaTypeNames.Application.Octet);
                content.Add(sContent, $"\"{formName}\"", $"\"{fileName}\"");
            }
            else if (value is byte[] bytes)
            {
                // Content type comes from GetContentTypeFromBytes and the file name from
                // GetFileInfo with the prefix.
                var bContent = new StreamContent(new MemoryStream(bytes));

                contentType = bytes.GetContentTypeFromBytes();
                bContent.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? MediaTypeNames.Application.Octet);
                content.Add(bContent, $"\"{formName}\"", $"\"{bytes.GetFileInfo(filePrefix).FileName}\"");
            }
            else if (value is string str)
            {
                // Same test as IsFileData, so a string counted as file data there is sent as a
                // file part here.
                if (str.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || str.IsBase64ByString())
                {
                    // Decoded bytes are then handled like a byte array.
                    var bytesFromBase64 = str.GetBytesFromBase64String();
                    var base64Content = new StreamContent(new MemoryStream(bytesFromBase64));

                    contentType = bytesFromBase64.GetContentTypeFromBytes();
                    base64Content.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? MediaTypeNames.Application.Octet);
                    content.Add(base64Content, $"\"{formName}\"", $"\"{bytesFromBase64.GetFileInfo(filePrefix).FileName}\"");
                }
                else
                {
                    // An existing path is opened for reading and sent under its own file name.
                    if (File.Exists(str))
                    {
                        var fileInfo = new FileInfo(str);

                        var fileContent = new StreamContent(fileInfo.OpenRead());
                        contentType = fileInfo.Name.GetContentTypeFromFilename();

                        fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? MediaTypeNames.Application.Octet);
                        content.Add(fileContent, $"\"{formName}\"", $"\"{Path.GetFileName(str)}\"");
                        return;
                    }
                    else
                    {
                        // Any other string is sent as a plain UTF-8 text field.
                        content.Add(new StringContent(str, Encoding.UTF8), $"\"{formName}\"");
                    }
                }
            }
            else
            {
                // Values IsSimpleType accepts use ToString; others are serialized as JSON, e.g.
                // new { Id = 1 } becomes {"id":"1"} with the default options.
                var strValue = value.GetType().IsSimpleType() ? value.ToString() : System.Text.Json.JsonSerializer.Serialize(value, _jsonOptions);
                content.Add(new StringContent(strValue, Encoding.UTF8), $"\"{formName}\"");
            }
        }

        /// <summary>
        /// Incoming-request headers never forwarded to the outgoing request.
        /// </summary>
        private static readonly string[] IgnoreHeaderNames = new string[] { "host", "origin", "authorization", "cookie" };
    }
}
