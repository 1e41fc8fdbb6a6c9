// Stand-in for the remote backend that ApiConfiguration.BaseUrl names (env TELVOTO_API_BASE_URL):
// builds the web application, usable from Program.cs or in-process from tests.
using System.Reflection;
using System.Text.Json;

namespace CloudApi;

/// <summary>
/// Builds the stand-in. Options: --urls / ASPNETCORE_URLS (default http://127.0.0.1:5081);
/// --data-dir or env CLOUDAPI_DATA_DIR (default stubs/CloudApi/data-runtime);
/// --test-endpoints=true enables POST /_test/set_plan (off unless asked for).
/// </summary>
public static class CloudApiServer
{
    public const string DefaultUrl = "http://127.0.0.1:5081";

    public static WebApplication Build(string[] args, string? dataDir = null, bool enableTestEndpoints = false)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(CloudApiServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

        dataDir ??= builder.Configuration["data-dir"]
            ?? Environment.GetEnvironmentVariable("CLOUDAPI_DATA_DIR")
            ?? Path.Combine(ProjectDir(), "data-runtime");
        builder.Services.AddSingleton(new Store(dataDir));

        var app = builder.Build();
        // The remote backend lives under /api (see ApiConfiguration's default), so both forms are served.
        app.UsePathBase("/api");
        AccountEndpoints.Map(app);
        FileEndpoints.Map(app);
        if (enableTestEndpoints || string.Equals(builder.Configuration["test-endpoints"], "true", StringComparison.OrdinalIgnoreCase))
            AccountEndpoints.MapTestEndpoints(app);
        return app;
    }

    private static string ProjectDir() =>
        typeof(CloudApiServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "CloudApiProjectDir")?.Value ?? Directory.GetCurrentDirectory();

    /// <summary>The served data files (announcements, version, tax and e-Tax config) ship in data/ next to the program.</summary>
    public static string ShippedDataPath(string file) => Path.Combine(AppContext.BaseDirectory, "data", file);

    internal static IResult Ok(object body) => Results.Json(body);

    internal static IResult Fail(string message, int status = 200) =>
        Results.Json(new { success = false, message, error = message }, statusCode: status);

    internal static IResult Unauthorized() => Fail("認証に失敗しました（トークンまたはパスワードが無効です）", StatusCodes.Status401Unauthorized);

    internal static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    /// <summary>
    /// The caller's account, from the Bearer header, else a token/auth_token field, else user_id and
    /// password (the client's legacy form). A user_id or owner_id sent along must name the same account.
    /// </summary>
    internal static UserRecord? Authenticate(HttpRequest req, Fields f, Store store)
    {
        var header = req.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : f["token"] ?? f["auth_token"];
        var claimed = int.TryParse(f["user_id"] ?? f["owner_id"], out var id) ? id : (int?)null;
        return store.Read(s =>
        {
            UserRecord? user;
            if (!string.IsNullOrEmpty(token))
                user = s.Tokens.TryGetValue(token, out var uid) ? s.Users.FirstOrDefault(u => u.Id == uid) : null;
            else
            {
                user = s.Users.FirstOrDefault(u => u.Id == claimed);
                if (user != null && !(user.Verified && Store.CheckPassword(user, f["password"]))) user = null;
            }
            return user != null && (claimed == null || claimed == user.Id) ? user : null;
        });
    }
}

/// <summary>The fields of a request however the client sent them: JSON body, form (url-encoded or multipart) or query string.</summary>
public sealed class Fields
{
    private readonly Dictionary<string, JsonElement> _json = new();
    private IFormCollection? _form;
    private IQueryCollection _query = QueryCollection.Empty;

    public static async Task<Fields> ReadAsync(HttpRequest req)
    {
        var f = new Fields { _query = req.Query };
        if (req.HasFormContentType)
            f._form = await req.ReadFormAsync();
        else if (req.HasJsonContentType())
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(req.Body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    foreach (var p in doc.RootElement.EnumerateObject()) f._json[p.Name] = p.Value.Clone();
            }
            catch (JsonException) { }
        }
        return f;
    }

    public string? this[string name]
    {
        get
        {
            if (_json.TryGetValue(name, out var e))
                return e.ValueKind switch
                {
                    JsonValueKind.String => e.GetString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => e.GetRawText(),
                };
            if (_form != null && _form.TryGetValue(name, out var fv)) return fv.ToString();
            return _query.TryGetValue(name, out var qv) ? qv.ToString() : null;
        }
    }

    public JsonElement? Json(string name) => _json.TryGetValue(name, out var e) ? e : null;

    public IFormFile? File(string name) => _form?.Files.GetFile(name);
}
