using System;
using System.ComponentModel.DataAnnotations;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// 创建上传文件输入
/// </summary>
public class CreateUploadFileInput
{
    /// <summary>
    /// 后台生成的设备编号
    /// </summary>
    public string DeviceNo { get; set; }

    /// <summary>
    /// 文件名
    /// </summary>

    [Required]
    public string Filename { get; set; }

    /// <summary>
    /// 文件地址
    /// </summary>
    [Required]
    public string FileUrl { get; set; }

    /// <summary>
    /// 上传的总毫秒数
    /// </summary>
    public double? TotalMilliseconds { get; set; }

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// 文件大小
    /// </summary>
    public double? Size { get; set; }

    /// <summary>
    /// 添加日志
    /// </summary>
    public bool AddLog { get; set; }
}
