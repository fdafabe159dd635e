/*
 * Creates DispatchProxy-based clients for an interface T. Each one is bound to a named HttpClient
 * from IHttpClientFactory, the logger factory and an optional base address.
 */
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace VelraTro.Http.Client
{
    /// <summary>
    /// 声明代工厂维护类
    /// </summary>
    public class HttpDeclarativeFactory
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// 声明代工厂
        /// </summary>
        /// <param name="httpClientFactory"></param>
        /// <param name="loggerFactory"></param>
        public HttpDeclarativeFactory(IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
        {
            _httpClientFactory = httpClientFactory;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// 创建声明代实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="baseAddress"></param>
        /// <returns></returns>
        public T Create<T>(string baseAddress = null) where T : IHttpDeclarative
        {
            var proxy = DispatchProxy.Create<T, HttpDeclarativeProxy>();
            var dispatchProxy = (HttpDeclarativeProxy)(object)proxy;

            HttpClient httpClient = null;
            if (string.IsNullOrWhiteSpace(baseAddress))
            {
                // Without a base address the client registered as "DefaultHttpClient" is used.
                httpClient = _httpClientFactory.CreateClient("DefaultHttpClient");
            }
            else
            {
                // The base address string itself is the client name, so each distinct address
                // resolves its own named client.
                httpClient = _httpClientFactory.CreateClient(baseAddress);
            }

            // A non-blank address must parse as an absolute URI, otherwise the Uri constructor
            // throws.
            dispatchProxy.SetHttpClient(httpClient, _loggerFactory, string.IsNullOrWhiteSpace(baseAddress) ? null : new Uri(baseAddress));

            return proxy;
        }
    }
}
