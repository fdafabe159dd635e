/*
 * Starts in-process Kestrel servers that reflect each request back as JSON, and resolves the
 * declared interfaces for tests. Each server is built lazily once, listens before its constructor
 * returns and registers the scanned interfaces against its own address, so a call made inside a
 * request loops back to that server. ListLoggerProvider keeps log lines for assertions.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;
using VelraTro.Core;

namespace VelraTro.Http.Client.Tests;

/// <summary>
/// Kestrel on 127.0.0.1 that answers each request under echo/ with what it received, and hosts
/// /forward, which calls <see cref="IEchoApi"/> from inside a request.
/// </summary>
public sealed class EchoServer
{
    /// <summary>
    /// [BaseAddress] takes a constant, so one server listens on this fixed port.
    /// </summary>
    public const string FixedAddress = "http://127.0.0.1:18931/";

    private static readonly Lazy<EchoServer> _shared = new(() => new EchoServer($"http://127.0.0.1:{FreePort()}/"));
    private static readonly Lazy<EchoServer> _fixed = new(() => new EchoServer(FixedAddress));

    public static EchoServer Shared => _shared.Value;

    public static EchoServer Fixed => _fixed.Value;

    public string BaseAddress { get; }

    private EchoServer(string baseAddress)
    {
        BaseAddress = baseAddress;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(baseAddress);
        builder.Services.AddHttpContextAccessor();
        // Pointed at its own address, so the IEchoApi that /forward receives calls back into this
        // server.
        builder.Services.ScanHttpApi(typeof(EchoServer).Assembly, baseAddress);
        var app = builder.Build();
        // Overwrites the process-wide provider, so whichever server is constructed last is the one
        // held there.
        App.RootServices = app.Services;
        // Map without a verb accepts every method, and the catch-all segment takes any path below
        // echo/.
        app.Map("/echo/{**rest}", EchoAsync);
        app.Map("/raw", (string? text) => text);
        app.MapGet("/forward", (IEchoApi api) => api.Get(5, "x", null));
        app.StartAsync().GetAwaiter().GetResult();
    }

    private static async Task<IResult> EchoAsync(HttpRequest request)
    {
        // Header names are lower-cased so tests can look them up as x-token or host however they
        // were sent.
        var echo = new Echo
        {
            Method = request.Method,
            Path = request.Path,
            Query = request.QueryString.Value ?? "",
            Headers = request.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString()),
            ContentType = request.ContentType,
        };
        // Form bodies fill Form and Files and leave Body null; any other body is read as text,
        // leaving Form and Files empty.
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            echo.Form = form.ToDictionary(f => f.Key, f => f.Value.ToString());
            echo.Files = form.Files.Select(f => new EchoFile(f.Name, f.FileName, f.ContentType, f.Length)).ToList();
        }
        else
        {
            echo.Body = await new StreamReader(request.Body).ReadToEndAsync();
        }
        return Results.Json(echo);
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port, which is read back and released when the listener
        // is disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Resolves <typeparamref name="T"/> as a caller does: ScanHttpApi, then the provider.
    /// </summary>
    public static T Api<T>(string? baseAddress, string? mediaType = null) where T : class =>
        new ServiceCollection().ScanHttpApi(typeof(EchoServer).Assembly, baseAddress, mediaType)
            .BuildServiceProvider().GetRequiredService<T>();
}

/// <summary>
/// Keeps every message logged through it.
/// </summary>
public sealed class ListLoggerProvider : ILoggerProvider, ILogger
{
    public List<string> Messages { get; } = new();

    /// <summary>
    /// Every category gets this same instance, so all messages land in one list.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Messages.Add(formatter(state, exception));

    public void Dispose() { }
}
