#nullable enable

namespace VelraTro.Http.Client;

/// <summary>
/// 设置默认的 <see cref="BaseClient"/> 的基础地址
/// </summary>
[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, AllowMultiple = false)]
public class BaseAddressAttribute : Attribute
{
    /// <summary>
    /// 设置默认的 <see cref="BaseClient"/> 的基础地址
    /// </summary>
    /// <param name="baseAddress">基础地址</param>
    public BaseAddressAttribute(string baseAddress)
    {
        BaseAddress = new Uri(baseAddress);
    }

    /// <summary>
    /// 基础地址
    /// </summary>
    public Uri? BaseAddress { get; set; }
}

/// <summary>
/// 方法参数请求体设置
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public class BodyAttribute : Attribute
{
    /// <summary>
    /// 方法参数请求体设置
    /// </summary>
    public BodyAttribute() { }
}

/// <summary>
/// 方法<see cref="HttpMethod.Delete"/>请求
/// </summary>
public class DeleteAttribute : HttpMethodAttribute
{
    /// <summary>
    /// 方法<see cref="HttpMethod.Delete"/>请求
    /// </summary>
    /// <param name="path">方法路径</param>
    public DeleteAttribute(string path) : base(path, HttpMethod.Delete) { }
}

/// <summary>
/// 参数文件参数
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public class FileAttribute : Attribute
{
    /// <summary>
    /// 参数文件参数
    /// </summary>
    /// <param name="name">参数名</param>
    public FileAttribute(string name = "file")
    {
        Name = name;
    }

    /// <summary>
    /// 参数名
    /// </summary>
    public string Name { get; }
}

/// <summary>
/// 方法<see cref="HttpMethod.Get"/>请求
/// </summary>
public class GetAttribute : HttpMethodAttribute
{
    /// <summary>
    /// 方法<see cref="HttpMethod.Get"/>请求
    /// </summary>
    /// <param name="path">方法路径</param>
    public GetAttribute(string path) : base(path, HttpMethod.Get) { }
}

/// <summary>
/// 方法参数请求报文头设置
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public class HeaderAttribute : Attribute
{
    /// <summary>
    /// 方法参数请求报文头设置
    /// </summary>
    /// <param name="name">报文头名称</param>
    public HeaderAttribute(string? name = null)
    {
        Name = name;
    }

    /// <summary>
    /// 报文头名称
    /// </summary>
    public string? Name { get; }
}

/// <summary>
/// Http方法请求属性类
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface)]
public class HttpMethodAttribute : Attribute
{
    /// <summary>
    /// Http方法请求属性类
    /// </summary>
    /// <param name="path">请求的方法路径</param>
    /// <param name="method">请求方法</param>
    public HttpMethodAttribute(string path, HttpMethod method)
    {
        Path = path;
        Method = method;
    }

    /// <summary>
    /// 请求方法路径
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// 请求方法
    /// </summary>
    public HttpMethod Method { get; }
}

/// <summary>
/// Path参数属性类
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public class PathAttribute : Attribute
{
    /// <summary>
    /// Path参数属性类
    /// </summary>
    /// <param name="name">参数名称</param>
    public PathAttribute(string? name = null)
    {
        Name = name;
    }

    /// <summary>
    /// 参数名称
    /// </summary>
    public string? Name { get; }
}

/// <summary>
/// 方法<see cref="HttpMethod.Post"/>请求
/// </summary>
public class PostAttribute : HttpMethodAttribute
{
    /// <summary>
    /// 方法<see cref="HttpMethod.Post"/>请求
    /// </summary>
    /// <param name="path">方法路径</param>
    public PostAttribute(string path) : base(path, HttpMethod.Post) { }
}

/// <summary>
/// 方法<see cref="HttpMethod.Put"/>请求
/// </summary>
public class PutAttribute : HttpMethodAttribute
{
    /// <summary>
    /// 方法<see cref="HttpMethod.Put"/>请求
    /// </summary>
    /// <param name="path">方法路径</param>
    public PutAttribute(string path) : base(path, HttpMethod.Put) { }
}

/// <summary>
/// Query参数属性类
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public class QueryAttribute : Attribute
{
    /// <summary>
    /// Query参数属性类
    /// </summary>
    /// <param name="name">参数名称</param>
    public QueryAttribute(string? name = null)
    {
        Name = name;
    }

    /// <summary>
    /// 参数名称
    /// </summary>
    public string? Name { get; }
}
