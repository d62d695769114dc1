/*
 * Refit contract for the badge-offline tool endpoints: it fetches a tenant's common info,
 * downloads the update package and posts client logs.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Evmevik.Application.UploadBadgeOffline.Dto;
using Refit;

namespace Evmevik.Application.UploadBadgeOffline.Service;

public interface IToolHttpApi
{
    /// <summary>
    /// tenantId defaults to null; only this call accepts a CancellationToken.
    /// </summary>
    [Get("/badge-offline-api/tools/common-info?tenantId={tenantId}")]
    Task<FurionApiResponse<CommonInfoDto>> GetCommonInfo([Query("tenantId")] string tenantId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the raw response, leaving the package body undeserialized for the caller.
    /// </summary>
    [Get("/badge-offline-api/tools/upload-package")]
    Task<HttpResponseMessage> DownloadUpdateAsync();

    /// <summary>
    /// 客户端日志
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    [Post("/badge-offline-api/tools/client-log")]
    Task<HttpResponseMessage> ClientLogAsync(ClientLogInput input);
}
