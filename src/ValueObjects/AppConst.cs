/*
 * Collects fixed strings used across the tool: the notification token, the default config name,
 * the status labels shown while files are read, cached, checked and uploaded, and the device
 * command texts.
 */
namespace Evmevik.Application.UploadBadgeOffline.ValueObjects
{
    public class AppConst
    {
        /// <summary>
        /// Passed to HandyControl Growl calls so notifications can be shown and cleared as one
        /// group, as AliyunOssUtils does before reporting missing OSS settings.
        /// </summary>
        public const string GrowlToken = "ToastNotification";
        public const string DefaultConfigName = "Default";

        /// <summary>
        ///  ADC 账号
        /// </summary>
        public const string DefaultKeyId = "YOUR_ACCESS_KEY_ID";
        public const string UnknownDevice = "未知设备";
        public const string ReadFail = "读取失败";

        /// <summary>
        /// 正在读取
        /// </summary>
        public const string Reading = "读取中";
        public const string ReadWait = "待读取";

        public const string Copying = "缓存中";
        public const string Checking = "校验中";
        public const string Uploading = "上传中";
        public const string WaitRetry = "待重试";

        public const string Uploaded = "已上传";
        public const string Cached = "已缓存";
        /// <summary>
        /// 待上传
        /// </summary>
        public const string WaitUpload = "待上传";

        public const string StNtpServer = "172.31.101.21";

        /// <summary>
        /// 磁盘打开
        /// </summary>
        public const string OpenUsbCommand = "AT+MOUNT";
        /// <summary>
        /// 电子牌信息
        /// </summary>
        public const string GetInfoCommand = "AT+DINFO";

        /// <summary>
        /// 时间同步命令
        /// </summary>
        public const string SetTimeCommand = "AT+STIME={0}";
    }
}
