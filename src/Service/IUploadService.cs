using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;

namespace Evmevik.Application.UploadBadgeOffline.Service;

/// <summary>
/// The Task&lt;bool&gt; methods report success as a result. Only the shown signatures are known
/// here.
/// </summary>
public interface IUploadService
{
    /// <summary>
    ///     创建上传文件日志
    /// </summary>
    /// <param name="deviceNo"></param>
    /// <param name="fileInfo"></param>
    /// <param name="serverUrl"></param>
    /// <param name="status"></param>
    /// <param name="message"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<bool> CreateUploadFileLogAsync(string deviceNo, FileInfo fileInfo, string serverUrl, string status, string message,
        CancellationToken cancellationToken = default);

    /// <summary>
    ///     创建上传文件信息
    /// </summary>
    /// <param name="deviceNo"></param>
    /// <param name="fileInfo"></param>
    /// <param name="serverUrl"></param>
    /// <param name="addLog"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<bool> CreateUploadFileAsync(string deviceNo, FileInfo fileInfo, string serverUrl, bool addLog,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the device number against the server.
    /// </summary>
    Task<CheckDeviceOutputDto> CheckDeviceAsync(string deviceNo, CancellationToken cancellationToken = default);

    /// <summary>
    /// Callers should not expect a result from the heartbeat, since this method returns none.
    /// </summary>
    Task HeartbeatAsync(CreateHeartbeatLogInput input);

    /// <summary>
    /// This overload takes the LiteDB FileInfoModel rather than System.IO.FileInfo. It has no
    /// cancellation token.
    /// </summary>
    Task<bool> CreateUploadFileAsync(string infoDeviceNo, FileInfoModel fileInfo, string infoFileUrl, bool addLog);
}
