/*
 * Holds one named settings profile for the uploader: the tenant, the upload-behaviour flags,
 * connection details for HTTP, FTP and OSS targets, and creation and update times.
 */
namespace Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;

/// <summary>
/// The stored settings, one row per ConfigName in the LiteDB collection "serverConfigs".
/// </summary>
public class ServerConfigModel
{
    /// <summary>
    /// LiteDB maps a property named Id to the document key, and an int Id left at 0 is given the
    /// next number on insert.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 配置名称
    /// </summary>
    public string ConfigName { get; set; }

    /// <summary>
    /// 租户ID
    /// </summary>
    public long TenantId { get; set; }

    /// <summary>
    /// 上传类型，UploadTypeEnum 的值
    /// </summary>
    public int UploadType { get; set; }

    public bool AutoUpload { get; set; }

    public bool UploadDelete { get; set; }

    public bool IntranetMode { get; set; }

    public bool OpenExplorer { get; set; }

    public string HttpUploadEndpoint { get; set; }

    public string FtpHost { get; set; }

    /// <summary>
    /// There is no default here, so a row built without setting it holds port 0.
    /// </summary>
    public int FtpPort { get; set; }

    public string FtpUser { get; set; }

    public string FtpPass { get; set; }

    public string FtpDir { get; set; }

    public uint UploadRateLinmt { get; set; }

    public bool FtpEncryption { get; set; }

    public string OssEndpoint { get; set; }

    public string OssBucketName { get; set; }

    public string AccessKeyId { get; set; }

    public string AccessKeySecret { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
