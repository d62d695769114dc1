namespace Evmevik.Application.UploadBadgeOffline.ValueObjects;

/// <summary>
/// 配置值来源类型
/// </summary>
public enum ConfigOriginEnum
{
    /// <summary>
    /// 本地
    /// </summary>
    Local,

    /// <summary>
    /// 服务器
    /// </summary>
    Server
}
