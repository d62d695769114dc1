/*
 * Queues client log entries from any producer through Writer and sends them one at a time to the
 * remote log endpoint, on a background loop that the constructor starts. The loop drains the
 * channel and stamps each entry with the running version. It resends a failed entry by writing it
 * back into the same channel. Dispose cancels the loop and frees the source and the task once the
 * loop has ended.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.DependencyInjection;

namespace Evmevik.Application.UploadBadgeOffline;

public class RemoteLogStore : IDisposable
{
    /// <summary>
    /// Unbounded and never completed here, so writes through Writer always accept an entry without
    /// waiting.
    /// </summary>
    private readonly Channel<ClientLogInput> _channel = Channel.CreateUnbounded<ClientLogInput>();
    private readonly IToolHttpApi _toolHttpApi;
    private readonly Task _writeTask;
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public RemoteLogStore(IToolHttpApi toolHttpApi)
    {
        _toolHttpApi = toolHttpApi;
        _writeTask = Task.Run(HandleLogAsync);
    }

    public ChannelWriter<ClientLogInput> Writer => _channel.Writer;

    private async Task HandleLogAsync()
    {
        while (!_cancellationTokenSource.IsCancellationRequested)
        {
            // In intranet mode each entry has already been taken off the channel when it is
            // skipped, so such entries are dropped rather than kept for later.
            while (_channel.Reader.TryRead(out var log))
            {
                //内网模式不处理远程日志
                if (LiteDbUtils.IsIntranetMode()) continue;

                try
                {
                    //设置版本号
                    log.Version = AppStartup.App?.GetService<UpgradeViewModel>()?.Version;
                    var res = await _toolHttpApi.ClientLogAsync(log);
                    res.EnsureSuccessStatusCode();
                }
                catch (Exception)
                {
                    // A failed entry goes back to the end of the channel, so it is retried after
                    // the entries already queued behind it, following a 500 ms pause.
                    await Writer.WriteAsync(log);
                    await Task.Delay(500, _cancellationTokenSource.Token);
                }
            }

            // Polls once a second when the channel is empty. Cancelling the token makes either
            // delay throw, which ends the loop task.
            await Task.Delay(1000, _cancellationTokenSource.Token);
        }
    }

    public void Dispose()
    {
        _cancellationTokenSource?.Cancel();
        // The loop may still be sending or sleeping: the source and the task are disposed once it
        // has ended.
        _writeTask?.ContinueWith(t =>
        {
            _cancellationTokenSource?.Dispose();
            t.Dispose();
        });
    }
}
