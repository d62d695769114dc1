/*
 * Uploads one file to a tus server in parallel using partial uploads that are later concatenated.
 * Unless a saved part list is passed in for resuming, one partial upload is created per chunk, and
 * the list is saved to LiteDb under the file name. Each chunk is then patched on its own task,
 * while a one-second loop sums the per-part byte counts and pushes the percentage to the matching
 * row in the main window. If no part failed, a final concatenation request lists the part paths in
 * order. The result holds the final location and the server-file header, or is left empty so the
 * caller can retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BirdMessenger;
using BirdMessenger.Collections;
using BirdMessenger.Delegates;
using BirdMessenger.Infrastructure;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline.Extensions;

/// <summary>
/// Provides extension methods for the <see cref="ITusClient"/>.
/// </summary>
public static class TusClientExtensions
{
    private static string GetAbsoluteUri(string endpoint, string uriString)
    {
        if (!Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out var result))
            throw new TusException("Invalid location header", null, null);

        if (!uriString.StartsWith("https://") && !uriString.StartsWith("http://"))
            result = new Uri(new Uri(endpoint), result);

        return result.ToString();

    }

    /// <summary>
    /// A non-null renewalList resumes an earlier run: no parts are created or saved, and its Start,
    /// End and Url values are reused. Any failure ends in an empty ParallelUploadResult rather than
    /// an exception, except cancellation during a delay.
    /// </summary>
    public static async Task<ParallelUploadResult> ParallelUploadAsync(
        this ITusClient tusClient,
        IServiceProvider serviceProvider,
        string deviceNo,
        FileInfo fileInfo,
        int parallelCount,
        List<ParallelUploadDto> renewalList = null,
        CancellationToken cancellationToken = default)
    {
        // This client sends the part-creation and final concatenation requests. The chunk bodies
        // go through tusClient.
        var httpClient = AppStartup.App.GetRequiredService<IHttpClientFactory>()
            .CreateClient();
        var metadata = new MetadataCollection();
        metadata["filename"] = fileInfo.Name;
        metadata["deviceNo"] = deviceNo;
        // When resuming, this is the caller's own list, so progress, completion and error flags
        // are written into the caller's objects.
        var listUrl = renewalList ?? new List<ParallelUploadDto>();
        //文件长度
        var totalLength = fileInfo.Length;
        var start = 0L;
        // 20971520 bytes is 20 MiB; files up to that size go as a single part. Example: 50,000,000
        // bytes with parallelCount 4 gives a chunk size of 12,500,000.
        if (totalLength <= 20971520)
        {
            //小于20M 不分片
            parallelCount = 1;
        }

        //使用分片上传
        var size = totalLength / parallelCount;
        // Only HttpConfig.UploadEndpoint is read from these options, for creating parts, resolving
        // locations and the final request.
        var commonSettingsOptions = serviceProvider.GetRequiredService<CommonSettingsOptions>();

        #region  拼接请求
        if(renewalList == null)
        {
            for (var i = 0; i < parallelCount; i++)
            {
                // Stops early if the offsets already cover the file, so no zero-length part is
                // created.
                if (start >= totalLength)
                {
                    break;
                }

                var length = totalLength - start;
                var uploadLength = length > size ? size : length;
                // The last part takes the whole remainder lost to integer division. Example: 10
                // bytes in 3 parts gives size 3 and ranges 0–3, 3–6, 6–10.
                if (i == parallelCount - 1)
                {
                    uploadLength = length;
                }


                //如果没有续传的,需要从服务器上新创建
                var requestMessage = new HttpRequestMessage(HttpMethod.Post,
                    commonSettingsOptions.HttpConfig.UploadEndpoint);
                // Upload-Concat "partial" makes the server hold this upload for concatenation. The
                // same filename and deviceNo metadata is sent with every part.
                requestMessage.Headers.TryAddWithoutValidation("Upload-Length", uploadLength.ToString());
                requestMessage.Headers.TryAddWithoutValidation("Upload-Concat", "partial");
                requestMessage.Headers.TryAddWithoutValidation("Upload-Metadata", metadata.Serialize());
                requestMessage.Headers.Add("Tus-Resumable", "1.0.0");
                var resp = await httpClient.SendAsync(requestMessage, cancellationToken);
                // The Location header gives the new part's URL, made absolute so it can be saved
                // and patched directly.
                var result = GetAbsoluteUri(commonSettingsOptions.HttpConfig.UploadEndpoint, resp.Headers.Location.ToString()); //url

                // Order keeps file order for the final request, since tasks can finish in any
                // order. End is an exclusive offset.
                listUrl.Add(new ParallelUploadDto()
                {
                    Order = i,
                    Start = start,
                    Url = result,
                    End = start + uploadLength
                });

                // Moves to the next part's start. After the loop, the full part list is serialized
                // to LiteDb so a later call can pass it back as renewalList.
                start += uploadLength;
            }
            //保存到数据库
            LiteDbUtils.SetPartialJson(fileInfo.Name, JsonSerializer.Serialize(listUrl));
        }
        #endregion

        // One task per part; they are awaited together before concatenation.
        var listTasks = new List<Task>();
        //取消任务
        var uploadCancellationTokenSource = new CancellationTokenSource();
        var streams = new List<IDisposable>();

        // Set from failure callbacks running on other threads, and read only after the progress
        // loop ends.
        var hasExp = false;
        // -1 means no extra wait. A 423 Locked response raises it to 5000 ms before the failure
        // result is returned.
        var lockWaitTime = -1;
        try
        {
            #region 上传文件
            //上传文件
            foreach (var part in listUrl)
            {
                // Each part opens its own read handle, so parts don't share a file position. The
                // handle is wrapped with the part's start and length.
                var stream = new ChunkRangeStream(fileInfo.OpenRead(), part.Start, part.End - part.Start);
                streams.Add(stream);
                // Patches use the internal token source rather than the caller's token, so this
                // method decides when they stop.
                var waitTask = Task.Run(async () => await
                    tusClient.TusPatchAsync(new TusPatchRequestOption
                    {
                        FileLocation = new Uri(part.Url),
                        Stream = stream,
                        OnProgressAsync = x =>
                        {
                            // UploadSize is the per-part byte count that the progress loop sums.
                            // It stops updating once the caller cancels.
                            if (!cancellationToken.IsCancellationRequested) part.UploadSize = x.UploadedSize;
                            return Task.CompletedTask;
                        },
                        OnCompletedAsync = async x =>
                        {
                            part.IsCompleted = true;
                            await Task.CompletedTask;
                        },
                        OnFailedAsync = async x =>
                        {
                            try
                            {
                                // The response body is read only when a server response exists;
                                // otherwise the else branch marks the part as failed.
                                if (x.OriginResponseMessage?.Content?.ReadAsStringAsync() is Task<string> task)
                                {
                                    var content = await task;
                                    if (x.OriginResponseMessage.StatusCode == HttpStatusCode.NotFound)
                                    {
                                        // A 404 clears the saved part list, so the next attempt
                                        // creates new parts instead of resuming at URLs the server
                                        // no longer knows.
                                        LiteDbUtils.SetPartialJson(fileInfo.Name, string.Empty);
                                    }
                                    //判断内容是否
                                    if (content.Contains("complete")) //完成
                                    {
                                        // A body containing "complete" counts as success, so the
                                        // part is marked fully uploaded instead of failed.
                                        part.UploadSize = part.End - part.Start;
                                        part.IsCompleted = true;
                                        Log.Information("上传完成:{ex}", content);
                                        return;
                                    }

                                    hasExp = true;
                                    part.HasError = true;
                                    // 423 means the upload is locked; the delay set here lets the
                                    // lock clear before the caller retries.
                                    if ((int)x.OriginResponseMessage.StatusCode == 423)
                                    {
                                        lockWaitTime = 5000;
                                    }

                                    Log.Error("OnFailed  上传失败:{ex}, {message}", x.Exception.Message, content);
                                }
                                else
                                {
                                    hasExp = true;
                                    part.HasError = true;
                                    Log.Error("上传任务异常:{ex}, {message}", x.Exception.Message, x.OriginResponseMessage?.ReasonPhrase);
                                }
                            }
                            catch (Exception e)
                            {
                                hasExp = true;
                                part.HasError = true;
                                Log.Error("上传处理异常:{ex}", e);
                            }
                        },
                    }, uploadCancellationTokenSource.Token));
                listTasks.Add(waitTask);
            }
            #endregion

            #region 进度
            // Used only to find this file's row for progress display.
            var model = AppStartup.App.GetRequiredService<MainWindowModel>();

            // Runs once a second until the caller cancels, every part has completed or failed, or
            // the summed bytes reach the file length. A cancel during Task.Delay throws
            // OperationCanceledException out of this method after the finally block runs.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    uploadCancellationTokenSource.Cancel();
                    break;
                }

                //如果全部都完成则跳出循环
                if (listUrl.All(t => t.IsCompleted || t.HasError))
                {
                    break;
                }

                //如果上传完成跳出
                var uploadSize = listUrl.Sum(t => t.UploadSize);
                if (uploadSize >= totalLength)
                {
                    break;
                }

                //如果未找到文件则直接跳到
                // The list is read on the UI thread, which adds rows to it while a drive is read.
                var uiFile = App.Current.Dispatcher.Invoke(() => model.FileInfoList.FirstOrDefault(t => t.CacheFilePath == fileInfo.FullName));
                // Rows are matched by CacheFilePath against the full path. Until the row appears,
                // progress is simply not shown.
                if (uiFile == null)
                {
                    await Task.Delay(1000, cancellationToken);
                    continue;
                }

                App.Current.Dispatcher.Invoke(() =>
                {
                    // Example: 5,000,000 of 20,000,000 bytes gives 25; UploadProgress holds the
                    // short value and Progress keeps two decimals.
                    uiFile.UploadProgress = (short)Math.Round(((double)uploadSize / totalLength) * 100, 2);
                    uiFile.Progress = Math.Round(((double)uploadSize / totalLength) * 100, 2);
                });
                await Task.Delay(1000, cancellationToken);
            }

            #endregion

            if (lockWaitTime > 0)
            {
                await Task.Delay(lockWaitTime, cancellationToken);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                //勾消上传
                uploadCancellationTokenSource.Cancel();
            }

            // Remaining patches are cancelled and an empty result is returned. Unless a 404
            // cleared it, the saved part list lets the retry resume.
            if (hasExp)
            {
                uploadCancellationTokenSource.Cancel();
                Log.Error("文件上传失败,等待重试");
                return new ParallelUploadResult();
            }

            //合并
            var resultTask = await Task.WhenAll(listTasks).ContinueWith(async t =>
            {
                // Set when any patch task faulted, including a throw that escaped the callbacks.
                if (t.Exception != null)
                {
                    Log.Error("文件上传失败:{ex}", t.Exception);
                    return new ParallelUploadResult();
                }

                // The final request has no Upload-Length. Upload-Concat is "final;" followed by
                // the space-separated part paths in Order, e.g. "final;/files/a /files/b".
                var requestMessage = new HttpRequestMessage(HttpMethod.Post,
                    commonSettingsOptions.HttpConfig.UploadEndpoint);
                requestMessage.Headers.TryAddWithoutValidation("Tus-Resumable", "1.0.0");
                //每个分片的地址
                var urls = string.Join(" ", listUrl.OrderBy(x => x.Order)
                    .Select(tt => new Uri(tt.Url).PathAndQuery));

                requestMessage.Headers.TryAddWithoutValidation("Upload-Concat", "final;" + urls);
                requestMessage.Headers.TryAddWithoutValidation("Upload-Metadata", metadata.Serialize());
                var res = await httpClient.SendAsync(requestMessage, cancellationToken);
                if (res.IsSuccessStatusCode)
                {
                    var result = GetAbsoluteUri(commonSettingsOptions.HttpConfig.UploadEndpoint, res.Headers.Location.ToString()); //url
                    // FileUrl comes from the server-file response header and is empty when that
                    // header is absent. RenewalUrl is the resolved final location.
                    var fileUrl = res.Headers.TryGetValues("server-file", out var values) ? values.FirstOrDefault() : string.Empty;
                    return new ParallelUploadResult { RenewalUrl = result, FileUrl = fileUrl };
                }
                else
                {
                    Log.Error("组合上传失败:{ex}", await res.Content.ReadAsStringAsync());
                    return new ParallelUploadResult();
                }
            }, cancellationToken);

            // ContinueWith with an async lambda yields a nested task; the await above unwraps the
            // outer one, and this await gets the result.
            return await resultTask;
        }
        finally
        {
            // Parts still running, e.g. after the caller cancelled during the progress wait, stop
            // before their streams are disposed.
            uploadCancellationTokenSource.Cancel();
            //释放
            foreach (var stream in streams)
            {
                // Each part stream collected above is released here, whether the upload succeeded,
                // failed or was cancelled.
                stream.SafeDispose();
            }
        }
    }
}
