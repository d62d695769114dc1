/*
 * Holds the shared settings object: upload transport sections, upload behaviour flags, and
 * observable Visible flags bound by the UI. RefreshConfig runs a background fetch of common info
 * from the tool API with a 5 s timeout. A newer server version schedules an update download; an
 * Override response replaces the local settings and marks them as server-owned, while any other
 * successful response reloads them from the local store. Whether or not the fetch ran or
 * succeeded, the finally block pushes the UiConfig hidden flags into the Visible properties on the
 * UI thread and hands this instance to MainWindowModel.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Serilog;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Evmevik.Application.UploadBadgeOffline
{
    public partial class CommonSettingsOptions : ObservableObject
    {
        public string Company { get; set; }
        
        public string ApiHost { get; set; } = "http://bgoffline-upload.example:35001";
        
        public string Version { get; set; } = "1.0.0.0";

        /// <summary>
        /// Turns false once a server response with Override sets ConfigOrigin to Server.
        /// </summary>
        public bool EnableUpdate => ConfigOrigin != ConfigOriginEnum.Server;
        
        public bool IntranetMode { get; set; }

        /// <summary>
        /// NTP server whose time is sent to the badges.
        /// </summary>
        public string NtpServer { get; set; } = AppConst.StNtpServer;
        
        public ConfigOriginEnum ConfigOrigin { get; set; }

        public string UploadType { get; set; } = "http";

        public FtpConfigDto FtpConfig { get; set; } = new FtpConfigDto();

        public HttpConfigDto HttpConfig { get; set; } = new HttpConfigDto();

        public AliOssConfigDto OssConfig { get; set; } = new AliOssConfigDto();

        public UiConfigDto UiConfig { get; set; } = new UiConfigDto();
        
        public bool AutoUpload { get; set; }
        
        public bool UploadDelete { get; set; }
        
        /// <summary>
        /// The toolkit generates a public VisibleSettings property that raises PropertyChanged; the
        /// other four fields work the same way.
        /// </summary>
        [ObservableProperty]
        private bool _visibleSettings;
        
        [ObservableProperty]
        private bool _visibleStart;
        
        [ObservableProperty]
        private bool _visiblePause;
        
        [ObservableProperty]
        private bool _visibleCancel;
        
        [ObservableProperty]
        private bool _visibleCopyrightText;
        
        /// <summary>
        /// waitMilliseconds bounds how long the caller blocks on the fetch; 0 returns at once.
        /// </summary>
        public void RefreshConfig(int waitMilliseconds = 0)
        {
            try
            {
                // Returning here still runs the finally block, so the Visible flags are refreshed
                // from the current UiConfig without any network call.
                if (IntranetMode)
                {
                    return;
                }
                var fetchTask = Task.Run(async() =>
                {
                    var toolApi = AppStartup.App.GetRequiredService<IToolHttpApi>();
                    var tenantId = LiteDbUtils.GetTenantId().ToString();
                    var upModel = AppStartup.App.GetRequiredService<UpgradeViewModel>();
                    var job = AppStartup.App.GetRequiredService<UsbJob>();

                    // The request is cancelled after 5000 ms; that cancellation, like any other
                    // error, surfaces only through the task, so the catch sees it only if Wait
                    // observes it.
                    using var token = new CancellationTokenSource(5000);
                    var commonInfo = await toolApi.GetCommonInfo(tenantId,token.Token).ConfigureAwait(false);
                    if (commonInfo.Succeeded && commonInfo.Data != null)
                    {
                        // 检查更新
                        if (new Version(commonInfo.Data.Version) > new Version(upModel.Version))
                        {
                            job.AddTask(() => upModel.DownloadUpdateAsync().ConfigureAwait(false),TimeSpan.FromSeconds(5));
                        }
                        
                        // 配置是否服务器覆盖
                        if (commonInfo.Data.Override)
                        {
                            ConfigOrigin = ConfigOriginEnum.Server;
                            // Null UI and transport sections from the server keep the current values.
                            UiConfig = commonInfo.Data.UiConfig ?? UiConfig;
                            
                            // These three are copied as sent, unlike the null-guarded sections
                            // around them.
                            AutoUpload = commonInfo.Data.AutoUpload;
                            UploadType = commonInfo.Data.UploadType;
                            UploadDelete = commonInfo.Data.UploadDelete;
                            FtpConfig = commonInfo.Data.FtpConfig ?? FtpConfig;
                            HttpConfig = commonInfo.Data.HttpConfig ?? HttpConfig;
                            OssConfig = commonInfo.Data.OssConfig ?? OssConfig;
                        }
                        else
                        {
                            ConfigOrigin = ConfigOriginEnum.Local;
                            // Reloads this instance from the local store, the same call AppStartup
                            // makes at registration.
                            LiteDbUtils.UpdateFromLocalConfig(this);
                        }
                    }
                });

                // Wait returns false on timeout without stopping the task, which can still update
                // these properties later; a fault seen within the wait throws and is swallowed by
                // the catch.
                if(waitMilliseconds > 0)
                    fetchTask.Wait(waitMilliseconds);
            }
            catch
            {
                // ignored
            }
            finally
            {
                // App.Current is null when no WPF Application object exists, and the UI update is
                // skipped; with no wait the fetch may still be running, so the flags reflect
                // UiConfig as it stood before the response.
                if (App.Current is not null)
                {
                    var mainViewModel = AppStartup.App.GetRequiredService<MainWindowModel>();
                    // Invoke is synchronous, so a caller on a background thread waits until the UI
                    // thread has applied the flags, and PropertyChanged fires on the UI thread.
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        // Each Hidden flag is inverted, e.g. HiddenPause true gives VisiblePause
                        // false.
                        VisibleSettings = !UiConfig.HiddenSettings;
                        VisibleStart = !UiConfig.HiddenStart;
                        VisiblePause = !UiConfig.HiddenPause;
                        VisibleCancel = !UiConfig.HiddenCancel;
                        VisibleCopyrightText = !UiConfig.HiddenCopyright;
                        mainViewModel.CommonSettings = this;
                    });
                }
            }
        }
    }
}
