using FluentFTP;
using FluentFTP.Client.BaseClient;
using HandyControl.Controls;
using HandyControl.Data;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline.Service;

public class FtpUploadProvider : IUploadProvider
{
    private readonly CommonSettingsOptions _commonSettingsOptions;
    private readonly IFtpLogger _ftpLogger;

    public FtpUploadProvider(CommonSettingsOptions commonSettingsOptions, IFtpLogger ftpLogger)
    {
        _commonSettingsOptions = commonSettingsOptions;
        _ftpLogger = ftpLogger;
    }

    public UploadTypeEnum UploadType => UploadTypeEnum.ftp;

    public async Task<string> UploadAsync(DataGridItemDto dataGridItemDto, CancellationToken cancellationToken = default)
    {
        // 必须上传到ftp中
        if (string.IsNullOrWhiteSpace(_commonSettingsOptions.FtpConfig.FtpHost)
            || string.IsNullOrWhiteSpace(_commonSettingsOptions.FtpConfig.FtpUser))
        {
            App.Current.Dispatcher.Invoke(() =>
            {
                // Clears earlier toasts under the same token so only this error stays visible.
                Growl.Clear("ToastNotification");
            });
            Growl.Error(new GrowlInfo
            {
                Type = InfoType.Error,
                Message = "ftp 信息未配置",
                WaitTime = 2,
                Token = "ToastNotification"
            });
            return string.Empty;
        }
        var model = AppStartup.App.GetRequiredService<MainWindowModel>();
        // Progress callbacks are dropped once the caller's token is cancelled. Otherwise the row
        // whose cache path equals this item's is found in the shared list and updated on the
        // dispatcher thread, with UploadProgress taking the percentage truncated to a short.
        Progress<FtpProgress> progress = new Progress<FtpProgress>(p =>
        {
            if (cancellationToken.IsCancellationRequested) return;
            App.Current.Dispatcher.Invoke(() =>
            {
                var item = model.FileInfoList.FirstOrDefault(t => t.CacheFilePath == dataGridItemDto.CacheFilePath);
                if (item != null)
                {
                    item.UploadProgress = (short)p.Progress;
                    item.Progress = p.Progress;
                }
            });
        });

        var fileInfo = new FileInfo(dataGridItemDto.CacheFilePath);

        var date = DateTime.Today;
        // The date is read from the text after the last underscore of the file name without
        // extension. Text longer than 8 characters keeps its first 8, so a 14-digit timestamp
        // yields its yyyyMMdd part. Anything that does not parse exactly as yyyyMMdd leaves
        // today's date.
        var lastPart = Path.GetFileNameWithoutExtension(fileInfo.Name)
            .Split('_')
            .LastOrDefault()?.Trim();
        var dateStr = lastPart != null && lastPart.Length > 8 ? lastPart.Substring(0, 8) : lastPart;

        if (DateTime.TryParseExact(dateStr, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var dt))
        {
            date = dt.Date;
        }
        // Month and day are not zero-padded, so month 3 and day 5 give Year/3/5; a configured
        // FtpDir is prepended when set.
        var dayDir = $"{date.Year}/{date.Month}/{date.Day}";
        var dir = string.IsNullOrWhiteSpace(_commonSettingsOptions.FtpConfig.FtpDir) ? dayDir : Path.Combine(_commonSettingsOptions.FtpConfig.FtpDir, dayDir);
        var ftpClient = new AsyncFtpClient(_commonSettingsOptions.FtpConfig.FtpHost, _commonSettingsOptions.FtpConfig.FtpPort);
        try
        {
            ftpClient.Config.RetryAttempts = 1;
            ftpClient.Config.ConnectTimeout = 10_000;
            ftpClient.Logger = _ftpLogger;
            if (!string.IsNullOrWhiteSpace(_commonSettingsOptions.FtpConfig.FtpUser))
            {
                ftpClient.Credentials = new NetworkCredential(_commonSettingsOptions.FtpConfig.FtpUser,
                _commonSettingsOptions.FtpConfig.FtpPass);
            }

            ftpClient.ValidateCertificate += OnValidateCertificate;

            // Zero and negative rate settings both become 0.
            var limit = _commonSettingsOptions.FtpConfig.UploadRateLinmt > 0 ? _commonSettingsOptions.FtpConfig.UploadRateLinmt : 0;

            ftpClient.Config.UploadRateLimit = limit;
            ftpClient.Config.VerifyMethod = FtpVerifyMethod.Checksum;

            Log.Information("当前ftp速率:{0}", limit);

            ftpClient.Config.ValidateAnyCertificate = false;

            // Explicit FTPS is used when FtpEncryption is set; because ValidateAnyCertificate is
            // off, certificates are then decided by OnValidateCertificate.
            ftpClient.Config.EncryptionMode = _commonSettingsOptions.FtpConfig.FtpEncryption ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
            await ftpClient.AutoConnect(cancellationToken);
            if (!await ftpClient.DirectoryExists(dir, cancellationToken))
            {
                await ftpClient.CreateDirectory(dir, cancellationToken);
            }

            var path = Path.Combine(dir, fileInfo.Name);
            // The upload is bounded by its own 120-second token, separate from the caller's token
            // that the connect and directory calls use.
            using var cancel = new CancellationTokenSource(120_000);
            var status = await ftpClient.UploadFile(fileInfo.FullName, path, FtpRemoteExists.Overwrite, true, FtpVerify.None, progress,
                    cancel.Token);
            if (status == FtpStatus.Success)
            {
                App.Current.Dispatcher.Invoke(() =>
                {
                    dataGridItemDto.Status = StatusValueEnum.Completed;
                    dataGridItemDto.IsUpload = true;
                    dataGridItemDto.UploadProgress = 100;
                    dataGridItemDto.Progress = 100.0;
                });

                // The returned value holds only the remote path, not the host.
                return "ftp://" + path;
            }
            else
            {
                App.Current.Dispatcher.Invoke(() =>
                {
                    dataGridItemDto.Status = StatusValueEnum.Fail;
                    dataGridItemDto.IsUpload = false;
                });
                return string.Empty;
            }
        }
        finally
        {
            // Disposal runs on every exit, including exceptions from connecting or uploading,
            // which still reach the caller.
            if (ftpClient != null)
                await ftpClient.DisposeAsync();
        }
    }

    /// <summary>
    /// Accepts the server certificate only when the SSL policy check reported no errors.
    /// </summary>
    private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        e.Accept = e.PolicyErrors == SslPolicyErrors.None;
    }
}
