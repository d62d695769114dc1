/*
 * Runs a heartbeat job right away and then every 59 seconds, on thread-pool threads. Each tick
 * takes at most one deferred action from a queue fed by AddTask and asks the server for a newer
 * program version, scheduling a download if one exists. It then sends one heartbeat per enabled
 * device with that drive's free space and uploads log file records not yet uploaded. A static flag
 * lets only one tick run at a time across all instances, and a tick that finds it set returns at
 * once. Nothing runs in intranet mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Timers;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Evmevik.Application.UploadBadgeOffline;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class UsbJob : IDisposable
{
    private readonly ILogger<UsbJob> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly System.Timers.Timer _timer;
    /// <summary>
    /// Static, so the guard is shared by every UsbJob instance: it is 1 while a tick runs and 0
    /// otherwise.
    /// </summary>
    private static long _running;

    private readonly Channel<TaskWrap>
        _taskChannel = Channel.CreateUnbounded<TaskWrap>(); // 无界队列

    public UsbJob(
        ILogger<UsbJob> logger,
        IServiceScopeFactory scopeFactory
    )
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        // Raises Elapsed every 59 seconds on a thread-pool thread. AutoReset keeps its default, so
        // the timer repeats until Dispose.
        _timer = new System.Timers.Timer(59000);
        _timer.Elapsed += (sender, obj) => { Execute(); };
    }

    public void AddTask(Action action, TimeSpan timeSpan)
    {
        // The action is wrapped in a task that is not started. Execute starts it on the first tick
        // after DateTime.Now + timeSpan.
        _taskChannel.Writer.TryWrite(new TaskWrap(DateTime.Now + timeSpan, new Task(action), false));
    }

    private DriveInfo GetDriveInfo(string name)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Only the first character is used as the drive name; for example, a root of "E:\"
            // gives DriveInfo("E"). A name DriveInfo rejects throws and ends in null.
            return new DriveInfo(name[0]+"");
        }
        catch
        {
            // 驱动器不可用直接返回
        }

        return null;
    }

    public void Start()
    {
        // The first tick runs at once instead of waiting 59 seconds for the timer.
        Task.Run(Execute);
     
        _timer.Start();
    }

    private void Execute()
    {
        if (LiteDbUtils.IsIntranetMode())
        {
            return;
        }

        if (Interlocked.Read(ref _running) == 1)
        {
            _logger.LogDebug("心跳任务正在运行中...");
            return;
        }

        var locked = false;
        try
        {
            // The exchange is the real guard: of two ticks that both passed the read above, only
            // the one that swaps 0 to 1 proceeds, and only that one releases the guard.
            if (locked = Interlocked.Exchange(ref _running, 1) == 0) //加锁
            {
                // Only one queued item is taken per tick, so n due items need n ticks. An item is
                // put back only when it is not yet due. Items flagged Repeat or already run are
                // read and then dropped.
                if (_taskChannel.Reader.TryRead(out var item))
                {
                    if (!(item.Repeat || item.ExecutionCount > 0))
                    {
                        if (DateTime.Now > item.StartTime)
                        {
                            // 启动任务
                            var task = Task.Run(async () =>
                            {
                                // Starts the cold task created by AddTask. The outer task is not
                                // awaited, so the tick carries on while the action runs.
                                if (item.Task.Status == TaskStatus.Created) item.Task.Start();
                                await item.Task.ConfigureAwait(false);
                                item.ExecutionCount++;
                            });
                        }
                        else
                        {
                            // 重新添加到队列中，保留剩余的任务
                            _taskChannel.Writer.TryWrite(item);
                        }
                    }
                }

                using var serviceScope = _scopeFactory.CreateScope();
                var uploadService = serviceScope.ServiceProvider.GetRequiredService<IUploadService>();
                var mainWindowModel = serviceScope.ServiceProvider.GetRequiredService<MainWindowModel>();
                var upgradeViewModel = serviceScope.ServiceProvider.GetRequiredService<UpgradeViewModel>();

                // The update check is skipped once update.zip exists in the working directory.
                if (!File.Exists(Path.Combine(Environment.CurrentDirectory, "update.zip")))
                {
                    var toolHttpApi = serviceScope.ServiceProvider.GetRequiredService<IToolHttpApi>();
                    // Blocks the timer thread until the HTTP call returns. The tenant id is passed
                    // as a string.
                    var commonInfo = toolHttpApi.GetCommonInfo(LiteDbUtils.GetTenantId() + "")
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();
                    // Compares with System.Version, so "1.10.0" counts as newer than "1.9.0". A
                    // string it cannot parse throws into the catch block below, and that tick
                    // sends no heartbeats.
                    if (commonInfo.Succeeded && commonInfo.Data != null &&
                        new Version(commonInfo.Data.Version) > new Version(upgradeViewModel.Version))
                    {
                        // Queued here rather than run now. It is read on a later tick, at least 5
                        // seconds from now, and checks for update.zip again since the file may
                        // exist by then. The restart also requires EnableTypeFilter.
                        AddTask(() =>
                        {
                            if (!File.Exists(Path.Combine(Environment.CurrentDirectory, "update.zip")))
                            {
                                // 异步执行下载和重启
                                upgradeViewModel.DownloadUpdateAsync().ContinueWith(t =>
                                {
                                    // Only a download that finished and unpacked restarts the program.
                                    if (t.Result && mainWindowModel.EnableTypeFilter) // 下载完成后重启
                                        upgradeViewModel.RestartApplication(false);
                                });
                            }
                        }, TimeSpan.FromSeconds(5));
                    }
                }

                // Returning here still runs the finally block, so the guard is released and the
                // scope is disposed.
                if (mainWindowModel.DeviceList == null || mainWindowModel.DeviceList.Count == 0) return;

                // Works on a copy, so changes to DeviceList during the loop do not affect this
                // tick.
                var devices = mainWindowModel.DeviceList.ToArray();
                var tasks = new List<Task>();
                var version = upgradeViewModel.Version;
                foreach (var device in devices)
                {
                    if (device.Disable)
                    {
                        continue;
                    }

                    if (device.DriveInfo == null)
                    {
                        if (!string.IsNullOrWhiteSpace(device.Root))
                        {
                            // A drive found once stays on the device. A failed lookup leaves null,
                            // so this tick skips the device and the next tick tries again.
                            device.DriveInfo = GetDriveInfo(device.Root);
                        }
                    }

                    if (device.DriveInfo == null) continue;

                    // Free space is sent in units of 1024 bytes; for example, 2,147,483,648 bytes
                    // free gives 2,097,152.
                    var createHeartbeatLogInput = new CreateHeartbeatLogInput()
                    {
                        UploadToolVersion = version,
                        DeviceNo = device.DeviceNo,
                        RemainStorageSize = device.DriveInfo.AvailableFreeSpace / 1024
                    };
                    tasks.Add(uploadService.HeartbeatAsync(createHeartbeatLogInput));
                }

                // Uploads the pending log file records one after another, using the same scope and
                // upload service as the heartbeats.
                var uploadLogTask = Task.Run(async () =>
                {
                    var infos = LiteDbUtils.GetNoUploadLogFileInfos();
                    foreach (var info in infos)
                    {
                        await uploadService.CreateUploadFileAsync(info.DeviceNo, info, info.FileUrl, true);
                    }
                });
                tasks.Add(uploadLogTask);

                // Waits at most 20 seconds. On timeout, Wait returns false without throwing and
                // the message below is still logged. A failed task makes Wait throw an
                // AggregateException, which the catch block logs.
                Task.WhenAll(tasks).Wait(TimeSpan.FromSeconds(20));
                _logger.LogDebug("任务成功结束");
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "上传心跳任务出错，{msg}", e);
        }
        finally
        {
            if (locked) Interlocked.Exchange(ref _running, 0); //解锁
        }
    }

    /// <summary>
    /// Stops further ticks. A tick already running and any actions still queued are left as they
    /// are.
    /// </summary>
    public void Dispose()
    {
        _timer?.Stop();
        _timer?.Dispose();
    }
}
