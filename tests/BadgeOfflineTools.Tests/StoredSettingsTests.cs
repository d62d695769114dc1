/*
 * Checks two stores of upload settings. DefaultConfigs fills OSS defaults into options for a known
 * company when no secret of its own is set. LiteDbUtils seeds a "Default" row from options, saves
 * each setter's value into it, and copies everything back into fresh options.
 */
using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Xunit;

namespace BadgeOfflineTools.Tests;

public class StoredSettingsTests
{
    [Fact]
    public void LoadFromDefault_FillsAKnownCompanyOnlyWithoutASecret()
    {
        var options = new CommonSettingsOptions { Company = "Peltevo", UploadType = "http" };
        // With a known company and no secret, UploadType is overwritten to oss and the bucket is
        // filled in.
        DefaultConfigs.LoadFromDefault(options);
        Assert.Equal("oss", options.UploadType);
        Assert.Equal("example-audio", options.OssConfig.OssBucketName);

        // Here the lower-case name or the own secret keeps the defaults out, so UploadType stays
        // http and the bucket stays null.
        options = new CommonSettingsOptions { Company = "peltevo", UploadType = "http" };
        options.OssConfig.AccessKeySecret = "own-secret";
        DefaultConfigs.LoadFromDefault(options);
        Assert.Equal("http", options.UploadType);
        Assert.Null(options.OssConfig.OssBucketName);
    }

    [Fact]
    public void DefaultRow_IsSeededFromTheOptionsAndReadBack()
    {
        // SeedSettings creates the row unless an earlier call already did. The next call, with
        // empty options, reads back the stored values rather than seeding from its argument.
        var seed = TestEnvironment.SeedSettings();
        var row = LiteDbUtils.GetDefaultServerConfig(new CommonSettingsOptions());
        Assert.Equal("Default", row.ConfigName);
        Assert.Equal((int)UploadTypeEnum.http, row.UploadType);
        Assert.Equal(seed.HttpConfig.UploadEndpoint, row.HttpUploadEndpoint);
        Assert.True(row.AutoUpload);

        // Each setter writes into the stored row. UpdateFromLocalConfig then copies these values
        // into new options and turns the ftp enum into the string "ftp".
        LiteDbUtils.SetUploadType(UploadTypeEnum.ftp);
        LiteDbUtils.SetAutoUpload(false);
        LiteDbUtils.SetUploadCompletedDelete(true);
        LiteDbUtils.SaveFtpUploadConfig("ftp.example", 2121, "user", "pass", "audio", true, 512);
        LiteDbUtils.SaveOssUploadConfig("id", "secret", "http://oss.example", "bucket");
        LiteDbUtils.SaveHttpUploadConfig("http://saved.example/files/");

        var options = new CommonSettingsOptions();
        LiteDbUtils.UpdateFromLocalConfig(options);
        Assert.Equal("ftp", options.UploadType);
        Assert.False(options.AutoUpload);
        Assert.True(options.UploadDelete);
        Assert.Equal(("ftp.example", 2121, "user", "pass", "audio", true, 512u),
            (options.FtpConfig.FtpHost, options.FtpConfig.FtpPort, options.FtpConfig.FtpUser, options.FtpConfig.FtpPass,
                options.FtpConfig.FtpDir, options.FtpConfig.FtpEncryption, options.FtpConfig.UploadRateLinmt));
        Assert.Equal(("id", "secret", "http://oss.example", "bucket"),
            (options.OssConfig.AccessKeyId, options.OssConfig.AccessKeySecret, options.OssConfig.OssEndpoint,
                options.OssConfig.OssBucketName));
        Assert.Equal("http://saved.example/files/", options.HttpConfig.UploadEndpoint);
    }
}
