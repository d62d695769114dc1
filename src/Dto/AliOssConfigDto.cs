/*
 * Carries the access key pair, endpoint and bucket name needed to reach an object storage bucket.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class AliOssConfigDto : ObservableObject
{
    public string AccessKeyId { get; set; }

    public string AccessKeySecret { get; set; }


    public string OssEndpoint { get; set; }


    public string OssBucketName { get; set; }
}
