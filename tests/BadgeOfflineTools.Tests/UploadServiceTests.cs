/*
 * Checks UploadService against the in-process server from ServerUrl: device checks, reports of
 * finished uploads, heartbeats and upload-file logs. CreateService sets only ApiHost and
 * IntranetMode on the options and uses the shared HttpClientFactory. The files under the server's
 * DataDir show what reached it.
 */
using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static BadgeOfflineTools.Tests.TestEnvironment;

namespace BadgeOfflineTools.Tests;

public class UploadServiceTests
{
    private static UploadService CreateService(string apiHost, bool intranetMode = false) =>
        new(HttpClientFactory, new CommonSettingsOptions { ApiHost = apiHost, IntranetMode = intranetMode },
            NullLogger<UploadService>.Instance);

    [Fact]
    public async Task CheckDevice_EnablesRegisteredBadgesAndStoresTheirTenant()
    {
        // This ensures the Default settings row exists whatever order the tests run in.
        SeedSettings();
        var service = CreateService(ServerUrl());

        var registered = await service.CheckDeviceAsync(DeviceNo);
        Assert.True(registered.Enable);
        // The expected value is the tenant mapped to DeviceNo in the server's Devices setting.
        Assert.Equal(TenantId, LiteDbUtils.GetTenantId());
        Assert.False((await service.CheckDeviceAsync("UNKNOWN0000000001")).Enable);

        // Intranet mode never contacts the server: nothing listens on port 9.
        Assert.True((await CreateService("http://127.0.0.1:9", true).CheckDeviceAsync("UNKNOWN0000000001")).Enable);
    }

    [Fact]
    public async Task CreateUploadFile_ClearsAReportedRecordAndKeepsARefusedOne()
    {
        var service = CreateService(ServerUrl());
        var reported = LiteDbUtils.Add(CreateFile($"{DeviceNo}_20240101000001.wav", 8), DeviceNo);
        var refused = LiteDbUtils.Add(CreateFile($"{DeviceNo}_20240101000002.wav", 8), DeviceNo);
        // With an empty URL, CreateUploadFileAsync returns false and the record stays unreported.
        // With a URL, it returns true and the record leaves the unreported list.
        LiteDbUtils.SetUploadCompleted(reported, "http://host/files/1");
        LiteDbUtils.SetUploadCompleted(refused, string.Empty);
        var records = LiteDbUtils.GetNoUploadLogFileInfos();

        Assert.True(await service.CreateUploadFileAsync(DeviceNo, records.Single(t => t.Filename == reported), "http://host/files/1", true));
        Assert.False(await service.CreateUploadFileAsync(DeviceNo, records.Single(t => t.Filename == refused), string.Empty, true));

        var left = LiteDbUtils.GetNoUploadLogFileInfos().Select(t => t.Filename).ToList();
        Assert.DoesNotContain(reported, left);
        Assert.Contains(refused, left);
    }

    [Fact]
    public async Task HeartbeatAndUploadFileLog_ReachTheServer()
    {
        var service = CreateService(ServerUrl());

        await service.HeartbeatAsync(new CreateHeartbeatLogInput { DeviceNo = DeviceNo, RemainStorageSize = 1234 });
        var gone = new FileInfo(Path.Combine(Environment.CurrentDirectory, $"{DeviceNo}_gone.wav"));
        // The file does not exist, yet the log call is still accepted, and the Chinese reason text
        // reaches the server intact.
        Assert.True(await service.CreateUploadFileLogAsync(DeviceNo, gone, "http://host/x", "Error", "磁盘已拔出"));

        // The server writes what it received as JSON lines under DataDir, and the camel-case name
        // is the serialized property.
        Assert.Contains("\"remainStorageSize\":1234", File.ReadAllText(Path.Combine(DataDir, "heartbeat.jsonl")));
        Assert.Contains("磁盘已拔出", File.ReadAllText(Path.Combine(DataDir, "upload-file-log.jsonl")));
    }
}
