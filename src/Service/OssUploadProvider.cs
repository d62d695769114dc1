/*
 * Uploads a cached file to Aliyun OSS under a key prefix built from today's date and returns the
 * URL given by AliyunOssUtils. Percent progress is reported to the matching row of the main
 * window's file list on the UI thread.
 */
using System.Threading;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Microsoft.Extensions.DependencyInjection;
using Evmevik.Application.UploadBadgeOffline.Dto;
using System;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Aliyun.OSS;
using System.Linq;

namespace Evmevik.Application.UploadBadgeOffline.Service;

/// <summary>
/// 阿里云 OSS 上传实现
/// </summary>
public class OssUploadProvider : IUploadProvider
{
    private readonly AliyunOssUtils _aliyunOss;

    public UploadTypeEnum UploadType => UploadTypeEnum.oss;

    public OssUploadProvider(AliyunOssUtils aliyunOss)
    {
        _aliyunOss = aliyunOss;

    }

    private static string GetOssKey()
    {
        var now = DateTime.Today;
        // In a custom date format, '/' stands for the culture's date separator, so the Replace
        // turns a '-' separator back into slashes, giving audio/yyyy/MM/dd/.
        return "audio"+ "/" + now.ToString("yyyy/MM/dd/").Replace("-", "/");
    }


    public Task<string> UploadAsync(DataGridItemDto dataGridItemDto, CancellationToken cancellationToken = default)
    {
        var fileKey = GetOssKey();
        var model = AppStartup.App.GetRequiredService<MainWindowModel>();
        var url = _aliyunOss.Upload(fileKey, dataGridItemDto.CacheFilePath, (c,args) =>
        {
            App.Current.Dispatcher.Invoke(() =>
            {
                var item = model.FileInfoList.FirstOrDefault(t => t.CacheFilePath == dataGridItemDto.CacheFilePath);
                if (item != null)
                {
                    // Transferred bytes over total bytes, as a percentage rounded to two places;
                    // UploadProgress then drops the fraction through the short cast.
                    var progress = (double)args.TransferredBytes / args.TotalBytes * 100.0;
                    item.UploadProgress = (short)Math.Round(progress, 2);
                    item.Progress = Math.Round(progress, 2);
                }
            });
        });

        // Upload has already finished synchronously; its result is wrapped in a completed task.
        return Task.FromResult(url);
    }
}
