/*
 * Observable per-device entry holding a drive's root path, device number, status text and UI
 * flags, plus commands bound from the UI. Identity rests on the device number alone: Equals and
 * GetHashCode both use DeviceNo. The commands resolve services from AppStartup.App on demand. They
 * copy the device number to the clipboard, delete files under the drive's configured base path
 * that the local database records as uploaded, and re-check the device with the upload service
 * before reloading files.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using HandyControl.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System.IO;
using System.Windows;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

public partial class DriveInfoDto : ObservableObject
{
    [ObservableProperty] private DriveInfo _driveInfo;
    public string SerialName { get; set; } = string.Empty;
    [ObservableProperty] private string _deviceNo = string.Empty;
    [ObservableProperty] private string _root = string.Empty;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private bool _disable;
    [ObservableProperty] private bool _isChecked;

    public bool IsSetTime { get; set; }
    public bool LoadFileComplete { get; set; }

    public override int GetHashCode()
    {
        // Because hash and equality both follow DeviceNo, changing DeviceNo while the object sits
        // in a hash set or dictionary leaves it under the wrong hash.
        return DeviceNo.GetHashCode();
    }

    public override bool Equals(object? obj)
    {
        if (obj is DriveInfoDto other)
        {
            return DeviceNo.Equals(other.DeviceNo);
        }

        return false;
    }

    [RelayCommand]
    private void CopyToClipboard()
    {
        try
        {
            System.Windows.Clipboard.Clear();
            // Passing true keeps the data on the clipboard after the application exits; a failure
            // to open the clipboard is caught and logged below.
            System.Windows.Clipboard.SetDataObject(DeviceNo, true);
        }
        catch (Exception e)
        {
            var logger = AppStartup.App.GetRequiredService<ILogger<DriveInfoDto>>();
            logger.LogError("打开粘贴板失败:" + e);
        }
    }

    [RelayCommand]
    private void DeleteFile()
    {
        var result = HandyControl.Controls.MessageBox.Ask("确认删除已完成上传的文件?", "文件删除");
        if (result != MessageBoxResult.OK)
        {
            return;
        }

        var mainWindowModel = AppStartup.App.GetRequiredService<MainWindowModel>();
        // If UsbBasePath is a rooted path, Path.Combine discards Root and uses UsbBasePath alone.
        var deletePath = Path.Combine(Root, mainWindowModel.UsbOptions.UsbBasePath);
        // Lists files in every subdirectory; GetFiles throws DirectoryNotFoundException if the
        // combined path does not exist.
        var files = Directory.GetFiles(deletePath, "*.*", SearchOption.AllDirectories);
        var logger = AppStartup.App.GetRequiredService<ILogger<DriveInfoDto>>();
        foreach (var path in files)
        {
            // Only files the local database marks as uploaded for this device are deleted; all
            // others are logged and kept.
            var uploadStatus = LiteDbUtils.IsUpload(path, DeviceNo);
            if (uploadStatus.UploadFile is false)
            {
                logger.LogInformation("文件未上传: {file}，跳过", path);
                continue;
            }

            logger.LogInformation("开始删除文件: {file}", path);
            File.Delete(path);
            logger.LogInformation("删除文件成功: {file}", path);
        }
    }

    [RelayCommand]
    private async Task RepeatValidateAsync(CancellationToken cancellationToken)
    {
        // Runs on a thread-pool thread. Status and Disable raise property-change notifications
        // bound to the UI, so the first continuation sets them through the Dispatcher.
        await Task.Run(async () =>
        {
            var uploadService = AppStartup.App.GetRequiredService<IUploadService>();
            await uploadService.CheckDeviceAsync(DeviceNo, cancellationToken)
                .ContinueWith(t =>
                {
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        // The device counts as enabled only when the check was neither cancelled
                        // nor faulted and its result reports Enable. Any other outcome marks it
                        // unknown and disabled.
                        if (t is { IsCanceled: false, Exception: null } && t.Result.Enable)
                        {
                            Status = "读取中";
                            Disable = false;
                        }
                        else
                        {
                            Status = "未知设备";
                            Disable = true;
                        }
                    });
                }, cancellationToken: cancellationToken)
                .ContinueWith(async t =>
                {
                    // Dispatcher.Invoke blocks until the UI update finishes, so Disable already
                    // holds the value set just above.
                    if (!Disable)
                    {
                        var mainWindowModel = AppStartup.App.GetRequiredService<MainWindowModel>();
                        await mainWindowModel.LoadFilesAsync();
                    }
                    else
                    {
                        // Here t is the first continuation, so its Exception reports failures of
                        // the UI update step, not of the device check.
                        Log.Warning("重新识别失败: {deviceNo},{ex}", DeviceNo, t.Exception?.Message);
                    }
                }, cancellationToken: cancellationToken).Unwrap();
        }, cancellationToken);
    }
}
