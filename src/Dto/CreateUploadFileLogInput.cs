/*
 * Describes one upload attempt for logging: device, file name and URL, size, start time, duration
 * in milliseconds, a completion status string and any error message.
 */
using System;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class CreateUploadFileLogInput
{
    public string DeviceNo { get; set; }

    public string FileUrl { get; set; }

    public string Filename { get; set; }

    public double Size { get; set; }

    /// <summary>
    /// Unlike Size and TotalMilliseconds, StartTime is nullable, so a record can leave it out.
    /// </summary>
    public DateTime? StartTime { get; set; }

    public double TotalMilliseconds { get; set; }

    /// <summary>
    /// 上传状态 1 已完成 0 未完成
    /// </summary>
    public string UploadStatus { get; set; }

    /// <summary>
    /// 错误信息
    /// </summary>
    public string ErrorMessage { get; set; }
}
