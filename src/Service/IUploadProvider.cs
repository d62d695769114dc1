/*
 * Contract for one upload transport. UploadType reports its UploadTypeEnum kind (oss, http or
 * ftp), and UploadAsync uploads a DataGridItemDto's file and returns the file's address.
 */
using System.Threading;
using System.Threading.Tasks;

using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.Dto;

namespace Evmevik.Application.UploadBadgeOffline.Service;

public interface IUploadProvider
{
    /// <summary>
    /// 上传类型
    /// </summary>
    UploadTypeEnum UploadType { get; }

    /// <summary>
    /// 上传文件并返回文件路径
    /// </summary>
    /// <param name="dataGridItemDto"></param>
    /// <returns>返回file地址</returns>
    Task<string> UploadAsync(DataGridItemDto dataGridItemDto, CancellationToken cancellationToken = new CancellationToken());
}
