/*
 * Self-updates the tool by keeping a newer build in a hidden next folder under the working
 * directory. CheckUpdate gets the latest version from the server and compares it with the next
 * build if there is one, otherwise with the running assembly. DownloadUpdateAsync streams
 * update.zip, reports ProgressValue and, when running from the main folder, unpacks it into next.
 * RestartApplication starts the chosen copy with --next and exits, and OverrideMainProgramFile,
 * run from next, copies changed files back into the main folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;

namespace Evmevik.Application.UploadBadgeOffline.ViewModel
{
    public partial class UpgradeViewModel : ObservableObject
    {
        private readonly ILogger<UpgradeViewModel> _logger;
        private readonly IToolHttpApi _toolApi;
        private readonly CommonSettingsOptions _commonSettingsOptions;

        /// <summary>
        /// Raised only after a successful download, and after unpacking when that applies.
        /// </summary>
        public event Action? FileOverrideCompletedEvent;

        [ObservableProperty]
        private string? _nextVersion;

        public string Version { get; }

        [ObservableProperty]
        private int _progressValue = 0;

        [ObservableProperty]
        private string? _updateContent;

        /// <summary>
        /// RestartApplication starts the new process with the main folder as its working directory,
        /// so this path points to the same folder in both copies.
        /// </summary>
        private readonly string _nextDir = Path.Combine(Environment.CurrentDirectory, "next");

        /// <summary>
        /// Set for the whole run of DownloadUpdateAsync and cleared on both success and failure.
        /// </summary>
        private bool _downloading = false;
        public UpgradeViewModel(ILogger<UpgradeViewModel> logger, IToolHttpApi toolApi, CommonSettingsOptions commonSettingsOptions)
        {
            _logger = logger;
            _toolApi = toolApi;
            _commonSettingsOptions = commonSettingsOptions;
            // GetVersion also writes the version into the shared settings, so building this view
            // model updates CommonSettingsOptions.Version.
            Version = GetVersion();
        }

        /// <summary>
        /// 获取新版本路径
        /// </summary>
        /// <returns></returns>
        public string GetNextProgram()
        {

            string location = Process.GetCurrentProcess().MainModule!.FileName;
            string fileName = Path.GetFileName(location);
            string nextLocation = Path.Combine(_nextDir, fileName);
            _logger.LogDebug("新版本程序路径：{path}", nextLocation);
            // Looks inside next for an executable with the same file name as the running one. An
            // empty string means there is no next build.
            return File.Exists(nextLocation) ? nextLocation : string.Empty;
        }

        internal bool IsNextProgram()
        {
            string? thisProgramPath = Process.GetCurrentProcess().MainModule!.FileName;
            var thisDir = Path.GetDirectoryName(thisProgramPath);
            // Exact string comparison: the process counts as the next build only when its
            // executable sits directly in the next folder.
            return thisDir == _nextDir;
        }


        /// <summary>
        /// 覆盖主目录主程序
        /// </summary>
        public void OverrideMainProgramFile()
        {
            try
            {
                // Copying is done only from the next copy, because the main folder's files are the
                // targets.
                if (!IsNextProgram())
                {
                    _logger.LogInformation("当初程序不是新版程序");
                    return;
                }

                _logger.LogInformation("开始检测文件占用,文件夹:{dir}", Environment.CurrentDirectory);

                // 检查文件占用
                PrepareCheckUpdate();

                _logger.LogInformation("开始覆盖主程序文件,文件夹:{dir}", Environment.CurrentDirectory);
                // Only top-level files are copied, and appsettings.json is skipped so the main
                // folder's local settings are kept.
                var nextFiles = Directory.GetFiles(_nextDir, "*.*", SearchOption.TopDirectoryOnly);
                foreach (var nextFilePath in nextFiles)
                {
                    if (Path.GetFileName(nextFilePath) == "appsettings.json")
                        continue;

                    var currentFile = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(nextFilePath));
                    if (!File.Exists(currentFile))
                    {
                        File.Copy(nextFilePath, currentFile);
                    }
                    else
                    {
                        // An existing file is compared by MD5 and rewritten only when its content
                        // differs.
                        string nextFileMD5 = Md5Utils.GetHashCodeFromFile(nextFilePath);
                        string currentFileMD5 = Md5Utils.GetHashCodeFromFile(currentFile);
                        if (nextFileMD5 == currentFileMD5)
                            continue;

                        File.Copy(nextFilePath, currentFile, true);
                    }
                }
                _logger.LogInformation("覆盖主程序文件完成");
            }
            catch (Exception ex)
            {
                // An exception from the lock check or from any copy stops the loop. Files already
                // copied stay replaced, the rest stay old, and the failure is only logged.
                _logger.LogWarning("覆盖主程序失败:{ex}", ex.Message);
            }
        }

        private static void PrepareCheckUpdate()
        {
            // Opens each top-level file except appsettings.json for read-write and closes it at
            // once. A file locked by another process makes the open throw, which stops
            // OverrideMainProgramFile before any copy.
            var currentFiles = Directory.GetFiles(Environment.CurrentDirectory, "*.*", SearchOption.TopDirectoryOnly);
            foreach (var currentFilePath in currentFiles)
            {
                var currentFile = new FileInfo(currentFilePath);
                if (Path.GetFileName(currentFilePath) == "appsettings.json")
                    continue;
                if (!currentFile.Exists)
                    continue;
                using (var fileStream = new FileStream(currentFile.FullName, FileMode.Open, FileAccess.ReadWrite))
                {
                    // 什么都不用做，如果文件被占用会抛出异常
                }
            }
        }

        /// <summary>
        /// 是否需要使用新程序
        /// </summary>
        /// <returns></returns>
        internal bool ShouldBeUseNext()
        {
            if (_downloading)
                return false; // 正在下载的换新程序会卡死

            string nextProgram = GetNextProgram();
            if (string.IsNullOrWhiteSpace(nextProgram))
                return false;

            string? currentProgram = Process.GetCurrentProcess().MainModule?.FileName;
            FileVersionInfo currentVersion = FileVersionInfo.GetVersionInfo(currentProgram!);
            FileVersionInfo nextVersion = FileVersionInfo.GetVersionInfo(nextProgram);
            return new Version(nextVersion.FileVersion!) > new Version(currentVersion.FileVersion!);
        }

        /// <summary>
        /// 获取软件版本
        /// </summary>
        /// <returns></returns>
        private string GetVersion()
        {
            // The returned version is the executing assembly's file version, and it is also stored
            // in CommonSettingsOptions.Version.
            string location = Assembly.GetExecutingAssembly().Location;
            string fileName = Path.GetFileName(location);
            string nextLocation = Path.Combine(_nextDir, fileName);
            string version;
            if (File.Exists(nextLocation))
            {
                version = FileVersionInfo.GetVersionInfo(location).FileVersion!;
            }
            else
            {
                version = FileVersionInfo.GetVersionInfo(location).FileVersion!;
            }

            _logger.LogDebug("新版本程序路径：{path}", nextLocation);

            _commonSettingsOptions.Version = version;
            return version;
        }

        /// <summary>
        /// 解压更新包
        /// </summary>
        internal void UnZipUpdate()
        {
            // Up to three attempts, with a 200 ms pause after each failure. If update.zip is
            // missing there is nothing to do.
            const int MAX_COUNT = 3;
            string updatePackageFile = Path.Combine(Environment.CurrentDirectory, "update.zip");
            if (!File.Exists(updatePackageFile))
                return;

            for (int i = 0; i < MAX_COUNT; i++)
            {
                try
                {
                    _logger.LogInformation("开始解压更新包");
                    var nextDirBak = Path.Combine(Environment.CurrentDirectory, "next_bak");
                    // A backup left by an earlier failed attempt would make the move throw.
                    if (Directory.Exists(nextDirBak))
                        Directory.Delete(nextDirBak, true);
                    // Any existing next folder is moved aside as next_bak so extraction starts
                    // with an empty target. The backup is deleted only after extraction succeeds.
                    if (Directory.Exists(_nextDir))
                        Directory.Move(_nextDir, nextDirBak);
                    ZipFile.ExtractToDirectory(updatePackageFile, _nextDir, Encoding.UTF8);
                    File.SetAttributes(_nextDir, File.GetAttributes(_nextDir) | FileAttributes.Hidden);
                    _logger.LogInformation("更新包解压完成");
                    // The package is removed only after a successful extraction, so a retry can
                    // still read it.
                    File.Delete(updatePackageFile);
                    if(Directory.Exists(nextDirBak))
                        Directory.Delete(nextDirBak, true);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError("解压更新包失败 {error}", ex);
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CheckUpdate()
        {
            FurionApiResponse<CommonInfoDto> resp;

            try
            {
                // In intranet mode no server call is made and no update is reported.
                if (LiteDbUtils.IsIntranetMode())
                {
                    return false;
                }
                resp = await _toolApi.GetCommonInfo().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError("获取版本信息失败：{ex}", ex.Message);
                return false;
            }

            // An unsuccessful response leaves NextVersion and UpdateContent unchanged.
            if (!resp.Succeeded)
                return false;

            NextVersion = resp.Data.Version;
            UpdateContent = "1.优化体验\r\n2.修复已知bug\r\n3.添加新功能";

            string location = Assembly.GetExecutingAssembly().Location;
            string fileName = Path.GetFileName(location);
            // When a next build exists it is the baseline, so an update that is already downloaded
            // is not reported again.
            string nextLocation = Path.Combine(_nextDir, fileName);
            // 存在新版本
            if (File.Exists(nextLocation))
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(nextLocation);
                string uploadToolVersion = versionInfo.FileVersion!;
                _logger.LogInformation("当前版本：{version}，最新版本：{newVersion}", versionInfo.FileVersion!, resp.Data.Version);
                // Example: server 2.1.0 against a local 2.0.5 returns true, and against 2.1.0
                // returns false.
                if (new Version(resp.Data.Version).CompareTo(new Version(uploadToolVersion)) > 0)
                {
                    _logger.LogInformation("当前程序需要更新到:{newVersion}，是否需要更新？", resp.Data.Version);
                    return true;
                }
                else
                    return false;
            }



            // Used when there is no next build: the running assembly's file version becomes the
            // baseline.
            if (!string.IsNullOrWhiteSpace(location) && File.Exists(location))
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(location);
                string uploadToolVersion = versionInfo.FileVersion!;
                _logger.LogInformation("当前版本：{version}，最新版本：{newVersion}", versionInfo.FileVersion!, resp.Data.Version);
                if (new Version(resp.Data.Version).CompareTo(new Version(uploadToolVersion)) > 0)
                {
                    _logger.LogInformation("当前程序需要更新到:{newVersion}，是否需要更新？", resp.Data.Version);
                    return true;
                }
                else
                    return false;
            }
            // Reached only when the assembly location is empty or the file does not exist.
            return false;
        }

        /// <summary>
        /// 重启程序
        /// </summary>
        /// <param name="isRestart"></param>
        public void RestartApplication(bool isRestart = false)
        {
            var startupInfo = AppStartup.App.GetRequiredService<StartupInfo>();
            string? nextPath = GetNextProgram();
            string currentPath = Process.GetCurrentProcess().MainModule!.FileName;
            // Falls back to the main folder's executable when there is no next build or when
            // already running from next, so restarting from next returns to the main copy.
            if (string.IsNullOrWhiteSpace(nextPath) || IsNextProgram())
            {
                nextPath = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(currentPath));
            }
            // Startup arguments are kept except --restart, and --next is added only once, so
            // repeated restarts do not pile up flags. --restart is added back only when isRestart
            // is true.
            List<string> args = new List<string>(startupInfo.Args.Where(t => t != "--restart"));
            if (args.All(t => t != "--next"))
                args.Add("--next");
            if (isRestart)
            {
                if (args.All(t => t != "--restart"))
                    args.Add("--restart");

            }

            _logger.LogInformation("重启应用程序：{path},参数：{args}", nextPath, string.Join(",", args.ToArray()));



            // Shell execute is off, and the new process is given the main folder as its working
            // directory. The current process then ends through CloseApplication.
            Process.Start(new ProcessStartInfo(nextPath, args)
            {
                UseShellExecute = false,
                WorkingDirectory = Environment.CurrentDirectory
            });
            CloseApplication();
        }

        internal static void CloseApplication()
        {
            try
            {
                if (App.Current != null)
                    App.Current.Shutdown();
            }
            catch { }
            finally
            {
                // Shutdown errors are swallowed and Environment.Exit runs afterwards in every
                // case, so the process ends even if the WPF application cannot shut down.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// 下载更新
        /// </summary>
        /// <returns>false when the download or the unpacking failed</returns>
        public async Task<bool> DownloadUpdateAsync()
        {
            try
            {
                _logger.LogInformation("开始下载更新包");
                // While this is set, ShouldBeUseNext returns false, so the program is not switched
                // during the download.
                _downloading = true;
                HttpResponseMessage resp = await _toolApi.DownloadUpdateAsync().ConfigureAwait(false);
                // A non-success status throws, and the outer catch turns that into a false return.
                resp.EnsureSuccessStatusCode();

                var isNextProgram = IsNextProgram();
                // From the main folder, next is recreated empty and hidden. From the next copy it
                // is left alone, because it holds the running program.
                if (!isNextProgram)
                {
                    if (Directory.Exists(_nextDir))
                        Directory.Delete(_nextDir, true);
                    Directory.CreateDirectory(_nextDir);
                    File.SetAttributes(_nextDir, File.GetAttributes(_nextDir) | FileAttributes.Hidden);
                }


                string updatePackageFile = Path.Combine(Environment.CurrentDirectory, "update.zip");
                if (File.Exists(updatePackageFile))
                    File.Delete(updatePackageFile);

                using var fileStream = File.Create(updatePackageFile);

                using (var stream = await resp.Content.ReadAsStreamAsync())
                {
                    // Content-Length may be missing. In that case length is 0 and ProgressValue is
                    // not updated.
                    var length = resp.Content.Headers.ContentLength ?? 0;

                    long totalReadLength = 0;
                    try
                    {
                        // Copies in 1 KB chunks so progress can be updated after each chunk.
                        byte[] buffer = new byte[1024];

                        var readLength = await stream.ReadAsync(buffer, 0, buffer.Length);
                        while (readLength > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, readLength);
                            totalReadLength += readLength;

                            // Percentage of bytes received: 512000 of 1024000 bytes gives 50.
                            if (length > 0)
                                ProgressValue = (int)((double)totalReadLength / length * 100);
                            readLength = await stream.ReadAsync(buffer, 0, buffer.Length);
                        }
                    }
                    finally
                    {
                        // The file stream is closed before extraction, which has to read the
                        // finished zip.
                        fileStream.Dispose();
                    }
                    // When running from next, the package stays as update.zip in the main folder,
                    // which is the file UnZipUpdate looks for.
                    if (!isNextProgram)
                    {
                        // 如果是next程序，不解压
                        _logger.LogInformation("开始解压更新包");
                        ZipFile.ExtractToDirectory(updatePackageFile, _nextDir, Encoding.UTF8);
                        _logger.LogInformation("更新包解压完成");
                        File.Delete(updatePackageFile);
                    }

                    _downloading = false;
                    // Listeners are notified only on success, after _downloading has been cleared.
                    FileOverrideCompletedEvent?.Invoke();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether an HTTP, IO or extraction error, clears _downloading and
                // returns false.
                _logger.LogError(ex, ex.Message);
                _downloading = false;
                return false;
            }
        }
    }
}
