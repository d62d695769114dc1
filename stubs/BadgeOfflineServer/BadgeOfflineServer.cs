// Stand-in for the badge-offline server: the tools API under /badge-offline-api/tools/, tus 1.0.0
// uploads under /files/ (TusEndpoints.cs) and OSS-style objects under /{bucket}/{key}.
// Written from DESIGN.md ("Server API") and the client code in src/.
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using BadgeOfflineStub;

public static class BadgeOfflineServer
{
    private static readonly Lock StoreGate = new();

    // Web defaults (camelCase); non-ASCII text and '+' stay readable in the stored lines.
    private static readonly JsonSerializerOptions StoreJson = new(JsonSerializerOptions.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = DefaultContentRoot(args),
        });
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        var app = builder.Build();

        var config = app.Configuration;
        var root = app.Environment.ContentRootPath;
        var dataDir = Path.GetFullPath(Path.Combine(root, config["DataDir"] ?? "data"));
        Directory.CreateDirectory(dataDir);
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("BadgeOfflineServer");

        IResult Store<T>(string name, T record)
        {
            var line = JsonSerializer.Serialize(record, StoreJson);
            lock (StoreGate)
            {
                File.AppendAllText(Path.Combine(dataDir, name + ".jsonl"), line + "\n");
            }
            log.LogInformation("Stored {Name}: {Record}", name, line);
            return Results.Ok(new ApiResult<object?>(true, null));
        }

        var api = app.MapGroup("/badge-offline-api/tools");
        api.MapGet("/common-info", () =>
            new ApiResult<CommonInfo>(true, config.GetSection("CommonInfo").Get<CommonInfo>() ?? new()));
        api.MapGet("/upload-package", () =>
        {
            var path = Path.GetFullPath(Path.Combine(root, config["UpdatePackage"] ?? "update.zip"));
            return File.Exists(path)
                ? Results.File(path, "application/zip")
                : Results.NotFound(new ApiResult<object?>(false, null));
        });
        api.MapPost("/client-log", (ClientLogInput input) => Store("client-log", input));
        api.MapGet("/check-device", (string? deviceNo) =>
        {
            var tenant = string.IsNullOrEmpty(deviceNo) ? null : config.GetSection("Devices")[deviceNo];
            long.TryParse(tenant, out var tenantId);
            return new ApiResult<CheckDeviceOutput>(true, new(tenant is not null, tenantId, 59));
        });
        api.MapPost("/heartbeat", (CreateHeartbeatLogInput input) => Store("heartbeat", input));
        api.MapPost("/upload-file", (CreateUploadFileInput input) =>
            string.IsNullOrWhiteSpace(input.Filename) || string.IsNullOrWhiteSpace(input.FileUrl)
                ? Results.Ok(new ApiResult<object?>(false, null))
                : Store("upload-file", input));
        api.MapPost("/upload-file-log", (CreateUploadFileLogInput input) => Store("upload-file-log", input));

        TusEndpoints.Map(app, new TusStore(Path.Combine(dataDir, "files")));
        MapOss(app, Path.Combine(dataDir, "oss"), log);
        return app;
    }

    /// <summary>The project folder (recorded at build time) unless --contentRoot is given.</summary>
    private static string? DefaultContentRoot(string[] args)
    {
        if (new ConfigurationBuilder().AddCommandLine(args).Build()[WebHostDefaults.ContentRootKey] is not null)
        {
            return null;
        }
        var dir = typeof(BadgeOfflineServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ProjectDir")?.Value;
        return Directory.Exists(dir) ? dir : null;
    }

    /// <summary>PUT stores an object (needs an "OSS ..." Authorization header), HEAD tells whether it exists.</summary>
    private static void MapOss(WebApplication app, string ossDir, ILogger log)
    {
        var ossRoot = Path.GetFullPath(ossDir) + Path.DirectorySeparatorChar;

        string? ObjectPath(string bucket, string? key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            var path = Path.GetFullPath(Path.Combine(ossRoot, bucket, key));
            return path.StartsWith(ossRoot, StringComparison.Ordinal) ? path : null;
        }

        app.MapPut("/{bucket}/{**key}", async (string bucket, string? key, HttpRequest request) =>
        {
            if (!request.Headers.Authorization.ToString().StartsWith("OSS ", StringComparison.Ordinal))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            if (ObjectPath(bucket, key) is not { } path)
            {
                return Results.BadRequest();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = File.Create(path))
            {
                await request.Body.CopyToAsync(file);
            }
            log.LogInformation("Stored OSS object {Bucket}/{Key}", bucket, key);
            return Results.Ok();
        });
        app.MapMethods("/{bucket}/{**key}", ["HEAD"], (string bucket, string? key, HttpResponse response) =>
        {
            if (ObjectPath(bucket, key) is not { } path || !File.Exists(path))
            {
                return Results.NotFound();
            }
            response.ContentLength = new FileInfo(path).Length;
            return Results.Ok();
        });
    }
}
