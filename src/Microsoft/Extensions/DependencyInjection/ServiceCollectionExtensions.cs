using System.Net.Http.Headers;
using System.Reflection;
using System.Security;
using System.Security.Authentication;

using VelraTro.Http.Client;

using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// <see cref="IServiceCollection"/> 扩展类
/// </summary>
public static class ServiceCollectionExtensions
{
    private const string DEFAULT_USER_AGENT = "VelraTro.Http.Client/1.0";

    /// <summary>
    /// <see cref="IServiceCollection"/> 扩展方法
    /// <para>扫描所有 ElreLia.Http.IHttpDeclarative 并注册</para>
    /// </summary>
    /// <param name="services"><see cref="IServiceCollection"/> 对象</param>
    /// <param name="assembly">程序集</param>
    /// <param name="baseAddress">默认基础地址</param>
    /// <param name="mediaType">媒体类型</param>
    /// <returns><see cref="IServiceCollection"/> 对象</returns>
    public static IServiceCollection ScanHttpApi(this IServiceCollection services, Assembly assembly, string? baseAddress = null, string? mediaType = null)
    {
        // Must run before the provider is built below, or HttpDeclarativeFactory would not be
        // registered.
        services.AddHttpDeclarative(baseAddress, mediaType);
        // 此处不能直接使用构造函数注入，不支持构造函数注入
        var httpDeclarativeFactory = services.BuildServiceProvider().GetRequiredService<HttpDeclarativeFactory>();

        foreach (var type in assembly.ExportedTypes.Where(type => type.IsInterface && typeof(IHttpDeclarative).IsAssignableFrom(type)))
        {
            // TryAdd keeps any registration already made for the interface. The proxy is created
            // once, on first resolve, with this call's base address.
            services.TryAddSingleton(type, provider => httpDeclarativeFactory.Create(type, baseAddress));
        }

        return services;
    }

    /// <summary>
    /// 创建 Http 声明式对象
    /// </summary>
    /// <param name="factory">Http 声明式工厂</param>
    /// <param name="interfaceType">Http 声明式接口类型</param>
    /// <param name="baseAddress">默认基础地址</param>
    /// <returns><see cref="IHttpDeclarative"/> 对象</returns>
    /// <exception cref="InvalidOperationException"></exception>
    private static object Create(this HttpDeclarativeFactory factory, Type interfaceType, string? baseAddress = null)
    {
        // 使用反射创建泛型方法
        var method = typeof(HttpDeclarativeFactory).GetMethod(nameof(HttpDeclarativeFactory.Create))!.MakeGenericMethod(interfaceType);
        try
        {
            // Invoke wraps exceptions from Create in TargetInvocationException, which is wrapped
            // again here with the interface name.
            return method.Invoke(factory, new object?[] { baseAddress })!;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"无法创建{interfaceType.Name}的代理实例", ex);
        }
    }

    /// <summary>
    /// 添加 ElreLia.Http.IHttpDeclarative 配置，为 <see cref="BaseClient"/> 提供服务
    /// </summary>
    /// <param name="services"><see cref="IServiceCollection"/> 对象</param>
    /// <param name="baseAddress">默认基础地址</param>
    /// <param name="mediaType">媒体类型</param>
    /// <returns><see cref="IServiceCollection"/> 对象</returns>
    private static IServiceCollection AddHttpDeclarative(this IServiceCollection services, string? baseAddress = null, string? mediaType = null)
    {
        // With no base address the client is named "DefaultHttpClient", which HttpDeclarativeFactory
        // creates; only the handler settings below apply to it, not the header or timeout
        // settings. Otherwise the client is named after the base address itself.
        var clientBuilder = string.IsNullOrWhiteSpace(baseAddress)
            ? HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, "DefaultHttpClient")
            : HttpClientFactoryServiceCollectionExtensions.AddHttpClient(services, baseAddress, client =>
              {
                  // 设置请求报文头
                  client.BaseAddress = new Uri(baseAddress);
                  client.DefaultRequestHeaders.Accept.Clear();

                  if (string.IsNullOrWhiteSpace(mediaType))
                  {
                      // Assigns the captured parameter, so once set it stays in place for later
                      // clients built from this configuration.
                      mediaType = "application/json";  // 设置为 json 格式
                  }
                  client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));

                  // 设置用户代理
                  var currentAssembly = Assembly.GetExecutingAssembly().GetName();
                  client.DefaultRequestHeaders.UserAgent.Clear();
                  // Uses the running assembly's name and version; the DEFAULT_USER_AGENT constant
                  // is not used here.
                  client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(currentAssembly.Name!, currentAssembly.Version!.ToString()));

                  // 设置持久连接
                  client.DefaultRequestHeaders.Connection.Add("keep-alive");

                  // 默认连接超时时间为无限
                  client.Timeout = Timeout.InfiniteTimeSpan;

                  // 标明无缓存
                  client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue() { NoCache = true, };

                  return;
              });

        if (clientBuilder is not null)
        {
            // Applies to every client this builder creates. System proxy settings are ignored, and
            // TLS is limited to 1.2 and 1.3.
            clientBuilder.ConfigurePrimaryHttpMessageHandler(() =>
                new HttpClientHandler
                {
                    UseProxy = false,
                    AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.Brotli,
                    SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                });
        }

        // TryAdd keeps the first factory if this is called more than once.
        services.TryAddSingleton<HttpDeclarativeFactory>();

        return services;
    }
}
