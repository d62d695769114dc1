using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;
using Evmevik.Application.UploadBadgeOffline.Options;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Microsoft.Extensions.Logging;

namespace Evmevik.Application.UploadBadgeOffline.Service;

/// <summary>
/// Badge checks, heartbeats and upload reports against the badge-offline server at ApiHost. In
/// intranet mode no request is made: a badge counts as enabled and nothing is reported.
/// </summary>
public class UploadService : IUploadService
{
    private const string ApiPath = "/badge-offline-api/tools/";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly CommonSettingsOptions _commonSettingsOptions;
    private readonly ILogger<UploadService> _logger;

    public UploadService(IHttpClientFactory httpClientFactory, CommonSettingsOptions commonSettingsOptions,
        ILogger<UploadService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _commonSettingsOptions = commonSettingsOptions;
        _logger = logger;
    }

    public async Task<CheckDeviceOutputDto> CheckDeviceAsync(string deviceNo, CancellationToken cancellationToken = default)
    {
        if (_commonSettingsOptions.IntranetMode)
        {
            return new CheckDeviceOutputDto { Enable = true };
        }

        try
        {
            var res = await _httpClientFactory.CreateClient().GetFromJsonAsync<FurionApiResponse<CheckDeviceOutputDto>>(
                GetUri("check-device?deviceNo=" + Uri.EscapeDataString(deviceNo)), JsonSerializerOptionsWeb.Default,
                cancellationToken);
            var output = res?.Data ?? new CheckDeviceOutputDto();
            // The tenant id of an enabled badge is what GetCommonInfo sends afterwards.
            if (output.Enable)
            {
                LiteDbUtils.SetTenantId(output.TenantId);
            }

            _logger.LogInformation("设备 {deviceNo} 校验结果:{enable}", deviceNo, output.Enable);
            return output;
        }
        catch (Exception e)
        {
            _logger.LogError("设备 {deviceNo} 校验失败:{msg}", deviceNo, e.Message);
            return new CheckDeviceOutputDto();
        }
    }

    public async Task HeartbeatAsync(CreateHeartbeatLogInput input)
    {
        if (_commonSettingsOptions.IntranetMode)
        {
            return;
        }

        await PostAsync("heartbeat", input, default);
    }

    public async Task<bool> CreateUploadFileAsync(string deviceNo, FileInfo fileInfo, string serverUrl, bool addLog,
        CancellationToken cancellationToken = default)
    {
        if (_commonSettingsOptions.IntranetMode)
        {
            return false;
        }

        try
        {
            var input = new CreateUploadFileInput
            {
                DeviceNo = deviceNo,
                Filename = fileInfo.Name,
                FileUrl = serverUrl,
                Size = fileInfo.Length,
                StartTime = LiteDbUtils.ParseStartTime(fileInfo, deviceNo),
                TotalMilliseconds = GetAudioMilliseconds(fileInfo),
                AddLog = addLog
            };
            if (!await PostAsync("upload-file", input, cancellationToken))
            {
                return false;
            }

            // The record is found under its identity name, whether fileInfo is the badge file or
            // its cache copy.
            LiteDbUtils.SetUploadLog(LiteDbUtils.HandleFilename(deviceNo, fileInfo.FullName));
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError("上报上传文件失败:{file},{msg}", fileInfo.FullName, e.Message);
            return false;
        }
    }

    public async Task<bool> CreateUploadFileAsync(string infoDeviceNo, FileInfoModel fileInfo, string infoFileUrl, bool addLog)
    {
        if (_commonSettingsOptions.IntranetMode)
        {
            return false;
        }

        var input = new CreateUploadFileInput
        {
            DeviceNo = infoDeviceNo,
            Filename = fileInfo.Filename,
            FileUrl = infoFileUrl,
            Size = fileInfo.Size,
            StartTime = fileInfo.FileCreatedAt,
            AddLog = addLog
        };
        if (!await PostAsync("upload-file", input, default))
        {
            return false;
        }

        LiteDbUtils.SetUploadLog(fileInfo.Filename);
        return true;
    }

    public async Task<bool> CreateUploadFileLogAsync(string deviceNo, FileInfo fileInfo, string serverUrl, string status,
        string message, CancellationToken cancellationToken = default)
    {
        if (_commonSettingsOptions.IntranetMode)
        {
            return false;
        }

        // Called from the upload error path, where the cache file may be gone already.
        var input = new CreateUploadFileLogInput
        {
            DeviceNo = deviceNo,
            FileUrl = serverUrl,
            Filename = fileInfo.Name,
            Size = fileInfo.Exists ? fileInfo.Length : 0,
            StartTime = LiteDbUtils.ParseStartTime(fileInfo, deviceNo),
            TotalMilliseconds = GetAudioMilliseconds(fileInfo),
            UploadStatus = status,
            ErrorMessage = message
        };
        return await PostAsync("upload-file-log", input, cancellationToken);
    }

    /// <summary>
    /// A missing or empty file is not opened for its length, as in LiteDbUtils.HandleFilename.
    /// </summary>
    private static double GetAudioMilliseconds(FileInfo fileInfo)
    {
        return fileInfo.Exists && fileInfo.Length > 0
            ? AudioUtils.GetAudioLength(fileInfo.FullName).TotalMilliseconds
            : 0;
    }

    private Uri GetUri(string path) => new(new Uri(_commonSettingsOptions.ApiHost), ApiPath + path);

    /// <summary>
    /// True when the server accepted the request; a refusal or an error is logged and gives false.
    /// </summary>
    private async Task<bool> PostAsync<T>(string path, T input, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClientFactory.CreateClient()
                .PostAsJsonAsync(GetUri(path), input, JsonSerializerOptionsWeb.Default, cancellationToken);
            response.EnsureSuccessStatusCode();
            var res = await response.Content.ReadFromJsonAsync<FurionApiResponse<object>>(
                JsonSerializerOptionsWeb.Default, cancellationToken);
            if (res is { Succeeded: true })
            {
                return true;
            }

            _logger.LogWarning("服务器拒绝请求:{path}", path);
        }
        catch (Exception e)
        {
            _logger.LogError("请求服务器失败:{path},{msg}", path, e.Message);
        }

        return false;
    }
}
