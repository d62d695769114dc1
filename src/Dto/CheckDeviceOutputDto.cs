namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// 检查设备输出
/// </summary>
public class CheckDeviceOutputDto
{
    /// <summary>
    /// 是否可用
    /// </summary>
    public bool Enable { get; set; }

    /// <summary>
    /// 心跳时间
    /// </summary>
    public int HeartbeatInterval { get; set; } = 59;

    /// <summary>
    /// 租户ID
    /// </summary>
    public long TenantId { get; set; }
}
