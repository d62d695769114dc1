/*
 * Keeps a read-only table of built-in transport settings keyed by lowercase company name and
 * applies one of them to a CommonSettingsOptions instance. LoadFromDefault only fills a section
 * whose own credential or endpoint is blank, and sets UploadType to match the section it filled.
 */
using System.Collections.Generic;
using Evmevik.Application.UploadBadgeOffline.Dto;
using System.Collections.ObjectModel;

namespace Evmevik.Application.UploadBadgeOffline
{
    public class DefaultConfigs
    {
        /// <summary>
        /// Values are typed as object; LoadFromDefault picks the section by pattern matching on the
        /// stored type.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, object> Configs;
        
        static DefaultConfigs()
        {
            var dict = new Dictionary<string, object>
            {
                {
                    "peltevo",
                    new AliOssConfigDto
                    {
                        OssEndpoint = "https://oss-cn-beijing.aliyuncs.com",
                        OssBucketName = "example-audio",
                        AccessKeyId = "<OSS_ACCESS_KEY_ID>",
                        AccessKeySecret = "<OSS_ACCESS_KEY_SECRET>"
                    }
                },
                {
                    "garteria",
                    new FtpConfigDto
                    {
                        FtpHost = "172.30.144.74",
                        FtpPort = 3021,
                        FtpDir = "audio",
                        FtpUser = "<FTP_USER>",
                        FtpPass = "<FTP_PASSWORD>",
                        UploadRateLinmt = 1024*2
                    }
                }
            };

            // Wrapping stops callers from adding or removing entries after the static constructor.
            Configs = new ReadOnlyDictionary<string, object>(dict);
        }
        
        public static void LoadFromDefault(CommonSettingsOptions options)
        {
            // Company is lowercased before lookup, so a configured name in any letter case finds
            // the lowercase key; a blank Company skips everything.
            if (!string.IsNullOrWhiteSpace(options.Company) &&
                 Configs.TryGetValue(options.Company.ToLower(), out var config))
            {
                // An FTP password already in options keeps the existing FTP section; only a
                // missing section or a blank password takes the default.
                if (config is FtpConfigDto ftpConfig && string.IsNullOrWhiteSpace(options.FtpConfig?.FtpPass))
                {
                    options.FtpConfig = ftpConfig;
                    // Each matching branch also switches UploadType, so applying a default changes
                    // which transport is used.
                    options.UploadType = "ftp";
                }

                if (config is AliOssConfigDto ossConfig && string.IsNullOrWhiteSpace(options.OssConfig?.AccessKeySecret))
                {
                    options.OssConfig = ossConfig;
                    options.UploadType = "oss";
                }

                if (config is HttpConfigDto httpConfig && string.IsNullOrWhiteSpace(options.HttpConfig?.UploadEndpoint))
                {
                    options.HttpConfig = httpConfig;
                    options.UploadType = "http";
                }
            }
        }
    }
}
