using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.Core;

/// <summary>
/// 应用全局服务访问类
/// </summary>
public static class App
{
    /// <summary>
    /// 应用根服务提供器，由宿主在启动时设置
    /// </summary>
    public static IServiceProvider? RootServices { get; set; }

    /// <summary>
    /// 获取服务，未设置服务提供器或服务未注册时返回 null
    /// </summary>
    /// <typeparam name="T">服务类型</typeparam>
    /// <returns>服务实例</returns>
    public static T? GetService<T>() where T : class => RootServices?.GetService<T>();
}
