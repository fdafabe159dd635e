namespace VelraTro.Http.Client
{
    /// <summary>
    /// 动态HTTP请求模型
    /// </summary>    
    public class DynamicHttpRequest : IHttpRequest
    {
        /// <summary>
        /// 初始化请求
        /// </summary>
        /// <param name="path"></param>
        /// <param name="method"></param>
        /// <param name="filePrefix"></param>
        public DynamicHttpRequest(string path, HttpMethod method, string filePrefix = "")
        {
            // The path is relative; SendAsync resolves it against BaseAddress, or else against the
            // HttpClient's BaseAddress.
            Path = path;
            Method = method;
            FilePrefix = filePrefix;
            // Query and header names are case-insensitive, so adding "id" and then "ID" with Add
            // throws ArgumentException.
            QueryParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HeaderParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A non-empty file list makes the request multipart, and the Body's properties are
            // then sent as extra form fields.
            FileParams = new List<FileParam>();
        }

        /// <summary>
        /// 基础地址
        /// </summary>
        public Uri BaseAddress { get; set; }

        /// <summary>
        /// 相对路径。如果需要绝对路径，则自己手动拼接
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// 请求方法
        /// </summary>
        public HttpMethod Method { get; }

        /// <summary>
        /// 请求体
        /// </summary>
        public object Body { get; set; }

        /// <summary>
        /// 文件Key前缀
        /// </summary>
        public string FilePrefix { get; }

        /// <summary>
        /// Get 参数
        /// </summary>
        public IDictionary<string, string> QueryParams { get; }

        /// <summary>
        /// Header 参数
        /// </summary>
        public IDictionary<string, string> HeaderParams { get; }

        /// <summary>
        /// 文件参数
        /// </summary>
        public IList<FileParam> FileParams { get; }
    }
}
