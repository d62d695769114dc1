namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// 服务器统一返回结构
/// </summary>
public class FurionApiResponse<T>
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Succeeded { get; set; }

    /// <summary>
    /// 数据
    /// </summary>
    public T Data { get; set; }
}
