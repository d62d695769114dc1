using System.Text.Json;

namespace Evmevik.Application.UploadBadgeOffline.Options;

/// <summary>
/// The server's JSON form: camelCase names, case-insensitive reading.
/// </summary>
public static class JsonSerializerOptionsWeb
{
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
}
