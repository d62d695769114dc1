namespace Evmevik.Application.UploadBadgeOffline.ValueObjects;

/// <summary>
/// 状态值类型
/// </summary>
public enum StatusValueEnum
{
    /// <summary>
    /// 待上传
    /// </summary>
    Wait,
    /// <summary>
    /// 上传完成
    /// </summary>
    Completed,
    /// <summary>
    /// 上传中
    /// </summary>
    Uploading,
    /// <summary>
    /// 暂停
    /// </summary>
    Pause,
    /// <summary>
    /// 停止上传
    /// </summary>
    Stop,
    /// <summary>
    /// 忽略
    /// </summary>
    Ignore,
    /// <summary>
    /// 上传失败
    /// </summary>
    Fail
}
