/*
 * Keeps upload settings and per-file upload state in a LiteDB file named data.db, whose folder the
 * static constructor works out once. Each database method opens its own shared-mode connection and
 * uses one of two collections: serverConfigs, which holds a single record named "Default", or
 * fileInfos, which is keyed by a derived file name. GetDefaultServerConfig creates the Default
 * record from CommonSettingsOptions the first time it is needed. Most setters only update an
 * existing record, so they do nothing before it exists. Several getters read CommonSettingsOptions
 * from the service provider rather than the database, so database writes reach them only after
 * UpdateFromLocalConfig runs again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline.Utils;

public class LiteDbUtils
{
    /// <summary>
    /// Full path of the database file, set once by the static constructor; every method opens a new
    /// connection to this path and closes it before returning.
    /// </summary>
    private static readonly string DbPath;

    /// <summary>
    /// Runs once, before any member is first used; if creating the folder fails, the error surfaces
    /// as a TypeInitializationException on that first use.
    /// </summary>
    static LiteDbUtils()
    {
        // 获取应用程序的根目录
        var baseDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // By default the folder sits under the process's current working directory, not under the
        // application base directory.
        var fileDirectory = Path.Combine(Environment.CurrentDirectory, "files");
        // When the application base directory is named "next", the folder goes beside it instead,
        // for example base C:\app\next gives C:\app\files.
        if (baseDirectory.Name == "next" && baseDirectory.Parent != null)
        {
            fileDirectory = Path.Combine(baseDirectory.Parent.FullName, "files");
        }

        // 确保 files 目录存在
        if (!Directory.Exists(fileDirectory))
        {
            // CreateDirectory also creates any missing parent folders, so the database can be
            // created on the first connection.
            Directory.CreateDirectory(fileDirectory);
        }

        DbPath = Path.Combine(fileDirectory, "data.db");
    }

    /// <summary>
    /// 解析文件开始时间
    /// </summary>
    /// <param name="fileInfo"></param>
    /// <returns></returns>
    public static System.DateTime ParseStartTime(FileInfo fileInfo, string deviceNo)
    {
        // Tries two file-name layouts before falling back to the file system's creation time; the
        // extension is ignored in both checks.
        var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileInfo.FullName);

        // 检查文件名是否至少有 14 个字符
        if (fileNameWithoutExt.Length >= 14 && !fileNameWithoutExt.Contains("_"))
        {
            // 尝试将文件名解析为 "yyyyMMddHHmmss" 格式的时间
            if (System.DateTime.TryParseExact(fileNameWithoutExt, "yyyyMMddHHmmss",
                    null, DateTimeStyles.None, out var result))
            {
                // The parse is exact, so only a 14-character name without an underscore gets here;
                // longer names pass the length check above but fail the parse and fall through.
                return result;
            }
        }

        // 检查文件名长度为32位的情况
        if (fileNameWithoutExt.Length == 32)
        {
            // 去掉设备编号后作为时间字符串
            var timePart = fileNameWithoutExt.Substring(deviceNo.Length);

            // 尝试将时间字符串解析为 DateTime
            if (System.DateTime.TryParseExact(timePart, "yyyyMMddHHmmss",
                    null, DateTimeStyles.None, out var result))
            {
                // A 32-character name parses only when removing deviceNo.Length characters leaves
                // exactly 14 digits in the timestamp layout, so an 18-character device number plus
                // a 14-character timestamp is the case that matches; a device number longer than
                // 32 characters makes Substring throw.
                return result;
            }
        }

        // Fallback for any name neither layout accepts, returned in local time.
        return fileInfo.CreationTime;
    }

    /// <summary>
    /// Builds the key that identifies a recording in fileInfos; Add, and IsUpload when given a
    /// device number, both use it, so the key at registration and at lookup must match.
    /// </summary>
    public static string HandleFilename(string deviceNo, string filePath)
    {
        var fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
        // The check is ordinal and case-sensitive; a name that already contains the device number
        // is kept as it is, extension included, so a file renamed earlier is not prefixed again.
        // An empty deviceNo always matches.
        if (fileNameWithoutExt.Contains(deviceNo))
        {
            return Path.GetFileName(filePath);
        }

        var fileInfo = new FileInfo(filePath);
        // The audio is only measured when the file exists and is not empty, so the same path gives
        // a different key once it has content.
        if (fileInfo.Exists && fileInfo.Length > 0)
        {
            var length = AudioUtils.GetAudioLength(filePath);
            // Seconds are truncated, not rounded: device "D1", a 75.9-second recording and
            // "rec.mp3" give "D1_75_rec.mp3".
            return $"{deviceNo}_{(int)length.TotalSeconds}_{fileNameWithoutExt}{Path.GetExtension(filePath)}";
        }

        // A missing or empty file still gets a key of the same shape, with 0 as its length.
        return $"{deviceNo}_0_{fileNameWithoutExt}{Path.GetExtension(filePath)}";
    }

    /// <summary>
    /// 完全针对默认服务器信息来更新
    /// </summary>
    /// <param name="commonOptions"></param>
    public static void UpdateFromLocalConfig(CommonSettingsOptions commonOptions)
    {
        // Copies the stored Default record over the in-memory options; the call creates the record
        // first if it is missing.
        var config = GetDefaultServerConfig(commonOptions);
        if (config != null)
        {
            // Only the HTTP endpoint keeps its current value when the stored one is null; every
            // other field below is overwritten as stored, nulls included.
            commonOptions.HttpConfig.UploadEndpoint = config.HttpUploadEndpoint ?? commonOptions.HttpConfig.UploadEndpoint;
            commonOptions.FtpConfig.FtpHost = config.FtpHost;
            commonOptions.FtpConfig.FtpPort = config.FtpPort;
            commonOptions.FtpConfig.FtpUser = config.FtpUser;
            commonOptions.FtpConfig.FtpPass = config.FtpPass;
            commonOptions.FtpConfig.FtpDir = config.FtpDir;
            commonOptions.FtpConfig.UploadRateLinmt = config.UploadRateLinmt;
            commonOptions.FtpConfig.FtpEncryption = config.FtpEncryption;
            commonOptions.OssConfig.OssEndpoint = config.OssEndpoint;
            commonOptions.OssConfig.OssBucketName = config.OssBucketName;
            commonOptions.OssConfig.AccessKeyId = config.AccessKeyId;
            commonOptions.OssConfig.AccessKeySecret = config.AccessKeySecret;
            commonOptions.AutoUpload = config.AutoUpload;
            commonOptions.UploadDelete = config.UploadDelete;
            // The stored integer becomes an enum name here; a value with no named member turns
            // into its digits, which Enum.Parse in GetUploadType still accepts.
            commonOptions.UploadType = ((UploadTypeEnum)config.UploadType).ToString();
        }
    }

    /// <summary>
    /// 获取服务器配置信息
    /// </summary>
    /// <param name="config"></param>
    /// <returns></returns>
    public static ServerConfigModel GetDefaultServerConfig(CommonSettingsOptions config)
    {
        // Shared mode opens and releases the data file around each operation, so the connection
        // that AddDefaultServerConfig opens can work while this one is still open.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                return confInfo;
            }

            // The insert happens on a separate connection; the record is then queried again
            // through this collection so the stored copy is what gets returned.
            AddDefaultServerConfig(config);
            var item = collection.FindOne(t => t.ConfigName == "Default");
            return item;
        }
    }

    /// <summary>
    /// 设置租户id
    /// </summary>
    /// <param name="tenantId"></param>
    public static void SetTenantId(long tenantId)
    {
        // Does nothing when the Default record does not exist yet.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                confInfo.TenantId = tenantId;
                confInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(confInfo);
            }
        }
    }

    /// <summary>
    /// 获取租户id
    /// </summary>
    /// <returns></returns>
    public static long GetTenantId()
    {
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                return confInfo.TenantId;
            }
        }

        // -1 means the Default record does not exist yet, as opposed to a stored tenant id.
        return -1L;
    }

    /// <summary>
    /// 保存oss
    /// </summary>
    /// <param name="accessKeyId"></param>
    /// <param name="accessKeySecret"></param>
    /// <param name="ossEndpoint"></param>
    /// <param name="ossBucketName"></param>
    public static void SaveOssUploadConfig(string accessKeyId, string accessKeySecret, string ossEndpoint, string ossBucketName)
    {
        // The only setter that creates the Default record when it is missing, rather than doing
        // nothing.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                confInfo.AccessKeyId = accessKeyId;
                confInfo.AccessKeySecret = accessKeySecret;
                confInfo.OssEndpoint = ossEndpoint;
                confInfo.OssBucketName = ossBucketName;
                confInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(confInfo);
            }
            else
            {
                // A record created here holds only the OSS fields and timestamps; every other
                // field keeps whatever ServerConfigModel gives it by default, and
                // AddDefaultServerConfig will not fill it in later because the record already
                // exists.
                confInfo = new ServerConfigModel
                {
                    ConfigName = "Default",
                    AccessKeyId = accessKeyId,
                    AccessKeySecret = accessKeySecret,
                    OssEndpoint = ossEndpoint,
                    OssBucketName = ossBucketName,
                    CreatedAt = System.DateTime.Now,
                    UpdatedAt = System.DateTime.Now
                };
                // The unique index on ConfigName makes a second insert of "Default" throw instead
                // of adding a duplicate record.
                collection.EnsureIndex(x => x.ConfigName, true);
                collection.Insert(confInfo);
            }
        }
    }

    /// <summary>
    /// 保存http服务器地址
    /// </summary>
    /// <param name="httpUploadEndpoint"></param>
    public static void SaveHttpUploadConfig(string httpUploadEndpoint)
    {
        // Updates only the database; the in-memory options keep the old endpoint until
        // UpdateFromLocalConfig runs again.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            // 获取 serverConfigs 集合
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");

            // 查找是否存在名为 "Default" 的设置项
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                confInfo.UpdatedAt = System.DateTime.Now;
                confInfo.HttpUploadEndpoint = httpUploadEndpoint;
                collection.Update(confInfo);
            }
        }
    }

    /// <summary>
    /// ftpSsl is stored as FtpEncryption and ftpRateLimit as UploadRateLinmt; nothing happens if
    /// the Default record is missing.
    /// </summary>
    public static void SaveFtpUploadConfig(string serverIp, int port, string ftpUser, string ftpPassword, string ftpDir, bool ftpSsl, uint ftpRateLimit)
    {
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            // 获取 serverConfigs 集合
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");

            // 查找是否存在名为 "Default" 的设置项
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                confInfo.FtpHost = serverIp;
                confInfo.FtpPort = port;
                confInfo.FtpUser = ftpUser;
                confInfo.FtpPass = ftpPassword;
                confInfo.FtpDir = ftpDir;
                confInfo.UploadRateLinmt = ftpRateLimit;
                confInfo.FtpEncryption = ftpSsl;
                confInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(confInfo);
            }
        }
    }

    /// <summary>
    /// Has the same effect as SetUploadType; GetUploadType will not see the change until the
    /// options are reloaded.
    /// </summary>
    public static void SaveUploadType(UploadTypeEnum type)
    {
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            // 获取 serverConfigs 集合
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");

            // 查找是否存在名为 "Default" 的设置项
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                confInfo.UpdatedAt = System.DateTime.Now;
                confInfo.UploadType = (int)type;
                collection.Update(confInfo);
            }
        }
    }

    /// <summary>
    /// 添加默认配置
    /// </summary>
    /// <param name="config"></param>
    private static void AddDefaultServerConfig(CommonSettingsOptions config)
    {
        // Called only from GetDefaultServerConfig, which has just found no Default record.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            // Checks again on this connection, so an existing record is never replaced.
            if (confInfo != null)
            {
                return;
            }

            // config is passed to DefaultConfigs.LoadFromDefault before any of its values are
            // read, so the seeded record reflects config as it stands after that call.
            DefaultConfigs.LoadFromDefault(config);

            // 增加默认配置
            var httpUploadEndpoint = config?.HttpConfig?.UploadEndpoint ?? string.Empty;
            var autoUpload = config?.AutoUpload ?? true;
            var uploadDelete = config?.UploadDelete ?? true;
            var intranetMode = config?.IntranetMode ?? false;

            // UploadType uses the configured name when Enum.TryParse accepts it (case-sensitive,
            // numeric strings too); otherwise it falls back to ftp in intranet mode and http
            // elsewhere. FTP port falls back to 21 and the rate limit to 0.
            var serverConfigModel = new ServerConfigModel
            {
                ConfigName = "Default",
                UploadType = Enum.TryParse(config.UploadType, out UploadTypeEnum type) ? (int)type : intranetMode ? (int)UploadTypeEnum.ftp : (int)UploadTypeEnum.http,
                HttpUploadEndpoint = httpUploadEndpoint,
                UploadDelete = uploadDelete,
                AutoUpload = autoUpload,
                IntranetMode = intranetMode,
                FtpPort = config?.FtpConfig?.FtpPort ?? 21,
                FtpPass = config?.FtpConfig?.FtpPass,
                FtpHost = config?.FtpConfig?.FtpHost,
                FtpUser = config?.FtpConfig?.FtpUser,
                FtpDir = config?.FtpConfig?.FtpDir,
                UploadRateLinmt = config?.FtpConfig?.UploadRateLinmt ?? 0U,
                FtpEncryption = config?.FtpConfig?.FtpEncryption ?? false,
                OssEndpoint = config.OssConfig?.OssEndpoint,
                OssBucketName = config.OssConfig?.OssBucketName,
                AccessKeyId = config.OssConfig?.AccessKeyId,
                AccessKeySecret = config.OssConfig?.AccessKeySecret,
                CreatedAt = System.DateTime.Now,
                UpdatedAt = System.DateTime.Now
            };
            
            // 如果存在重复的 ConfigName 会抛出异常
            collection.EnsureIndex(x => x.ConfigName, true);
            // With the unique index in place, a concurrent insert of "Default" throws here rather
            // than leaving two records.
            collection.Insert(serverConfigModel);
        }
    }

    /// <summary>
    /// 增加文件如果不存在
    /// </summary>
    /// <param name="filePath">文件路径</param>
    /// <param name="deviceNo">设备编号</param>
    public static string Add(string filePath, string deviceNo)
    {
        // Registers a file once and returns its key; callers then pass this key to the status
        // setters, which match on the bare file name of their argument.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<FileInfoModel>("fileInfos");
            var fileNameIdentity = HandleFilename(deviceNo, filePath);
            // A key that is already registered returns at once, so calling this again does not
            // change the existing record or need the file to exist.
            var fileInfo = collection.FindOne(t => t.Filename == fileNameIdentity);
            if (fileInfo != null)
            {
                return fileNameIdentity;
            }

            var file = new FileInfo(filePath);
            if (!file.Exists)
            {
                // Only a new key needs the file on disk, since its size and creation time are
                // recorded.
                throw new FileNotFoundException(filePath);
            }

            var item = new FileInfoModel
            {
                Filename = fileNameIdentity,
                Size = file.Length,
                FileCreatedAt = file.CreationTime,
                CreatedAt = System.DateTime.Now,
                UpdatedAt = System.DateTime.Now,
                DeviceNo = deviceNo
            };

            // The unique index on Filename makes a concurrent duplicate insert throw instead of
            // storing two records for one key.
            collection.EnsureIndex(x => x.Filename, true);
            collection.Insert(item);
            return fileNameIdentity;
        }
    }

    /// <summary>
    /// 是否是自动上传
    /// </summary>
    /// <returns></returns>
    public static bool IsAutoUpload() => AppStartup.App.GetRequiredService<CommonSettingsOptions>().AutoUpload;

    /// <summary>
    /// 设置自动上传
    /// </summary>
    /// <param name="autoUpload"></param>
    public static void SetAutoUpload(bool autoUpload)
    {
        // Updates the database only; IsAutoUpload reads the in-memory options, so it keeps the old
        // value until they are reloaded.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                confInfo.AutoUpload = autoUpload;
                confInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(confInfo);
            }
        }
    }

    /// <summary>
    /// GetService returns null when no options are registered, so this returns false; IsAutoUpload
    /// uses GetRequiredService and throws in that case.
    /// </summary>
    public static bool IsIntranetMode() => AppStartup.App.GetService<CommonSettingsOptions>()?.IntranetMode  ?? false;

    /// <summary>
    /// 设置已经上传日志信息
    /// </summary>
    /// <param name="filename"></param>
    public static void SetUploadLog(string filename)
    {
        // Path.GetFileName strips the directory, so the argument must end in the stored key; a
        // path to the original, un-prefixed file matches nothing and does nothing.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<FileInfoModel>("fileInfos");
            var fileNameIdentity = Path.GetFileName(filename);
            var fileInfo = collection.FindOne(t => t.Filename == fileNameIdentity);
            if (fileInfo != null)
            {
                fileInfo.UploadLog = true;
                fileInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(fileInfo);
            }
        }
    }

    /// <summary>
    /// 设置已经上传
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="fileUrl"></param>
    public static void SetUploadCompleted(string filename, string fileUrl)
    {
        // Marks the file as uploaded and stores its URL; GetNoUploadLogFileInfos then returns it
        // until SetUploadLog runs.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<FileInfoModel>("fileInfos");
            var fileNameIdentity = Path.GetFileName(filename);
            var fileInfo = collection.FindOne(t => t.Filename == fileNameIdentity);
            if (fileInfo != null)
            {
                fileInfo.FileUrl = fileUrl;
                fileInfo.IsUpload = true;
                fileInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(fileInfo);
            }
        }
    }

    /// <summary>
    /// Stores the given text on the file's record; it comes back through IsUpload as PartialJson.
    /// Nothing happens for an unknown key.
    /// </summary>
    public static void SetPartialJson(string filename, string partialJson)
    {
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<FileInfoModel>("fileInfos");
            var fileNameIdentity = Path.GetFileName(filename);
            var fileInfo = collection.FindOne(t => t.Filename == fileNameIdentity);
            if (fileInfo != null)
            {
                fileInfo.PartialJson = partialJson;
                fileInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(fileInfo);
            }
        }
    }

    /// <summary>
    /// 设置续期文件
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="renewalUrl"></param>
    public static void SetRenewalUrl(string filename, string renewalUrl)
    {
        // Stores the URL on the file's record, where IsUpload returns it as RenewalUrl; an unknown
        // key is ignored.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<FileInfoModel>("fileInfos");
            var fileNameIdentity = Path.GetFileName(filename);
            var fileInfo = collection.FindOne(t => t.Filename == fileNameIdentity);
            if (fileInfo != null)
            {
                fileInfo.RenewalUrl = renewalUrl;
                fileInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(fileInfo);
            }
        }
    }

    /// <summary>
    /// 获取没有日志的文件信息
    /// </summary>
    /// <returns></returns>
    public static IList<FileInfoModel> GetNoUploadLogFileInfos()
    {
        // Opened read-only because this method only queries.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared,
            ReadOnly = true
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<FileInfoModel>("fileInfos");
            // Returns files that are uploaded but not yet logged; ToList reads the results before
            // the using block closes the database, since Find is evaluated lazily.
            return collection.Find(t => t.IsUpload && t.UploadLog == false).ToList();
        }
    }

    public static UploadStatus IsUpload(string filename, string deviceNo = null)
    {
        // With a device number, the key is derived as Add derives it, including the audio length,
        // so an unchanged file gets the same key; without one, the bare file name must already be
        // the key.
        var fileNameIdentity = string.IsNullOrWhiteSpace(deviceNo) ? Path.GetFileName(filename) : HandleFilename(deviceNo, filename);
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared,
            ReadOnly = true
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<FileInfoModel>("fileInfos");
            var fileInfo = collection.FindOne(x => x.Filename == fileNameIdentity);
            if (fileInfo != null)
            {
                return new UploadStatus(fileInfo.IsUpload, fileInfo.UploadLog, fileInfo.FileUrl)
                {
                    FileName = fileInfo.Filename,
                    RenewalUrl = fileInfo.RenewalUrl,
                    PartialJson = fileInfo.PartialJson
                };
            }
            else
            {
                // An unregistered file returns the shared default status rather than null.
                return UploadStatus.Default;
            }
        }
    }

    /// <summary>
    /// Reads the in-memory options, not the database, so SetUploadCompletedDelete only takes effect
    /// here after the options are reloaded.
    /// </summary>
    public static bool IsUploadCompletedDelete()
    {
        var options = AppStartup.App.GetRequiredService<CommonSettingsOptions>();
        return options.UploadDelete;
    }

    /// <summary>
    /// 设置上传完成后是否删除文件
    /// </summary>
    /// <param name="value"></param>
    public static void SetUploadCompletedDelete(bool value)
    {
        // Does nothing when the Default record is missing.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                confInfo.UploadDelete = value;
                confInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(confInfo);
            }
        }
    }

    /// <summary>
    /// 获取 OpenExplorer 设置
    /// </summary>
    /// <returns></returns>
    public static bool IsOpenExplorer()
    {
        // Unlike the other getters, this one reads the database directly, so SetOpenExplorer takes
        // effect immediately.
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            // A missing Default record reads as false.
            return confInfo?.OpenExplorer ?? false;
        }
    }

    /// <summary>
    /// Ignored when the Default record does not exist yet.
    /// </summary>
    public static void SetOpenExplorer(bool value)
    {
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                confInfo.OpenExplorer = value;
                confInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(confInfo);
            }
        }
    }

    public static UploadTypeEnum GetUploadType()
    {
        var options = AppStartup.App.GetRequiredService<CommonSettingsOptions>();
        // Enum.Parse is case-sensitive and throws when UploadType is null or names no member.
        return (UploadTypeEnum)Enum.Parse(typeof(UploadTypeEnum), options.UploadType);
    }

    /// <summary>
    /// Writes the same field as SaveUploadType; the in-memory options are not updated.
    /// </summary>
    public static void SetUploadType(UploadTypeEnum uploadTypeEnum)
    {
        var dbConfig = new ConnectionString(DbPath)
        {
            Connection = ConnectionType.Shared
        };

        using (var db = new LiteDatabase(dbConfig))
        {
            var collection = db.GetCollection<ServerConfigModel>("serverConfigs");
            var confInfo = collection.FindOne(t => t.ConfigName == "Default");
            if (confInfo != null)
            {
                confInfo.UploadType = (int)uploadTypeEnum;
                confInfo.UpdatedAt = System.DateTime.Now;
                collection.Update(confInfo);
            }
        }
    }
}
