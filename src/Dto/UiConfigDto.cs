namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// UI配置
/// </summary>
public class UiConfigDto
{
    /// <summary>
    /// 隐藏设置按钮
    /// </summary>
    public bool HiddenSettings { get; set; }

    /// <summary>
    /// 隐藏开始工作
    /// </summary>
    public bool HiddenStart { get; set; } = true;

    /// <summary>
    /// 隐藏暂停工作
    /// </summary>
    public bool HiddenPause { get; set; } = true;

    /// <summary>
    /// 隐藏取消工作
    /// </summary>
    public bool HiddenCancel { get; set; } = true;

    /// <summary>
    /// 隐藏更新按钮
    /// </summary>
    public bool HiddenUpdate { get; set; } = true;
    
    public bool HiddenCopyright{ get; set; } = true;
}
