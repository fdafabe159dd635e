/*
 * Declares the HTTP interfaces, models and client wrapper that the tests run against the echo
 * server. Each attribute tells how a method's arguments fill the route, query, headers, body or a
 * file part, and Echo mirrors the JSON the server sends back.
 */
namespace VelraTro.Http.Client.Tests;

public interface IEchoApi : IHttpDeclarative
{
    [Get("echo/users/{id}")]
    Task<Echo> Get([Path] int id, [Query("q")] string? q, [Header("X-Token")] string? token);

    [Post("echo/users")]
    Task<Echo> Create([Body] object user);

    [Post("echo/upload")]
    Task<Echo> Upload([File("f")] object file);

    [Get("raw")]
    Task<T> Raw<T>([Query] string text);

    [Delete("echo/users/{id}")]
    Task Delete(int id);

    /// <summary>
    /// Path("userId") binds the parameter id to the {userId} placeholder, so the call fills the
    /// route without adding a query.
    /// </summary>
    [Get("echo/users/{userId}")]
    Task<Echo> GetByPathName([Path("userId")] int id);
}

/// <summary>
/// The attribute's address is used even when a different base address, or none, is scanned.
/// </summary>
[BaseAddress(EchoServer.FixedAddress)]
public interface IFixedEchoApi : IHttpDeclarative
{
    [Post("echo/users")]
    Task<Echo> Create([Body] object user);
}

public record struct Point(int X, int Y);

public class User
{
    public string Name { get; set; } = "";

    public int Age { get; set; }
}

public class UserWithPhoto : User
{
    public byte[] Photo { get; set; } = [];
}

public class Echo
{
    public string Method { get; set; } = "";

    public string Path { get; set; } = "";

    public string Query { get; set; } = "";

    public Dictionary<string, string> Headers { get; set; } = new();

    public string? ContentType { get; set; }

    public string? Body { get; set; }

    public Dictionary<string, string> Form { get; set; } = new();

    public List<EchoFile> Files { get; set; } = new();
}

public record EchoFile(string Name, string FileName, string ContentType, long Length);

public class EchoClient : BaseClient
{
    public EchoClient(IServiceProvider serviceProvider) : base(serviceProvider) { }

    public Task<Echo> GetUser(int id) => GetRequiredService<IEchoApi>().Get(id, null, null);
}
