// Stand-in for the badge-offline server: tus 1.0.0 uploads under /files/ (creation and
// concatenation extensions) and GET /server_url. Uploads live on disk so they survive a restart.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BadgeOfflineStub;

/// <summary>What {id}.json holds. Concat is null, "partial" or the "final;..." header as received.</summary>
public record TusInfo(long Length, string? Metadata, string? Concat)
{
    [JsonIgnore]
    public bool IsFinal => Concat?.StartsWith("final", StringComparison.Ordinal) == true;
}

/// <summary>Upload {id}: its bytes in {dir}/{id} (offset = file length) and its TusInfo in {dir}/{id}.json.</summary>
public sealed class TusStore
{
    private readonly string _dir;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public TusStore(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
    }

    public string DataPath(string id) => Path.Combine(_dir, id);

    public SemaphoreSlim LockFor(string id) => _locks.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));

    public TusInfo? Info(string id)
    {
        var path = Path.Combine(_dir, id + ".json");
        return id.Length > 0 && id.All(char.IsAsciiLetterOrDigit) && File.Exists(path)
            ? JsonSerializer.Deserialize<TusInfo>(File.ReadAllText(path), JsonSerializerOptions.Web)
            : null;
    }

    private void WriteInfo(string id, TusInfo info) =>
        File.WriteAllText(Path.Combine(_dir, id + ".json"), JsonSerializer.Serialize(info, JsonSerializerOptions.Web));

    public long Offset(string id) => new FileInfo(DataPath(id)).Length;

    public bool IsFinished(string id) => Info(id) is { } info && Offset(id) == info.Length;

    public string Create(TusInfo info)
    {
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllBytes(DataPath(id), []);
        WriteInfo(id, info);
        return id;
    }

    /// <summary>Joins finished parts, in order, into a new finished upload.</summary>
    public async Task<string> CreateFinalAsync(IReadOnlyList<string> partIds, string? metadata, string concat)
    {
        var id = Guid.NewGuid().ToString("N");
        await using (var output = File.Create(DataPath(id)))
        {
            foreach (var part in partIds)
            {
                await using var input = File.OpenRead(DataPath(part));
                await input.CopyToAsync(output);
            }
        }
        WriteInfo(id, new TusInfo(Offset(id), metadata, concat));
        return id;
    }

    /// <summary>
    /// Appends the body at the end of upload {id}. False (nothing kept) when it would pass
    /// {room} bytes. A broken connection keeps the bytes received so far, for the client to resume.
    /// </summary>
    public async Task<bool> AppendAsync(string id, Stream body, long room)
    {
        await using var file = new FileStream(DataPath(id), FileMode.Open, FileAccess.Write);
        var start = file.Seek(0, SeekOrigin.End);
        var buffer = new byte[81920];
        try
        {
            int read;
            while ((read = await body.ReadAsync(buffer)) > 0)
            {
                if (file.Position - start + read > room)
                {
                    file.SetLength(start);
                    return false;
                }
                await file.WriteAsync(buffer.AsMemory(0, read));
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException)
        {
            // The client went away mid-body; a later HEAD tells it where to resume.
        }
        return true;
    }
}

public static class TusEndpoints
{
    private const string Version = "1.0.0";

    public static void Map(WebApplication app, TusStore store)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/files"))
            {
                context.Response.Headers["Tus-Resumable"] = Version;
            }
            await next();
        });

        app.MapPost("/files", async (HttpContext context) =>
        {
            var headers = context.Request.Headers;
            var metadata = headers["Upload-Metadata"].ToString() is { Length: > 0 } m ? m : null;
            var concat = headers["Upload-Concat"].ToString();
            string id;
            if (concat.StartsWith("final;", StringComparison.Ordinal))
            {
                // Parts are paths or absolute URLs; the id is the last path segment.
                var parts = concat["final;".Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.TrimEnd('/').Split('/')[^1]).ToList();
                if (parts.Count == 0 || !parts.All(store.IsFinished))
                {
                    return Results.BadRequest("every part must exist and be finished");
                }
                id = await store.CreateFinalAsync(parts, metadata, concat);
                context.Response.Headers["server-file"] = FileUrl(context.Request, id);
            }
            else if (concat is "" or "partial")
            {
                if (!long.TryParse(headers["Upload-Length"], out var length) || length < 0)
                {
                    return Results.BadRequest("Upload-Length is required");
                }
                id = store.Create(new TusInfo(length, metadata, concat is "" ? null : concat));
            }
            else
            {
                return Results.BadRequest("bad Upload-Concat");
            }
            context.Response.Headers.Location = FileUrl(context.Request, id);
            return Results.StatusCode(StatusCodes.Status201Created);
        });

        app.MapMethods("/files/{id}", ["HEAD"], (string id, HttpResponse response) =>
        {
            if (store.Info(id) is not { } info)
            {
                return Results.NotFound();
            }
            response.Headers["Upload-Offset"] = store.Offset(id).ToString();
            response.Headers["Upload-Length"] = info.Length.ToString();
            response.Headers.CacheControl = "no-store";
            response.Headers["Upload-Metadata"] = info.Metadata;
            response.Headers["Upload-Concat"] = info.Concat;
            return Results.Ok();
        });

        app.MapPatch("/files/{id}", async (string id, HttpContext context) =>
        {
            var request = context.Request;
            if (store.Info(id) is not { } info)
            {
                return Results.NotFound();
            }
            if (info.IsFinal)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            var mediaType = request.ContentType?.Split(';')[0].Trim();
            if (!string.Equals(mediaType, "application/offset+octet-stream", StringComparison.OrdinalIgnoreCase))
            {
                return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
            }
            if (!long.TryParse(request.Headers["Upload-Offset"], out var offset))
            {
                return Results.BadRequest("Upload-Offset is required");
            }
            var gate = store.LockFor(id);
            await gate.WaitAsync();
            try
            {
                if (offset != store.Offset(id))
                {
                    return Results.Conflict("Upload-Offset does not match");
                }
                var room = info.Length - offset;
                if (request.ContentLength > room || !await store.AppendAsync(id, request.Body, room))
                {
                    return Results.BadRequest("body goes past Upload-Length");
                }
                context.Response.Headers["Upload-Offset"] = store.Offset(id).ToString();
                return Results.NoContent();
            }
            finally
            {
                gate.Release();
            }
        });

        app.MapGet("/files/{id}", (string id) => store.IsFinished(id)
            ? Results.File(store.DataPath(id), "application/octet-stream")
            : Results.NotFound());

        app.MapGet("/server_url", (string? fileId, HttpRequest request) =>
            new ApiResult<string?>(true, !string.IsNullOrEmpty(fileId) && store.IsFinished(fileId) ? FileUrl(request, fileId) : null));
    }

    private static string FileUrl(HttpRequest request, string id) => $"{request.Scheme}://{request.Host}/files/{id}";
}
