// Stand-in for the badge-offline server: the JSON shapes it shares with the client (src/Dto),
// declared here because the client project is WPF and cannot be referenced.
namespace BadgeOfflineStub;

/// <summary>The envelope of every API answer: {"succeeded": bool, "data": T}.</summary>
public record ApiResult<T>(bool Succeeded, T? Data);

public record CheckDeviceOutput(bool Enable, long TenantId, int HeartbeatInterval);

// Dates are kept as the strings the client sent, so stored lines repeat them unchanged.
public record ClientLogInput(string? Version, string? DeviceNo, string? Message, string? CreatedAt);

public record CreateHeartbeatLogInput(string? Status, long RemainStorageSize, string? UploadToolVersion, string? DeviceNo);

public record CreateUploadFileInput(
    string? DeviceNo, string? Filename, string? FileUrl, double? TotalMilliseconds, string? StartTime, double? Size, bool AddLog);

public record CreateUploadFileLogInput(
    string? DeviceNo, string? FileUrl, string? Filename, double Size, string? StartTime, double TotalMilliseconds,
    string? UploadStatus, string? ErrorMessage);

/// <summary>Bound from the "CommonInfo" settings section (mutable classes for the configuration binder).</summary>
public class CommonInfo
{
    public string? Version { get; set; }
    public string? UploadType { get; set; }
    public bool AutoUpload { get; set; }
    public bool UploadDelete { get; set; }
    public bool Override { get; set; }
    public FtpConfig FtpConfig { get; set; } = new();
    public HttpConfig HttpConfig { get; set; } = new();
    public OssConfig OssConfig { get; set; } = new();
    public UiConfig UiConfig { get; set; } = new();
}

public class FtpConfig
{
    public int FtpPort { get; set; } = 21;
    public string? FtpHost { get; set; }
    public string? FtpUser { get; set; }
    public uint UploadRateLinmt { get; set; }
    public string? FtpPass { get; set; }
    public string? FtpDir { get; set; }
    public bool FtpEncryption { get; set; }
}

public class HttpConfig { public string? UploadEndpoint { get; set; } }

public class OssConfig
{
    public string? AccessKeyId { get; set; }
    public string? AccessKeySecret { get; set; }
    public string? OssEndpoint { get; set; }
    public string? OssBucketName { get; set; }
}

public class UiConfig
{
    public bool HiddenSettings { get; set; }
    public bool HiddenStart { get; set; }
    public bool HiddenPause { get; set; }
    public bool HiddenCancel { get; set; }
    public bool HiddenUpdate { get; set; }
    public bool HiddenCopyright { get; set; }
}
