/*
 * One row of an upload grid: observable fields that describe a cached device file and its upload
 * state, a Size property that turns a raw byte count into a readable text, and a command that
 * retries the row's upload. The retry gets MainWindowModel from the app's service provider, checks
 * the device, and runs RetryUploadAsync on the thread pool. A fault is written to the
 * RemoteLogStore channel. If the file is still not uploaded, the row is marked on the UI thread
 * and its cache path is queued again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.DependencyInjection;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

public partial class DataGridItemDto : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private StatusValueEnum _status;

    [ObservableProperty]
    private string _deviceNo;

    [ObservableProperty]
    private string _cacheFilePath;

    [ObservableProperty]
    private string _filenameIdentity;

    [ObservableProperty]
    private bool _isUpload;

    [ObservableProperty]
    private string _deviceFilePath;

    [ObservableProperty]
    private string _extension;
    private string _size;

    public string Size
    {
        get
        {
            // Text that is not a whole number, null included, is returned unchanged; for example
            // "5242880" gives kb 5120, which is over 1000, so it shows "5.00 MB".
            if (long.TryParse(_size, out var length))
            {
                double kb = length / 1024d;
                // The GB branch starts above 1,024,000 KB, so "1073741824" (1,048,576 KB) shows
                // "1.00 GB".
                if (kb > 1024 * 1000)
                {
                    // GB
                    return string.Format("{0:#0.00} GB", (kb / (1024 * 1024)));
                }
                else if (kb > 1000)
                {
                    //MB
                    return string.Format("{0:#0.00} MB", (kb / (1024)));
                }
                else return string.Format("{0:#0.00} KB", kb);
            }
            else return _size;
        }
        // Stores the raw text; the getter formats it on each read.
        set => SetProperty(ref _size, value);
    }

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private short _uploadProgress;

    [ObservableProperty]
    private bool _progressVisible = true;

    [ObservableProperty]
    private string _fileMd5;

    [ObservableProperty]
    private string _statusDesc;

    [RelayCommand]
    private async Task StatusButtonAsync()
    {
        // Resolved on each click. The token source below is checked even when canUpload is false.
        var model = AppStartup.App.GetRequiredService<MainWindowModel>();
        //点击前检查设备状态
        var canUpload = model.ValidateDeviceStatus();

        var cancellationTokenSource = model.CancellationTokenSource;
        // A missing or already cancelled source is replaced, so the retry and its re-queue run
        // with a token that can still be cancelled.
        if (cancellationTokenSource == null || cancellationTokenSource.IsCancellationRequested)
        {
            model.CancellationTokenSource = cancellationTokenSource = new CancellationTokenSource();
        }
        if (canUpload)
        {
            await Task.Run(async () => await model.RetryUploadAsync(this, model.CancellationTokenSource?.Token ?? CancellationToken.None)
                .ContinueWith(t =>
                {
                    // The continuation runs whether the retry succeeded or failed; Exception is
                    // non-null only when it faulted.
                    if (t.Exception != null)
                        AppStartup.App.GetRequiredService<RemoteLogStore>()
                            .Writer.TryWrite(new ClientLogInput()
                            {
                                DeviceNo = DeviceNo,
                                Message = $"上传失败！{t.Exception}"
                            });
                    // A retry that uploaded the file leaves the row as UploadAsync set it.
                    if (IsUpload)
                        return;
                    // The continuation runs off the UI thread, so the bound properties are set
                    // through the dispatcher.
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        StatusDesc = "待重试";
                        Status = StatusValueEnum.Uploading;
                    });
                    // Otherwise the file is put back on the upload queue one second later.
                    _ = Task.Run(async () =>
                    {
                        // The delay itself takes no token; the token only stops the task from
                        // starting.
                        await Task.Delay(1000);
                        model.UploadChannelWriterWrite(CacheFilePath);
                    }, cancellationTokenSource?.Token ?? CancellationToken.None);
                }, model.CancellationTokenSource?.Token ?? CancellationToken.None),
                model.CancellationTokenSource?.Token ?? CancellationToken.None);
        }
    }
}
