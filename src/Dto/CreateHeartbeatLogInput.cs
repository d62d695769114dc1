namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// Heartbeat payload. Status is a string that defaults to "1" (normal), not a number.
/// </summary>
public class CreateHeartbeatLogInput
{
    /// <summary>
    /// 状态  1 正常 0 异常
    /// </summary>
    public string Status { get; set; } = "1";

    /// <summary>
    /// 存储剩余字节
    /// </summary>
    public long RemainStorageSize { get; set; }

    /// <summary>
    /// 上传工具版本
    /// </summary>
    public string UploadToolVersion { get; set; } = string.Empty;


    /// <summary>
    /// 设备
    /// </summary>
    public string DeviceNo { get; set; }
}
