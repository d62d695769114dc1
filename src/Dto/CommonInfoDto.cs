/*
 * Groups the shared upload settings: version, upload type, flags for automatic upload, deleting
 * after upload and overwriting, plus FTP, HTTP, object-storage and UI sections, of which only
 * UiConfig starts non-null.
 */
using System;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class CommonInfoDto
{
    public string Version { get; set; }

    public string UploadType { get; set; }

    public bool AutoUpload { get; set; }

    public bool UploadDelete { get; set; }

    public bool Override { get; set; }

    public FtpConfigDto FtpConfig { get; set; }

    public HttpConfigDto HttpConfig { get; set; }

    public AliOssConfigDto OssConfig { get; set; }

    public UiConfigDto UiConfig { get; set; } = new UiConfigDto();
}
