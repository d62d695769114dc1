using System;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// 客户端日志输入
/// </summary>
[Serializable]
public class ClientLogInput
{
    /// <summary>
    /// 版本
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// 设备编号
    /// </summary>
    public string DeviceNo { get; set; }

    /// <summary>
    /// 日志消息
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreatedAt { get; set; } = System.DateTime.Now;
}
