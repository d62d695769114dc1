namespace Evmevik.Application.UploadBadgeOffline.ValueObjects;

/// <summary>
/// 上传类型
/// </summary>
public enum UploadTypeEnum
{
    /// <summary>
    /// oss上传方式
    /// </summary>
    oss,
    /// <summary>
    /// http上传方式
    /// </summary>
    http,
    /// <summary>
    /// ftp上传方式
    /// </summary>
    ftp
}
