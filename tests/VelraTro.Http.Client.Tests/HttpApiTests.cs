/*
 * Exercises the declarative HTTP client end to end against the echo server. The tests cover how
 * arguments become route, query, header, body and file parts, how bodies follow the chosen media
 * type, and how responses are read into the declared return type. They also create interfaces
 * through scanning, the factory, the proxy generator, a dynamic request or BaseClient. Each test
 * reads back what the server received through Echo.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace VelraTro.Http.Client.Tests;

public class HttpApiTests
{
    /// <summary>
    /// Starts with the same eight bytes as the PNG entry in the signature table, plus four more, so
    /// a sniffed upload comes back as image/png with length 12.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];

    /// <summary>
    /// Builds a fresh provider per call against the shared server; mediaType is handed to
    /// ScanHttpApi and picks the body encoding checked below.
    /// </summary>
    private static IEchoApi Api(string? mediaType = null) => EchoServer.Api<IEchoApi>(EchoServer.Shared.BaseAddress, mediaType);

    [Fact]
    public async Task Get_FillsPathQueryAndHeader_AndLeavesBlankOnesOut()
    {
        var api = Api();
        // Traced: id 5 fills the route to /echo/users/5, q becomes ?q=x and the token arrives as
        // the lower-cased x-token header.
        var echo = await api.Get(5, "x", "t1");
        Assert.Equal("GET", echo.Method);
        Assert.Equal("/echo/users/5", echo.Path);
        Assert.Equal("?q=x", echo.Query);
        Assert.Equal("t1", echo.Headers["x-token"]);

        // An empty query value and a whitespace-only header are dropped entirely rather than sent
        // blank.
        echo = await api.Get(5, "", " ");
        Assert.Equal("", echo.Query);
        Assert.False(echo.Headers.ContainsKey("x-token"));
    }

    [Fact]
    public async Task Post_Body_FollowsMediaType()
    {
        var user = new User { Name = "Alice", Age = 30 };

        // JSON uses camelCase names, while XML elements and form fields keep the property names
        // Name and Age, with 30 sent as text.
        var json = await Api().Create(user);
        Assert.StartsWith("application/json", json.ContentType);
        Assert.Contains("\"name\":\"Alice\"", json.Body);

        var xml = await Api("application/xml").Create(user);
        Assert.StartsWith("application/xml", xml.ContentType);
        Assert.Contains("<Name>Alice</Name>", xml.Body);

        var form = await Api("application/x-www-form-urlencoded").Create(user);
        Assert.StartsWith("application/x-www-form-urlencoded", form.ContentType);
        Assert.Equal("Alice", form.Form["Name"]);
        Assert.Equal("30", form.Form["Age"]);
    }

    [Fact]
    public async Task Post_DictionaryBody_FollowsMediaType()
    {
        // Dictionary keys go out exactly as given, as name, in both JSON and form encoding.
        var body = new Dictionary<string, string> { ["name"] = "Alice" };

        Assert.Contains("\"name\":\"Alice\"", (await Api().Create(body)).Body);
        Assert.Equal("Alice", (await Api("application/x-www-form-urlencoded").Create(body)).Form["name"]);
    }

    [Fact]
    public async Task File_BytesBase64AndDataUri_ArriveAsNamedPng()
    {
        var api = Api();
        var base64 = Convert.ToBase64String(Png);
        // Raw bytes, Base64 text and a data URI all arrive as the same 12-byte file part named f,
        // with a generated name of IEchoApi_, 17 digits and .png.
        foreach (var content in new object[] { Png, base64, "data:image/png;base64," + base64 })
        {
            var file = Assert.Single((await api.Upload(content)).Files);
            Assert.Equal("f", file.Name);
            Assert.Matches(@"^IEchoApi_\d{17}\.png$", file.FileName);
            Assert.Equal("image/png", file.ContentType);
            Assert.Equal(Png.Length, file.Length);
        }
    }

    [Fact]
    public async Task File_FileStream_KeepsItsName()
    {
        var path = Path.Combine(Path.GetTempPath(), $"velratro_{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(path, Png);
        try
        {
            // A FileStream keeps the name of the file it was opened on.
            await using var stream = File.OpenRead(path);
            var file = Assert.Single((await Api().Upload(stream)).Files);
            Assert.Equal(Path.GetFileName(path), file.FileName);
            Assert.Equal("image/png", file.ContentType);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Post_BodyWithBytes_GoesAsMultipart()
    {
        // A byte[] property switches the body to multipart: the other properties become fields,
        // and Photo becomes a file part named after the property.
        var echo = await Api().Create(new UserWithPhoto { Name = "Alice", Age = 30, Photo = Png });
        Assert.StartsWith("multipart/form-data", echo.ContentType);
        Assert.Equal("Alice", echo.Form["Name"]);
        Assert.Equal("30", echo.Form["Age"]);
        var file = Assert.Single(echo.Files);
        Assert.Equal("Photo", file.Name);
        Assert.Equal("image/png", file.ContentType);
    }

    [Fact]
    public async Task Results_AreReadAsTheDeclaredType()
    {
        var api = Api();
        // The server returns the text unchanged, so each call shows how the response is converted:
        // 42 is parsed as int, abc is kept as string, and a camelCase JSON object binds to User.
        Assert.Equal(42, await api.Raw<int>("42"));
        Assert.Equal("abc", await api.Raw<string>("abc"));
        var user = await api.Raw<User>("{\"name\":\"Alice\",\"age\":30}");
        Assert.Equal(("Alice", 30), (user.Name, user.Age));
    }

    [Fact]
    public async Task Factory_CreatesProxyForBaseAddress()
    {
        var factory = new ServiceCollection().ScanHttpApi(typeof(IEchoApi).Assembly, EchoServer.Shared.BaseAddress)
            .BuildServiceProvider().GetRequiredService<HttpDeclarativeFactory>();
        var echo = await factory.Create<IEchoApi>(EchoServer.Shared.BaseAddress).Get(5, null, null);
        Assert.Equal("/echo/users/5", echo.Path);
    }

    [Fact]
    public async Task ProxyGenerator_SendsAndLogsTheExchange()
    {
        var logs = new ListLoggerProvider();
        using var loggerFactory = LoggerFactory.Create(b => b.AddProvider(logs));
        // One log entry is written per exchange, holding the method with the absolute URL and the
        // response body.
        var api = HttpDeclarativeProxyGenerator.Create<IEchoApi>(new HttpClient { BaseAddress = new Uri(EchoServer.Shared.BaseAddress) }, loggerFactory);

        var echo = await api.Get(7, null, null);

        Assert.Equal("/echo/users/7", echo.Path);
        var log = Assert.Single(logs.Messages);
        Assert.Contains("GET " + EchoServer.Shared.BaseAddress + "echo/users/7", log);
        Assert.Contains("\"path\":\"/echo/users/7\"", log);
    }

    [Fact]
    public async Task SendAsync_SendsDynamicRequest()
    {
        var declarative = new HttpDeclarative(new HttpClient { BaseAddress = new Uri(EchoServer.Shared.BaseAddress) }, NullLoggerFactory.Instance);
        // A request built at run time, without an interface, carries its query and header values
        // in dictionaries.
        var request = new DynamicHttpRequest("echo/items", HttpMethod.Get);
        request.QueryParams["page"] = "2";
        request.HeaderParams["X-Token"] = "t1";

        var echo = await declarative.SendAsync<Echo>(request);

        Assert.Equal(("/echo/items", "?page=2", "t1"), (echo.Path, echo.Query, echo.Headers["x-token"]));
    }

    [Fact]
    public async Task InsideRequest_ForwardsIncomingHeadersButOriginAndCredentials()
    {
        using var client = new HttpClient();
        // Sent from outside to /forward, whose handler calls Get(5, "x", null); the incoming
        // X-Trace header is passed on, while Origin, Authorization and Cookie are not.
        using var request = new HttpRequestMessage(HttpMethod.Get, EchoServer.Shared.BaseAddress + "forward");
        request.Headers.Add("X-Trace", "abc");
        request.Headers.Add("Origin", "http://caller.test");
        request.Headers.Add("Authorization", "Bearer secret");
        request.Headers.Add("Cookie", "session=secret");

        // Web options map the camelCase JSON onto Echo's properties.
        var echo = System.Text.Json.JsonSerializer.Deserialize<Echo>(await (await client.SendAsync(request)).Content.ReadAsStringAsync(), System.Text.Json.JsonSerializerOptions.Web)!;

        Assert.Equal("/echo/users/5", echo.Path);
        Assert.Equal("abc", echo.Headers["x-trace"]);
        Assert.False(echo.Headers.ContainsKey("origin"));
        Assert.False(echo.Headers.ContainsKey("authorization"));
        Assert.False(echo.Headers.ContainsKey("cookie"));
    }

    [Fact]
    public async Task BaseClient_ResolvesDeclaredInterface()
    {
        var client = new EchoClient(new ServiceCollection().ScanHttpApi(typeof(IEchoApi).Assembly, EchoServer.Shared.BaseAddress).BuildServiceProvider());

        Assert.Equal("/echo/users/3", (await client.GetUser(3)).Path);
    }

    [Fact]
    public void ChangeType_Rules()
    {
        // Conversions shown: yes becomes true, OFF matches after trimming and ignoring case, enum
        // names ignore case, whitespace to int gives 0, null stays null for string, and text that
        // is not a number throws InvalidCastException.
        Assert.True("yes".ChangeType<bool>());
        Assert.False(" OFF ".ChangeType<bool>());
        Assert.Equal(DayOfWeek.Friday, "friday".ChangeType<DayOfWeek>());
        var guid = Guid.NewGuid();
        Assert.Equal(guid, guid.ToString().ChangeType<Guid>());
        Assert.Equal(0, " ".ChangeType(typeof(int)));
        Assert.Null(((object?)null).ChangeType(typeof(string)));
        Assert.Throws<InvalidCastException>(() => "abc".ChangeType<int>());
    }

    [Fact]
    public async Task PlainTask_CompletesOnResponse()
    {
        // Passes as long as the call completes without throwing.
        await Api().Delete(5);
    }

    [Fact]
    public async Task File_Path_GetsContentTypeFromItsName()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "hello.txt");
        await File.WriteAllTextAsync(path, "hello");
        try
        {
            // A string path uploads that file: the name hello.txt gives text/plain, and the five
            // characters of hello give length 5.
            var file = Assert.Single((await Api().Upload(path)).Files);
            Assert.Equal(("f", "hello.txt", "text/plain", 5L), (file.Name, file.FileName, file.ContentType, file.Length));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Path_NamedPlaceholder_IsFilled()
    {
        var echo = await Api().GetByPathName(5);
        Assert.Equal(("/echo/users/5", ""), (echo.Path, echo.Query));
    }

    [Fact]
    public async Task Results_StructFromJson_ListedTypesFromText()
    {
        var api = Api();
        // A struct binds from JSON, int? parses from plain text, and an enum parses from its name.
        Assert.Equal(new Point(1, 2), await api.Raw<Point>("{\"x\":1,\"y\":2}"));
        Assert.Equal(5, await api.Raw<int?>("5"));
        Assert.Equal(DayOfWeek.Friday, await api.Raw<DayOfWeek>("Friday"));
    }

    [Fact]
    public async Task BaseAddressAttribute_WinsOverScannedOrMissingAddress()
    {
        // The Host header shows which server answered; with the shared address or none scanned, it
        // is always the fixed server.
        var fixedHost = new Uri(EchoServer.Fixed.BaseAddress).Authority;
        foreach (var baseAddress in new[] { EchoServer.Shared.BaseAddress, null })
        {
            var echo = await EchoServer.Api<IFixedEchoApi>(baseAddress).Create(new User { Name = "Alice" });
            Assert.Equal(fixedHost, echo.Headers["host"]);
        }
    }

    [Fact]
    public async Task Body_WithoutAcceptType_GoesAsJson()
    {
        // The generator is given no media type, and the body still goes out as JSON.
        var api = HttpDeclarativeProxyGenerator.Create<IEchoApi>(new HttpClient { BaseAddress = new Uri(EchoServer.Shared.BaseAddress) }, NullLoggerFactory.Instance);
        var echo = await api.Create(new User { Name = "Alice" });
        Assert.StartsWith("application/json", echo.ContentType);
        Assert.Contains("\"name\":\"Alice\"", echo.Body);
    }

    [Fact]
    public async Task NoBaseAddress_UsesConfiguredClient()
    {
        // Touching Fixed starts that server before the request is sent.
        _ = EchoServer.Fixed;
        var echo = await EchoServer.Api<IFixedEchoApi>(null).Create(new User { Name = "Alice" });
        // With no address scanned, the request still goes through the client that ScanHttpApi
        // configures, and that client's Accept-Encoding header is checked here.
        Assert.Equal("gzip, deflate, br", echo.Headers["accept-encoding"]);
    }
}
