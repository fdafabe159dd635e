/*
 * Creates a proxy for interface T bound to a caller-supplied HttpClient and logger factory, with
 * no base address. Requests then take their base from BaseAddressAttribute or the client's own
 * BaseAddress.
 */
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace VelraTro.Http.Client
{
    /// <summary>
    /// 声明代理生成器
    /// </summary>
    public static class HttpDeclarativeProxyGenerator
    {
        /// <summary>
        /// 创建声明代理实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="httpClient"></param>
        /// <param name="loggerFactory"></param>
        /// <returns></returns>
        public static T Create<T>(HttpClient httpClient, ILoggerFactory loggerFactory) where T : class
        {
            var proxy = DispatchProxy.Create<T, HttpDeclarativeProxy>();
            ((HttpDeclarativeProxy)(object)proxy).SetHttpClient(httpClient, loggerFactory);
            return proxy;
        }
    }
}
