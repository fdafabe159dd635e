/*
 * Intercepts calls on an interface proxy and turns each call into a DynamicHttpRequest. The
 * method's HttpMethodAttribute gives the verb and path template. Each argument then goes into the
 * path, body, file, query or header slot by its attribute, or failing that by verb. The request is
 * sent through a new HttpDeclarative by reflection on SendAsync<T>, and the resulting Task becomes
 * the call's return value. SetHttpClient must run before any call, because Invoke relies on the
 * client and logger factory it stores.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace VelraTro.Http.Client
{
    /// <summary>
    /// 声明代理实现（无需实现接口）
    /// </summary>
    public class HttpDeclarativeProxy : DispatchProxy
    {
        /// <summary>
        /// Set only by SetHttpClient; a proxy used before that has no client.
        /// </summary>
        private HttpClient _httpClient;
        private Uri _baseAddress;
        private ILoggerFactory _loggerFactory;
        private ILogger _logger;

        /// <summary>
        /// 初始化高级代理
        /// </summary>
        public HttpDeclarativeProxy() { }

        /// <summary>
        /// 设置HTTP客户端
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="loggerFactory"></param>
        /// <param name="baseAddress"></param>
        public void SetHttpClient(HttpClient httpClient, ILoggerFactory loggerFactory, Uri baseAddress = null)
        {
            _httpClient = httpClient;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<HttpDeclarativeProxy>();
            // A null address leaves the base to BaseAddressAttribute or the client's own
            // BaseAddress.
            _baseAddress = baseAddress;
        }

        /// <summary>
        /// 调用代理方法
        /// </summary>
        /// <param name="targetMethod"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            ArgumentNullException.ThrowIfNull(targetMethod, nameof(targetMethod));
            // Methods without parameters still arrive with an empty array, not null.
            ArgumentNullException.ThrowIfNull(args, nameof(args));

            // 获取方法上的HTTP请求特性
            var httpMethodAttribute = targetMethod.GetCustomAttribute<HttpMethodAttribute>();
            if (httpMethodAttribute == null)
            {
                throw new InvalidOperationException($"方法 {targetMethod.Name} 必须标记HTTP方法特性");
            }

            // Prefix for generated upload file names: the interface name, or the method name when
            // there is no declaring type.
            var filePrefix = targetMethod.DeclaringType?.Name ?? targetMethod.Name;
            var request = new DynamicHttpRequest(httpMethodAttribute.Path, httpMethodAttribute.Method, filePrefix);

            if (_baseAddress != null)
            {
                request.BaseAddress = _baseAddress;
            }

            // A BaseAddressAttribute on the interface overrides the address given to
            // SetHttpClient.
            if (targetMethod.DeclaringType.IsDefined(typeof(BaseAddressAttribute)))
            {
                var baseAddrAttr = targetMethod.DeclaringType.GetCustomAttribute<BaseAddressAttribute>();
                if (baseAddrAttr != null)
                {
                    request.BaseAddress = baseAddrAttr.BaseAddress;
                }
            }

            // 存储路径
            string processedPath = httpMethodAttribute.Path;

            // 获取方法参数
            var parameters = targetMethod.GetParameters();
            // The request Path is replaced only if at least one placeholder was filled.
            bool pathParamProcessed = false;
            var cancellationToken = default(CancellationToken);

            // 处理参数
            for (int i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var argValue = args[i];

                // 跳过CancellationToken参数
                if (parameter.ParameterType == typeof(CancellationToken))
                {
                    // Only a non-default token is kept; if several are passed, the last wins.
                    if (argValue is CancellationToken argCancellationToken && argCancellationToken != default)
                        cancellationToken = argCancellationToken;

                    continue;
                }

                // Null arguments give null, which path substitution replaces with an empty string.
                var strValue = argValue?.ToString();

                // 处理路径参数
                var pathAttr = parameter.GetCustomAttribute<PathAttribute>();
                var pathName = string.IsNullOrWhiteSpace(pathAttr?.Name) ? parameter.Name : pathAttr.Name;
                // A [Path] parameter fills {name} only when the template contains it, e.g.
                // "users/{id}" with id=5 gives "users/5"; otherwise the parameter falls through to
                // the later checks. The value is inserted without escaping.
                if (pathAttr != null && processedPath.Contains("{" + pathName + "}"))
                {
                    processedPath = processedPath.Replace("{" + pathName + "}", strValue);
                    pathParamProcessed = true;
                    continue;
                }

                // 处理请求体
                var bodyAttr = parameter.GetCustomAttribute<BodyAttribute>();
                // A null body argument keeps any body set earlier.
                if (bodyAttr != null)
                {
                    // 如果不为空，才设置值
                    if (argValue != null)
                        request.Body = argValue;

                    continue;
                }

                var fileAttr = parameter.GetCustomAttribute<FileAttribute>();
                if (fileAttr != null)
                {
                    // Null file arguments add nothing; the field name is the attribute's Name or
                    // the parameter name.
                    if (argValue == null) continue;

                    var itemName = string.IsNullOrWhiteSpace(fileAttr.Name) ? parameter.Name : fileAttr.Name;
                    request.FileParams.Add(new FileParam(itemName, argValue, "", "", filePrefix));
                    continue;
                }

                // 处理查询参数
                var queryAttr = parameter.GetCustomAttribute<QueryAttribute>();
                // Query and header values that are blank are skipped. Adding the same name twice,
                // compared case-insensitively, throws from Dictionary.Add.
                if (queryAttr != null)
                {
                    // 1：处理特性
                    if (!string.IsNullOrWhiteSpace(strValue))
                    {
                        var itemName = string.IsNullOrWhiteSpace(queryAttr.Name) ? parameter.Name : queryAttr.Name;
                        if (!string.IsNullOrWhiteSpace(itemName))
                            request.QueryParams.Add(itemName, strValue);
                    }
                }
                else
                {
                    // 处理请求头
                    var headerAttr = parameter.GetCustomAttribute<HeaderAttribute>();
                    if (headerAttr != null)
                    {
                        if (!string.IsNullOrWhiteSpace(strValue))
                        {
                            var itemName = string.IsNullOrWhiteSpace(headerAttr.Name) ? parameter.Name : headerAttr.Name;
                            if (!string.IsNullOrWhiteSpace(itemName))
                                request.HeaderParams.Add(itemName, strValue);
                        }
                    }
                    else
                    if (processedPath.Contains("{" + parameter.Name + "}"))
                    {
                        // An unattributed parameter whose name appears as {name} in the template
                        // fills that placeholder.
                        processedPath = processedPath.Replace("{" + parameter.Name + "}", strValue);
                        pathParamProcessed = true;
                    }
                    else //处理默认 Post/Put
                    if ((httpMethodAttribute.Method == HttpMethod.Post || httpMethodAttribute.Method == HttpMethod.Put))
                    {
                        // Unattributed POST and PUT arguments: form files become FileParams and
                        // anything else becomes Body, with a later argument replacing an earlier
                        // body.
                        if (argValue is IFormFile formFile)
                        {
                            request.FileParams.Add(new FileParam(formFile.Name, argValue, formFile.ContentType, formFile.FileName, filePrefix));
                        }
                        else if (argValue is IFormFileCollection formFiles)
                        {
                            foreach (var item in formFiles)
                            {
                                request.FileParams.Add(new FileParam(item.Name, item, item.ContentType, item.FileName, filePrefix));
                            }
                        }
                        else
                        {
                            request.Body = argValue;
                        }
                    }
                    else //处理默认 Get/Delete/Head
                    if (httpMethodAttribute.Method == HttpMethod.Get || httpMethodAttribute.Method == HttpMethod.Delete || httpMethodAttribute.Method == HttpMethod.Head)
                    {
                        // Unattributed GET, DELETE and HEAD arguments become query pairs named
                        // after the parameter; null values are dropped when the query string is
                        // built. Unattributed arguments of other verbs are ignored.
                        var itemName = parameter.Name;
                        if (!string.IsNullOrWhiteSpace(itemName))
                            request.QueryParams.Add(itemName, strValue);
                    }
                }
            }

            if (pathParamProcessed)
            {
                request.Path = processedPath;
            }

            var responseType = GetResponseType(targetMethod);

            // 调用HttpDeclarative的异步方法
            var sendMethod = typeof(HttpDeclarative).GetMethod("SendAsync").MakeGenericMethod(responseType);
            // A new HttpDeclarative is built for each call, with default JSON options and the
            // stored client. Reflection invokes SendAsync<T> with the request and token and
            // returns the Task it produces.
            var httpDeclarative = new HttpDeclarative(_httpClient, _loggerFactory);
            // 调用 SendAsync<T>(request, cancellationToken)，传递 CancellationToken
            return sendMethod.Invoke(httpDeclarative, [request, cancellationToken]);
        }

        // 获取返回类型
        private Type GetResponseType(MethodInfo method)
        {
            // Task<User> gives User; any other return type gives string, so a plain Task method
            // receives a Task<string>, which is also a Task.
            var returnType = method.ReturnType;

            // 如果返回类型是 Task<TResponse>，获取Task<>的泛型参数类型
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                return returnType.GetGenericArguments()[0];
            }

            // 无返回值的 Task：响应体按字符串读取后丢弃
            return typeof(string);
        }
    }
}
