/*
 * Uploads local files to an Aliyun OSS bucket and builds a public HTTPS link for each one.
 * Endpoint, bucket and credentials come from the shared CommonSettingsOptions. Upload checks the
 * settings first, then asks DoesObjectExist whether the object key is already present, and sends
 * the file only when it is not. Both methods use the Client property, which is created on first
 * use and reused after that. Failures are logged and returned as an empty string or false, never
 * thrown.
 */
using Aliyun.OSS;
using Aliyun.OSS.Common;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace Evmevik.Application.UploadBadgeOffline.Utils
{
    public class AliyunOssUtils
    {
        private readonly ILogger<AliyunOssUtils> _logger;
        /// <summary>
        /// Created on the first access to Client and kept for the life of this instance, so
        /// settings changed after that point are not used by this instance.
        /// </summary>
        private OssClient? _client;
        private readonly CommonSettingsOptions _commonSettingsOptions;
        public AliyunOssUtils(ILogger<AliyunOssUtils> logger)
        {
            this._logger = logger;
            // Settings come from the application's service provider instead of being injected, so
            // AppStartup.App must be built before this class is constructed.
            _commonSettingsOptions = AppStartup.App.GetRequiredService<CommonSettingsOptions>();
        }

        public OssClient Client
        {
            get
            {
                if (_client == null)
                {
                    // A blank configured key id falls back to AppConst.DefaultKeyId, while the
                    // endpoint and secret are used as configured.
                    var accessKeyId = string.IsNullOrWhiteSpace(_commonSettingsOptions.OssConfig.AccessKeyId) ?AppConst.DefaultKeyId : _commonSettingsOptions.OssConfig.AccessKeyId;
                    _client = new OssClient(_commonSettingsOptions.OssConfig.OssEndpoint, accessKeyId, _commonSettingsOptions.OssConfig.AccessKeySecret);
                }
                return _client;
            }

        }

        /// <summary>
        /// 文件上传
        /// </summary>
        /// <param name="key">阿里云的key,最好是 countryno/projectno/file_type/年/月/日/文件名.原始扩展名 这种方式有利于移动开发查询文件(如果是统一文件存储路径，检索起来太慢,例如当前时间:2010-10-28 23:10:00 然后查询1个月的数据，从根目录递归到目录先00时间摸个目录不满足条件就会进入这个日期,来回切换造成大量IO)</param>
        /// <param name="filepath">本地文件路径</param>
        /// <returns>返回可下载文件的http链接</returns>
        public string Upload(string key, string filepath, EventHandler<StreamTransferProgressArgs>? streamProgressCallback = null)
        {
            //key由文件夹+文件名组成
            var newfile = Path.Combine(key, Path.GetFileName(filepath));
            try
            {
                // Without an endpoint or secret no request is made: earlier notifications with the
                // shared growl token are cleared on the UI thread, an error toast is shown, and an
                // empty string tells the caller the upload failed.
                if (string.IsNullOrWhiteSpace(_commonSettingsOptions.OssConfig.OssEndpoint) || string.IsNullOrWhiteSpace(_commonSettingsOptions.OssConfig.AccessKeySecret))
                {
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        HandyControl.Controls.Growl.Clear(AppConst.GrowlToken);
                    });
                    HandyControl.Controls.Growl.Error("Oss上传，请先配置Oss信息", AppConst.GrowlToken);
                    return string.Empty;
                }
                // An existing object with the same key counts as already uploaded and is not sent
                // again. A failed existence check returns false, so it leads to an upload attempt.
                if (!DoesObjectExist(newfile))
                {

                    using (var filestream = File.Open(filepath, FileMode.Open))
                    {
                        //上传
                        var req = new PutObjectRequest(_commonSettingsOptions.OssConfig.OssBucketName, newfile, filestream);
                        // 注册进度回调函数。
                        req.StreamTransferProgress += streamProgressCallback;
                        Client.PutObject(req);
                        _logger.LogInformation("文件上传成功 {newfile}", newfile);
                    }
                }
                else
                {
                    _logger.LogInformation("文件已存在，无需上传 {newfile}", newfile);
                }

            }
            catch (Exception e)
            {
                // Any failure while opening the local file or putting the object is logged with
                // the local path and turned into an empty return value.
                _logger.LogError(e, "文件上传失败：{error}，{fileName}", e.Message, filepath);
                return string.Empty;
            }
            //host拆解出域名(如https://oss-cn-chengdu.aliyuncs.com, 或不带协议的 oss-cn-chengdu.aliyuncs.com)
            var endpoint = _commonSettingsOptions.OssConfig.OssEndpoint;
            var uri = new Uri(endpoint.Contains("://") ? endpoint : "https://" + endpoint);
            return "https://" + _commonSettingsOptions.OssConfig.OssBucketName.TrimEnd('/') + "." + uri.Host + "/" + newfile;
        }

        /// <summary>
        /// 判断文件是否存在
        /// </summary>
        /// <param name="objectName">OSS文件全路径</param>
        /// <returns></returns>
        public bool DoesObjectExist(string objectName)
        {
            try
            {
                // OSS errors and all other exceptions are logged and fall through to false, so a
                // caller cannot tell a missing object from a failed check.
                return Client.DoesObjectExist(_commonSettingsOptions.OssConfig.OssBucketName, objectName);
            }
            catch (OssException ex)
            {
                _logger.LogError("{fileName}文件判断是否存在失败：Failed with error code: {ErrorCode}; Error info: {Message}", objectName, ex.ErrorCode, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError("{fileName}文件判断是否存在失败：{error}", objectName, ex);
            }
            return false;
        }
    }
}
