/*
 * Builds the process-wide configuration and dependency-injection container once, in a static
 * constructor that runs the first time AppStartup is used, such as in App's Startup handler.
 * Configuration has to be built before ConfigureServices, because that method reads the static
 * Configuration directly and its option lambdas capture it. Registration binds a single
 * CommonSettingsOptions instance and registers HTTP, Refit, TUS, upload-provider and view-model
 * services. The constructor then resolves that instance and starts its server refresh without
 * waiting.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using BirdMessenger;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Options;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using FluentFTP;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Refit;
using Serilog;


namespace Evmevik.Application.UploadBadgeOffline
{
    /// <summary>
    /// 应用程序启动配置类，负责服务注册和依赖注入容器构建
    /// </summary>
    public class AppStartup
    {
        /// <summary>
        /// 应用程序服务提供器
        /// </summary>
        public static IServiceProvider App;
        
        /// <summary>
        /// 应用程序配置信息
        /// </summary>
        public readonly static IConfiguration Configuration;
        
        /// <summary>
        /// 静态构造函数，负责创建服务集合和构建依赖注入容器
        /// </summary>
        static AppStartup()
        {
            // 构建应用程序配置
            var configBuilder = new ConfigurationBuilder()
                .AddJsonFile("appsettings.Default.json", true)
                .AddJsonFile("appsettings.json", true);

            // Later JSON sources override earlier ones, so a parent folder's appsettings.json,
            // added last, wins over the two files beside the executable; this matches App running
            // from a next subfolder.
            var parent = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory).Parent;
            // The parent file is added as required, so the existence check keeps startup from
            // failing when the parent has none.
            if (null!=parent && File.Exists(Path.Combine(parent.FullName, "appsettings.json")))
            {
                configBuilder.AddJsonFile(Path.Combine(parent.FullName, "appsettings.json"));
            }
            
            var services = new ServiceCollection();
            // Assigned before ConfigureServices, which reads the static Configuration; reversing
            // the order would leave it null there.
            Configuration = configBuilder.Build();
            services.AddSingleton(Configuration);
            ConfigureServices(services);
            
            // Every later GetService call in the app goes through this provider, so registrations
            // made after this point have no effect.
            App = services.BuildServiceProvider();
            
            var logger = App.GetRequiredService<ILogger<AppStartup>>();
            logger.LogInformation("程序启动中...");
            
            // Returns the instance registered in ConfigureServices; with no wait argument the
            // refresh runs in the background and the constructor does not block on the network.
            var comm = App.GetService<CommonSettingsOptions>();
            comm.RefreshConfig();
        }
        
        
        /// <summary>
        /// The ServicePointManager settings below are process-wide: up to 1000 concurrent
        /// connections per endpoint, no 100-continue handshake before request bodies, and TCP
        /// keep-alive probes after 5000 ms idle, repeated every 10000 ms.
        /// </summary>
        public static void ConfigureServices(IServiceCollection services)
        {
#pragma warning disable SYSLIB0014
            //提高最大连接数
            ServicePointManager.DefaultConnectionLimit = 1000;
            //关闭 Expect100Continue
            ServicePointManager.Expect100Continue = false;
            //TCP 长连接保活
            ServicePointManager.SetTcpKeepAlive(true, 5000, 10000);
#pragma warning restore SYSLIB0014            
            //配置Serilog
            services.AddSerilog(t=>t.ReadFrom.Configuration(Configuration));

            var commonOptions = new CommonSettingsOptions();
            Configuration.GetSection("CommonSettings").Bind(commonOptions);
            // Binding can overwrite the class default with an empty string from configuration;
            // this restores the built-in host in that case.
            if (string.IsNullOrWhiteSpace(commonOptions.ApiHost))
            {
                commonOptions.ApiHost = "http://bgoffline-upload.example:35001";
            }

            // The same object is later changed in place by RefreshConfig, so every consumer sees
            // those changes.
            services.AddSingleton(commonOptions);

            // 添加TUS客户端
            services.AddHttpClient<ITusClient, TusClient>();

            //添加Refit客户端
            services
                .AddRefitClient<IToolHttpApi>()
                .ConfigureHttpClient(c=>c.BaseAddress = new Uri(commonOptions.ApiHost));

            services.TryAddSingleton<RemoteLogStore>();
            
            // Runs on the instance already registered, before any service has been resolved.
            LiteDbUtils.UpdateFromLocalConfig(commonOptions);
            
            services.TryAddTransient<IFtpLogger, FtpLogger>();
            
            // Resolving IEnumerable<IUploadProvider> yields all three in this order; resolving a
            // single IUploadProvider yields the last one, the FTP provider.
            services.AddTransient<IUploadProvider, HttpUploadProvider>();
            services.AddTransient<IUploadProvider, OssUploadProvider>();
            services.AddTransient<IUploadProvider, FtpUploadProvider>();
            
            // 添加默认HTTP客户端配置
            services.AddHttpClient()
                .ConfigureHttpClientDefaults(builder =>
                {
                    // 配置主HTTP消息处理程序
                    builder.ConfigurePrimaryHttpMessageHandler(() =>
                        new HttpClientHandler()
                        {
                            AllowAutoRedirect = false,// 禁用自动重定向
                            UseProxy = false,  // 禁用代理
                            UseDefaultCredentials = true // 使用默认凭据
                        });
                });
            
            // TryAdd calls do nothing if the type is already registered; these singletons hold
            // state shared by every window and service that resolves them.
            services.TryAddSingleton<UpgradeViewModel>();
            services.TryAddSingleton<NetworkSettingsViewModel>();
            services.TryAddSingleton<MainWindowModel>();
            services.TryAddSingleton<StartupInfo>();

            services.TryAddTransient<AliyunOssUtils>();
            services.TryAddTransient<IUploadService, UploadService>();
            services.TryAddSingleton<UsbJob>();
            
            // Binding is deferred until the UsbOptions options are first resolved, and reads the
            // Usb section at that time.
            services.Configure<UsbOptions>(opt =>
            {
                Configuration.GetSection("Usb").Bind(opt);
            });
            
            services.Configure<ApiSettingsOptions>(opt =>
            {
                Configuration.GetSection("ApiSettings").Bind(opt);
            });
        }
    }
}
