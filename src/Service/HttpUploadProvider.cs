/*
 * Uploads a cached file through the tus protocol with resume support, keyed by its cache path and
 * device number in a local LiteDB record. When a stored upload URL exists, the server is first
 * asked for the final file URL using that URL's last segment, and a hit marks the item completed
 * without uploading. Otherwise a tus upload is created when none is stored, or when the endpoint's
 * host or port differs from the stored URL's. The chosen URL is saved before the parallel upload
 * runs; that upload may resume from saved part state, and its returned renewal URL replaces the
 * saved one.
 */
using System.Text.Json;
using BirdMessenger;
using BirdMessenger.Collections;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using Evmevik.Application.UploadBadgeOffline.Dto;
using System.Collections.Generic;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Options;
using System.IO;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using HandyControl.Controls;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.Extensions;
using Evmevik.Application.UploadBadgeOffline.ViewModel;

namespace Evmevik.Application.UploadBadgeOffline.Service;

public class HttpUploadProvider : IUploadProvider
{
    private readonly CommonSettingsOptions _commonSettingsOptions;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ITusClient _tusClient;
    private readonly IServiceProvider _serviceProvider;

    public UploadTypeEnum UploadType => UploadTypeEnum.http;

    public HttpUploadProvider(CommonSettingsOptions commonSettingsOptions,
        IHttpClientFactory httpClientFactory,
        ITusClient tusClient,
        IServiceProvider serviceProvider)
    {
        _commonSettingsOptions = commonSettingsOptions;
        _httpClientFactory = httpClientFactory;
        _tusClient = tusClient;
        _serviceProvider = serviceProvider;

    }

    /// <summary>
    /// Builds the lookup URL from only the scheme, host and port of the configured endpoint,
    /// dropping its path, then appends /server_url with the file id as a query. Returns empty when
    /// no endpoint is set or the response is not successful; otherwise returns the Data field of
    /// the JSON envelope.
    /// </summary>
    private async Task<string> GetServerUrlAsync(string fileId)
    {
        var httpClient = _httpClientFactory.CreateClient();
        if (string.IsNullOrWhiteSpace(_commonSettingsOptions.HttpConfig.UploadEndpoint))
        {
            return string.Empty;
        }

        var url = new Uri(_commonSettingsOptions.HttpConfig.UploadEndpoint);


        var newUrl = url.Scheme + "://" + url.Host + ":" + url.Port.ToString() + "/server_url?fileId=" + fileId;

        using var response = await httpClient.GetAsync(newUrl);
        if (!response.IsSuccessStatusCode)
        {
            return string.Empty;
        }
        var resJson = await response.Content.ReadAsStringAsync();
        var dto = JsonSerializer.Deserialize<FurionApiResponse<string>>(resJson, JsonSerializerOptionsWeb.Default);
        return dto.Data;
    }

    public async Task<string> UploadAsync(DataGridItemDto dataGridItemDto, CancellationToken cancellationToken = default)
    {
        // 必须上传到tus中
        var fileInfo = new FileInfo(dataGridItemDto.CacheFilePath);
        // A missing cache file is logged and yields an empty result, leaving the item unchanged.
        if (!fileInfo.Exists)
        {
            Log.Warning("文件不存在: {FilePath}", dataGridItemDto.CacheFilePath);
            return string.Empty;
        }

        MetadataCollection metadata = new ();
        metadata["filename"] = Path.GetFileName(dataGridItemDto.CacheFilePath);
        metadata["deviceNo"] = dataGridItemDto.DeviceNo;
        var uploadStatus = LiteDbUtils.IsUpload(dataGridItemDto.CacheFilePath, dataGridItemDto.DeviceNo);
        var cacheUrl = uploadStatus.RenewalUrl;
        // 存的有服务器端的url 更加url 获取一下文件在服务器中的地址
        if (!string.IsNullOrWhiteSpace(cacheUrl))
        {
            // The file id is the last path segment of the stored upload URL.
            var fileId = Path.GetFileName(cacheUrl);

            var fileUrl = await GetServerUrlAsync(fileId);
            if (!string.IsNullOrWhiteSpace(fileUrl))
            {
                App.Current.Dispatcher.Invoke(() =>
                {
                    dataGridItemDto.Status = StatusValueEnum.Completed;
                    dataGridItemDto.IsUpload = true;
                    dataGridItemDto.StatusDesc = "已上传";
                    dataGridItemDto.Progress = 100;
                    dataGridItemDto.UploadProgress = 100;
                });
                return fileUrl;
            }
        }

        if (string.IsNullOrWhiteSpace(cacheUrl))
        {
            // Creation is given CancellationToken.None, so the caller's cancellation does not stop
            // it.
            var options = new TusCreateRequestOption
            {
                Endpoint = new Uri(_commonSettingsOptions.HttpConfig.UploadEndpoint),
                Metadata = metadata,
                UploadLength = fileInfo.Length
            };
            var resp = await _tusClient.TusCreateAsync(options, CancellationToken.None);
            cacheUrl = resp.FileLocation.ToString();
        }

        // 切换网络后 url 中host 变化了重新创建url
        if (!string.IsNullOrWhiteSpace(uploadStatus.RenewalUrl))
        {
            // If either URL fails to parse, or host and port both match, the stored URL is kept.
            if (Uri.TryCreate(uploadStatus.RenewalUrl, UriKind.Absolute, out var renewalUri) &&
                Uri.TryCreate(_commonSettingsOptions.HttpConfig.UploadEndpoint, UriKind.Absolute, out var endpointUri))
            {
                if (renewalUri.Host != endpointUri.Host || renewalUri.Port != endpointUri.Port)
                {
                    var options = new TusCreateRequestOption
                    {
                        Endpoint = new Uri(_commonSettingsOptions.HttpConfig.UploadEndpoint),
                        Metadata = metadata,
                        UploadLength = fileInfo.Length
                    };
                    var resp = await _tusClient.TusCreateAsync(options, CancellationToken.None);
                    cacheUrl = resp.FileLocation.ToString();
                }
            }
        }

        // Saved before uploading so that a later call reads it back through IsUpload.
        LiteDbUtils.SetRenewalUrl(dataGridItemDto.CacheFilePath, cacheUrl);

        List<ParallelUploadDto>? parallelUploadDtos = null;
        // Part state left by an earlier attempt; it stays null when none was saved.
        if (!string.IsNullOrWhiteSpace(uploadStatus.PartialJson))
        {
            parallelUploadDtos = JsonSerializer.Deserialize<List<ParallelUploadDto>>(uploadStatus.PartialJson);
        }


        // The returned RenewalUrl overwrites the stored one when it is not empty, and the returned
        // FileUrl is the result.
        var result = await _tusClient.ParallelUploadAsync(_serviceProvider, dataGridItemDto.DeviceNo, fileInfo, 5, parallelUploadDtos, cancellationToken);
        if (!string.IsNullOrWhiteSpace(result.RenewalUrl))
        {
            LiteDbUtils.SetRenewalUrl(dataGridItemDto.CacheFilePath, result.RenewalUrl);
        }

        return result.FileUrl;
    }
}
