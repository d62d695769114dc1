/*
 * Holds the result of one upload: whether the file and the log were uploaded, the file URL, and
 * optional renewal URL, file name and partial JSON set after construction.
 */
using System;

namespace Evmevik.Application.UploadBadgeOffline.Utils
{
    [Serializable]
    public class UploadStatus
    {
        public UploadStatus(bool uploadFile, bool uploadLog, string fileUrl)
        {
            UploadFile = uploadFile;
            UploadLog = uploadLog;
            FileUrl = fileUrl;
        }

        public bool UploadFile { get; }
        public bool UploadLog { get; }
        public string FileUrl { get; }

        /// <summary>
        /// 续期接口，旧版本用的是上面的FileUrl的域名进行续期
        /// 新版本则是先获取oss域名，可能会出现用户有多个oss域名的情况，所以这里单独进行保存
        /// </summary>
        public string? RenewalUrl { get; set; }

        /// <summary>
        /// 文件名，用于配合RenewalUrl裸续期
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// 局域网部分上传所用的文件URL
        /// </summary>
        public string? PartialJson { get; set; }

        /// <summary>
        /// Shared instance meaning nothing was uploaded, with an empty file URL.
        /// </summary>
        public static UploadStatus Default = new UploadStatus(false, false, string.Empty);
    }
}
