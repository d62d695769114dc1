/*
 * Sets up the WPF process before anything else runs: the constructor fixes the working directory
 * so the relative Logs and files paths resolve beside the executable (or beside its parent when
 * started from a folder named next), builds the global Serilog logger, and hooks the UI-thread,
 * AppDomain and task-scheduler exception events so failures are logged. At Startup it resolves
 * services from AppStartup.App, which can trigger that class's static container setup. It then
 * enforces one instance per executable path with a named mutex unless AppSettings:MultiProcess is
 * true or --restart was passed. _ownsMutex lets Exit and Dispose release the mutex only when this
 * process created it, and only once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;

namespace Evmevik.Application.UploadBadgeOffline
{
    /// <summary>
    /// 应用程序入口类
    /// </summary>
    public partial class App : IDisposable
    {
        /// <summary>
        /// 应用程序单实例锁对象
        /// </summary>
        private Mutex _mutex;

        /// <summary>
        /// Only a mutex this process created is owned by it and may be released.
        /// </summary>
        private bool _ownsMutex;
        
        /// <summary>
        /// 获取当前应用程序的实例
        /// </summary>
        /// <returns>当前WPF应用程序实例</returns>
        public static new App Current => (App)System.Windows.Application.Current;

        /// <summary>
        /// 应用程序构造函数
        /// </summary>
        public App()
        {
            // 设置应用程序工作目录
            SetWorkingDirectory();
            
            // 配置日志系统
            // 日志文件路径为Logs/log.txt，按天滚动，最大文件大小1GB
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File("Logs/log.txt", LogEventLevel.Verbose, DefaultLogTemplate, null, 1024 * 1024 * 1024, null,
                    false, false, null, Serilog.RollingInterval.Day, false, 100,null, null, TimeSpan.FromDays(30))
                .WriteTo.Console(LogEventLevel.Verbose,DefaultLogTemplate)
                .CreateLogger();
            
            // 订阅UI线程未处理异常事件
            Current.DispatcherUnhandledException += (_, args) =>
            {
                // Marking the exception handled keeps the dispatcher running, so an error in a UI
                // handler is logged instead of ending the application.
                args.Handled = true;
                // Cancellations are logged by message only, without the stack trace that other
                // exceptions get below.
                if (args.Exception is TaskCanceledException || args.Exception is OperationCanceledException)
                {
                    Log.Error($"UI线程未处理异常:{args.Exception.Message}");
                    return;
                }
                Log.Error($"UI线程未处理异常:{args.Exception}");
                if (args.Exception.InnerException != null)
                {
                    Log.Error($"UI线程未处理内部异常:{args.Exception.InnerException}");
                }
            };
            
            // 订阅非UI线程未处理异常事件
            System.AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // This event has no Handled flag, so unlike the dispatcher handler above it can
                // only log.
                if (args.ExceptionObject is TaskCanceledException || args.ExceptionObject is OperationCanceledException)
                {
                    Log.Error($"非UI线程未处理异常: 任务取消");
                    return;
                }
                // ExceptionObject is typed as object, so a thrown value that is not an Exception
                // writes nothing here.
                if (args.ExceptionObject is Exception ex)
                {
                    // Only the message is logged here, not the stack trace, unlike the UI-thread
                    // handler.
                    Log.Error($"非UI线程未处理异常:{ex.Message}");
                    if (ex.InnerException != null)
                    {
                        Log.Error($"非UI线程未处理异常:{ex.InnerException}");
                    }
                }
            };
            
            // 订阅线程池未观察到的任务异常事件
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                // Reached when a faulted task that was never awaited or waited on is finalized,
                // such as a RefreshConfig fetch started with no wait.
                Log.Error($"线程池处理异常:{args.Exception}");
                if (args.Exception.InnerException != null)
                {
                    Log.Error($"线程池处理异常:{args.Exception.InnerException}");
                }
            };

            // 应用程序启动事件处理
            Startup += (sender, e) =>
            {
                // 获取启动信息
                var startupInfo = AppStartup.App.GetRequiredService<StartupInfo>();
                // Stored on the singleton StartupInfo so other services can read the command line
                // later.
                startupInfo.Args = e.Args;
                var path = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                // --restart lets a new process carry on even while another process still holds the
                // mutex.
                var isRestart = startupInfo.Args.Any(t => t == "--restart");

                Log.Information("当前进程名称:{name}", path);

                // GetValue<bool> returns false when the key is absent, so single-instance checking
                // is the default.
                var multiProcess = AppStartup.App.GetRequiredService<IConfiguration>()
                    .GetValue<bool>("AppSettings:MultiProcess");
                
                if (multiProcess)
                {
                    // Leaves _mutex null and _ownsMutex false, which the Exit handler and Dispose
                    // both tolerate.
                    return;
                }
                
                // The mutex name is derived from the full executable path, so copies installed in
                // different folders do not block each other.
                var md5Key = Md5Utils.CreateMd5(path);
                //init mutex
                _mutex = new Mutex(true, md5Key, out var createNew);
                _ownsMutex = createNew;
                // A restarted process continues even though it does not own the mutex; _ownsMutex
                // stays false for it.
                if (createNew || isRestart)
                {
                    return;
                }
                // Reached only when another process holds the mutex and --restart was not passed.
                MessageBox.Show("已运行了一个程序实例, 请勿重复运行");
                UpgradeViewModel.CloseApplication();
            };
            
            // 应用程序退出事件处理
            Exit += (sender, args) =>
            {
                // A restart that started while the old process held the mutex does not own it, and
                // an owned mutex is released once.
                if (_ownsMutex) _mutex.ReleaseMutex();
                // Clearing the flag stops Dispose from releasing the same mutex a second time,
                // which would throw.
                _ownsMutex = false;
            };
        }

        /// <summary>
        /// 设置应用程序工作目录
        /// </summary>
        private static void SetWorkingDirectory()
        {
            // The AppDomain base directory is the executable's folder, independent of the
            // directory the process was launched from.
            var directoryInfo = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            // Example: a base directory ending in \App\next makes \App the working directory, so
            // Logs and files are shared with the copy there.
            if (directoryInfo.Name == "next" && directoryInfo.Parent is not null)
            {
                // 如果是next目录，则使用其父目录作为工作目录
                System.Environment.CurrentDirectory = directoryInfo.Parent.FullName;
            }
            else
            {
                // 否则使用应用程序基目录作为工作目录
                System.Environment.CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            }
            
            // 确保files目录存在
            var file = Path.Combine(System.Environment.CurrentDirectory, "files");
            if (!Directory.Exists(file))
            {
                Directory.CreateDirectory(file);
            }

            // 确保Logs目录存在
            var logDir = Path.Combine(System.Environment.CurrentDirectory, "Logs");
            // The logger built right after this call writes to the relative path Logs/log.txt, so
            // this folder must exist under the new working directory first.
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
        }
        
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // 释放互斥锁
            if (_ownsMutex) _mutex.ReleaseMutex();
            // Same once-only rule as the Exit handler, so disposing after exit does not release
            // the mutex again.
            _ownsMutex = false;
            // _mutex is null when MultiProcess skipped its creation or Startup never ran.
            _mutex?.Dispose();
        }
        
        /// <summary>
        /// 日志输出模板
        /// </summary>
        private static string DefaultLogTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj} :s {SourceContext} {NewLine}{Exception}";
    }
}
