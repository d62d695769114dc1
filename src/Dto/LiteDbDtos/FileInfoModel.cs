using Evmevik.Application.UploadBadgeOffline.ValueObjects;

namespace Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;

/// <summary>
/// One upload record per local file, stored in the LiteDB collection named by TableName.
/// </summary>
[Serializable]
public class FileInfoModel
{
    // 大文件注意文档(LiteDB)5M还是5个分块
    // https://support.litedb.org/t/new-file-storage-tips-about-large-files/354
    public const string TableName = "fileInfos";
    /// <summary>
    /// 主键，自增 ID
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 文件名
    /// </summary>
    public string Filename { get; set; }

    /// <summary>
    /// 下载 URL
    /// </summary>
    public string FileUrl { get; set; }

    /// <summary>
    /// 文件大小（字节）
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// 文件是否上传
    /// </summary>
    public bool IsUpload { get; set; }

    /// <summary>
    /// 文件是否已经打印
    /// </summary>
    public bool UploadLog { get; set; } = false;

    /// <summary>
    /// 设备编号
    /// </summary>
    public string DeviceNo { get; set; }

    /// <summary>
    /// 文件续传 URL
    /// </summary>
    public string RenewalUrl { get; set; }

    /// <summary>
    /// 文件分片 JSON（或其他序列化格式）
    /// </summary>
    public string PartialJson { get; set; }

    /// <summary>
    /// 文件创建时间（文件系统）
    /// </summary>
    public DateTime FileCreatedAt { get; set; }

    /// <summary>
    /// 记录创建时间（数据库）
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// 记录更新时间（数据库）
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}
