namespace VelraTro.Http.Client
{
    /// <summary>
    /// HTTP请求模型接口
    /// </summary>
    public interface IHttpRequest
    {
    }
}
