using System.Text.Json;
using VelraTro.Core;
using VelraTro.Http.Client;

var builder = WebApplication.CreateBuilder(args);

// RemoteApi (appsettings.json or --RemoteApi=...) is the remote API's address: here this program's
// own echo endpoint below.
builder.Services.AddHttpContextAccessor();
builder.Services.ScanHttpApi(typeof(Program).Assembly, builder.Configuration["RemoteApi"]);

var app = builder.Build();
App.RootServices = app.Services;

// The echo endpoint stands in for the remote API: it answers with what it received.
app.Map("/echo/{**rest}", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    return Results.Json(new
    {
        request.Method,
        Path = request.Path + request.QueryString,
        Headers = request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString()),
        request.ContentType,
        Body = form is null ? await new StreamReader(request.Body).ReadToEndAsync() : null,
        Form = form?.ToDictionary(f => f.Key, f => f.Value.ToString()),
        Files = form?.Files.Select(f => new { f.Name, f.FileName, f.ContentType, f.Length }),
    });
}).DisableAntiforgery();

// These call the remote API through the declared interface and return its answer; the incoming
// request's headers go along.
app.MapGet("/users/{id}", (int id, string? q, IRemoteApi api) => api.GetUser(id, q));
app.MapPost("/users", (User user, IRemoteApi api) => api.CreateUser(user));
app.MapPost("/upload", (IFormFile file, IRemoteApi api) => api.Upload(file)).DisableAntiforgery();

app.Run();

public interface IRemoteApi : IHttpDeclarative
{
    [Get("echo/users/{id}")]
    Task<JsonElement> GetUser([Path] int id, [Query("q")] string? q);

    [Post("echo/users")]
    Task<JsonElement> CreateUser([Body] User user);

    [Post("echo/upload")]
    Task<JsonElement> Upload(IFormFile file);
}

public record User(string Name, int Age);
