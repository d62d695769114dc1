/*
 * Hosts the main window of a tool that finds USB devices, lists their files and uploads them, with
 * a view model taken from AppStartup.App as both DataContext and the target of every handler. The
 * constructor starts a UsbJob. Window_Loaded initializes the view model, runs the update steps,
 * scans devices and then starts auto-upload. A hook on the window's message procedure cancels
 * shell autoplay and rescans when a device arrives or is removed. The buttons move files in
 * FileInfoList between Wait, Pause and Stop through the shared CancellationTokenSource. The
 * _initialized flag, set on load, gates handlers that need an initialized view model.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.External;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Evmevik.Application.UploadBadgeOffline.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline;

public partial class MainWindow
{
    private readonly DispatcherTimer _showTimer = new();
    private readonly UsbJob _usbJob;
    private readonly MainWindowModel _viewModel;
    /// <summary>
    /// Set only by Initialize, which runs in Window_Loaded after the view model is initialized; the
    /// start, device filter, type filter and settings handlers do nothing or revert the click while
    /// it is false.
    /// </summary>
    private bool _initialized;

    //网盘拔出插入检测
    private const int WM_DEVICECHANGE = 0x0219; //更改设备时发送消息
    private const int DBT_DEVICEARRIVAL = 0x8000; //插入
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004; //拔出
    private readonly ILogger<MainWindow> _logger;
    /// <summary>
    /// Message id from RegisterWindowMessage. It is zero until OnSourceInitialized registers it,
    /// and WndProc compares every incoming message against it.
    /// </summary>
    private uint queryCancelAutoPlay;

    // State Variables
    private MyQueryCancelAutoPlay _autoplay;

    /// <summary>
    /// Resolves the view model, logger and UsbJob from the service container and sets DataContext
    /// so the XAML bindings use the same view model instance kept in _viewModel. The job starts
    /// here, before the window has loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _autoplay = new MyQueryCancelAutoPlay();
        Log.Information("初始化MainWindow中...");
        var viewModel = AppStartup.App.GetRequiredService<MainWindowModel>();
        _logger = AppStartup.App.GetRequiredService<ILogger<MainWindow>>();
        DataContext = viewModel;
        _viewModel = viewModel;
        _usbJob = AppStartup.App.GetRequiredService<UsbJob>();
        _usbJob.Start();

        _showTimer.Interval = TimeSpan.FromSeconds(3);
        SizeChanged += OnSizeChanged;
    }

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern uint RegisterWindowMessage(string lpString);

    /// <summary>
    /// Gives FileDataName all of the window height above a fixed 200-unit reserve: ActualHeight 650
    /// gives 450, and 180 gives 0 instead of a negative height.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (ActualHeight > 200) FileDataName.Height = ActualHeight - 200;
        else FileDataName.Height = 0;
    }

    /// <summary>
    /// Checks each type box when any FilterFileTypes entry contains its extension as a substring.
    /// An entry ".mp3" checks ViewMp3, and so would "*.mp3".
    /// </summary>
    private void InitializeFilter()
    {
        ViewWav.IsChecked = _viewModel.FilterFileTypes.Any(t => t.Contains(".wav"));
        ViewOpus.IsChecked = _viewModel.FilterFileTypes.Any(t => t.Contains(".opus"));
        ViewMp3.IsChecked = _viewModel.FilterFileTypes.Any(t => t.Contains(".mp3"));
        ViewMp4.IsChecked = _viewModel.FilterFileTypes.Any(t => t.Contains(".mp4"));
    }

    private void Initialize()
    {
        _initialized = true;
        InitializeFilter();
    }

    /// <summary>
    /// The view model is initialized before the checkboxes are read from FilterFileTypes. The
    /// update check and download are waited on synchronously here, so loading finishes only after
    /// they end.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _viewModel.Initialize();
        //初始化
        Initialize();
        Log.Information("初始化Window_Loaded中...");
        try
        {
            var startup = AppStartup.App.GetRequiredService<StartupInfo>();
            if (startup.Args.Length != 0)
            {
                // With "-d" the window is hidden at startup; NotifyIconContextContent_Click can
                // show it again.
                var contains = startup.Args.Contains("-d");
                if (contains)
                {
                    Log.Information("程序后台运行");
                    Hide();
                }
            }


            var updateViewModel = AppStartup.App.GetRequiredService<UpgradeViewModel>();
            var hasUpdate = updateViewModel.CheckUpdate().ConfigureAwait(false).GetAwaiter().GetResult();
            if (hasUpdate)
            {
                _logger.LogInformation("检测到新版本,正在后台更新,请稍等");
                updateViewModel.DownloadUpdateAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }

            //如果有再执行解压方法防止重复执行
            updateViewModel.UnZipUpdate();
            if (updateViewModel.IsNextProgram())
                _usbJob.AddTask(() => updateViewModel.OverrideMainProgramFile(), TimeSpan.FromMinutes(2));
            var nextProgram = updateViewModel.GetNextProgram();
            // Restarts only when the view model asks for the next program and its path differs
            // from this process's executable path; when already running from that path, nothing
            // happens.
            if (updateViewModel.ShouldBeUseNext() && !string.IsNullOrWhiteSpace(nextProgram))
            {
                var currentProgram = Process.GetCurrentProcess().MainModule?.FileName;
                if (currentProgram != nextProgram)
                    updateViewModel.RestartApplication(false);
            }

            // Auto-upload starts after the initial scan task ends, on a pool thread, whether the
            // scan completed or faulted.
            InitUsbScanAsync().ContinueWith(x => { _viewModel.StartAutoUpload(); });
        }
        finally
        {
            Log.Information("初始化Window_Loaded完成...");
        }
    }

    /// <summary>
    /// Runs the scan on the thread pool so the caller is not blocked; the returned task completes
    /// when ScanDeviceAsync does.
    /// </summary>
    private Task InitUsbScanAsync()
    {
        var task = Task.Run(async () => { await _viewModel.ScanDeviceAsync(); });
        task.ConfigureAwait(false);
        return task;
    }

    /// <summary>
    /// The window handle exists only from this point, so the hook is added here and not in the
    /// constructor. The message is registered once and cached.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (queryCancelAutoPlay == 0) queryCancelAutoPlay = RegisterWindowMessage("QueryCancelAutoPlay");
        var source = PresentationSource.FromVisual(this) as HwndSource;
        if (source != null) source.AddHook(WndProc);
    }

    /// <summary>
    /// Returning 1 for the registered QueryCancelAutoPlay message tells the shell to cancel
    /// autoplay for the inserted media. Every other message returns zero with handled left false,
    /// so WPF still processes it.
    /// </summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == queryCancelAutoPlay) // Prevent autoplay
        {
            handled = true;
            return 1;
        }

        switch (msg)
        {
            //设备状态改变消息
            case WM_DEVICECHANGE:
                // wParam carries the device event type. Only arrival and remove-complete are acted
                // on, and other change events fall through.
                var message = wParam.ToInt32();
                switch (message)
                {
                    // The work runs on the thread pool so the message procedure returns at once; a
                    // rescan is followed by reloading the file list.
                    case DBT_DEVICEARRIVAL:
                        // 插入
                        Task.Run(async () =>
                        {
                            await _viewModel.ScanDeviceAsync()
                                .ContinueWith(async t => { await _viewModel.LoadFilesAsync(); });
                        });

                        break;
                    case DBT_DEVICEREMOVECOMPLETE:
                        // 拔出
                        Task.Run(async () =>
                        {
                            // The view model is told about the removal before the devices are
                            // rescanned.
                            _viewModel.UsbRemoveEvent();
                            await _viewModel.ScanDeviceAsync()
                                .ConfigureAwait(false);
                        });

                        break;
                }

                break;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Only files in Pause or Stop are requeued. Each one LiteDbUtils does not report as uploaded,
    /// looked up by cache path and device number, goes back to Wait; uploaded ones are logged and
    /// left as they are. Status changes go through Dispatcher.Invoke because the properties are
    /// bound to the UI.
    /// </summary>
    private void btnStart_Click(object sender, RoutedEventArgs e)
    {
        //当没有初始化时
        if (!_initialized) return;
        var validateDeviceStatus = _viewModel.ValidateDeviceStatus();
        if (validateDeviceStatus)
        {
            StatusValueEnum[] status = [StatusValueEnum.Pause, StatusValueEnum.Stop];
            var files = _viewModel.FileInfoList.Where(t => status.Contains(t.Status))
                .ToList();

            foreach (var file in files)
            {
                var isUpload = LiteDbUtils.IsUpload(file.CacheFilePath, file.DeviceNo);
                if (!isUpload.UploadFile)
                    Dispatcher.Invoke(() =>
                    {
                        file.StatusDesc = "待上传";
                        file.Status = StatusValueEnum.Wait;
                    });
                else
                    _logger.LogWarning("文件 {name} 已经上传", file.CacheFilePath);
            }

            // After the queue is written, auto-upload restarts.
            var task = _viewModel.WriteToUploadQueueAsync();
            task.ConfigureAwait(false);
            task.ContinueWith(t =>
            {
                // Pause and Cancel cancel the shared source, and a cancelled source cannot be
                // reset, so a new one is made before StartAutoUpload.
                if (_viewModel.CancellationTokenSource == null || _viewModel.CancellationTokenSource.IsCancellationRequested)
                    _viewModel.CancellationTokenSource = new CancellationTokenSource();

                _viewModel.StartAutoUpload();
            });
        }
    }

    /// <summary>
    /// Cancellation happens first and even when device validation fails. The matching Wait, Stop
    /// and Uploading files are collected on the pool and then set to Pause on the UI thread.
    /// </summary>
    private void btnPause_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.CancellationTokenSource?.Cancel();
        var validateDeviceStatus = _viewModel.ValidateDeviceStatus();
        if (validateDeviceStatus)
            Task.Run(() =>
            {
                StatusValueEnum[] status =
                    [StatusValueEnum.Wait, StatusValueEnum.Stop, StatusValueEnum.Uploading];
                var files = _viewModel.FileInfoList.Where(t => status.Contains(t.Status))
                    .ToList();
                foreach (var file in files)
                    Dispatcher.Invoke(() => { file.Status = StatusValueEnum.Pause; });
            });
    }

    /// <summary>
    /// Works like Pause but moves Wait, Pause and Uploading files to Stop. Start can later requeue
    /// both Stop and Pause files.
    /// </summary>
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.CancellationTokenSource?.Cancel();
        var validateDeviceStatus = _viewModel.ValidateDeviceStatus();
        if (validateDeviceStatus)
            Task.Run(() =>
            {
                StatusValueEnum[] status =
                    [StatusValueEnum.Wait, StatusValueEnum.Pause, StatusValueEnum.Uploading];
                var files = _viewModel.FileInfoList.Where(t => status.Contains(t.Status))
                    .ToList();
                foreach (var file in files)
                    Dispatcher.Invoke(() => { file.Status = StatusValueEnum.Stop; });
            });
    }

    /// <summary>
    /// Disposes the USB job once the window has closed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _usbJob.Dispose();
    }

    /// <summary>
    /// Checked replaces FileInfoList with a new collection of items not yet uploaded and updates
    /// the count in the title: 10 items with 3 uploaded shows 7. Unchecked reloads the full list.
    /// </summary>
    private void Filter_OnChanged(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
        {
            if (checkBox.IsChecked == true)
            {
                _viewModel.FileInfoList =
                    new ObservableCollection<DataGridItemDto>(_viewModel.FileInfoList.Where(t => !t.IsUpload)
                        .ToList());
                _viewModel.FileListTitle = $"文件列表({_viewModel.FileInfoList.Count})";
            }
            else
            {
                Task.Run(async () => { await _viewModel.LoadFilesAsync(); });
            }
        }
    }

    /// <summary>
    /// When type filtering is disabled the checkbox toggle is undone, so its state stays as it was;
    /// otherwise the file list reloads without being awaited.
    /// </summary>
    private void DeviceFilter_OnChanged(object sender, RoutedEventArgs e)
    {
        //当没有初始化时
        if (!_initialized) return;
        if (_viewModel.EnableTypeFilter)
        {
            _viewModel.LoadFilesAsync();
        }
        else
        {
            if (sender is CheckBox checkBox) checkBox.IsChecked = !checkBox.IsChecked;
        }
    }

    /// <summary>
    /// Topmost is set and then cleared to bring the window to the front without leaving it always
    /// on top.
    /// </summary>
    private void NotifyIconContextContent_Click(object sender, RoutedEventArgs e)
    {
        if (!IsVisible)
            //显示主窗口
            Show();

        if (WindowState == WindowState.Minimized)
        {
            //还原窗体大小
            WindowState = WindowState.Normal;
            //激活窗体并给予它焦点,这样就可以显示在任务栏托盘图标上
            ShowInTaskbar = true;
        }

        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Close runs OnClosing and OnClosed, which remove the hook and dispose the job, before the
        // application shuts down.
        Close();
        App.Current.Shutdown();
    }

    private void Refresh(object sender, RoutedEventArgs e)
    {
        Task.Run(async () => { await _viewModel.ScanDeviceAsync(); });
    }

    private void Maximize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// The window is minimized and also hidden, and the tray handler later restores it to Normal.
    /// </summary>
    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState.Minimized;
        //隐藏主窗口  
        Hide();
    }

    /// <summary>
    /// Each click installs a new SettingsView in the shared border and flips OpenSettings, so a
    /// second click closes the panel again.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_initialized)
        {
            SettingsBorder.Child = new SettingsView();
            _viewModel.OpenSettings = !_viewModel.OpenSettings;
        }
    }

    private void SettingsNetWork_Click(object sender, RoutedEventArgs e)
    {
        if (_initialized)
        {
            SettingsBorder.Child = new NetworkSettingsView();
            _viewModel.OpenSettings = !_viewModel.OpenSettings;
        }
    }

    /// <summary>
    /// Starts from v's parent, so v itself is never returned. It gives the nearest ancestor of type
    /// T, or null after reaching the root.
    /// </summary>
    private T? GetAncestor<T>(Visual v) where T : DependencyObject
    {
        var p = VisualTreeHelper.GetParent(v);
        while (p != null)
        {
            if (p is T t) return t;

            p = VisualTreeHelper.GetParent(p);
        }

        return null;
    }

    /// <summary>
    /// Shows a 1-based row number from the bound item's index in the nearest ListBox: the third
    /// item gets "3", and an item that is not found gets "0". It is computed once, on load.
    /// </summary>
    private void TextBlock_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock b)
        {
            var parentList = GetAncestor<ListBox>(b);
            if (parentList == null) return;
            b.Text = (parentList.Items.IndexOf(b.DataContext) + 1).ToString();
        }
    }

    /// <summary>
    /// Hides the window instead of closing it, so the app and the device hook keep running and the
    /// tray can restore the window.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        //隐藏主窗口
        Hide();
        //不显示在系统任务
        ShowInTaskbar = false;
    }

    private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed) return;
        //DragMove() must be call in mouse left is down.
        //Fix Error:'WpfApp1.exe'(CLR v4.0.30319:WpfApp1.exe)中发生了“System.InvalidOperationException”类型的未经处理的异常
        DragMove();
    }

    /// <summary>
    /// The hook is removed while the HwndSource can still be found from this window.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        MainWindow_Closing();
    }

    private void MainWindow_Closing()
    {
        if (PresentationSource.FromVisual(this) is HwndSource source) source.RemoveHook(WndProc);
    }

    /// <summary>
    /// Before initialization, or while type filtering is disabled, the click is undone. Otherwise
    /// the checkbox's Content text is added to FilterFileTypes if absent, or its first occurrence
    /// is removed, and the list reloads. That text must match the entries InitializeFilter looks
    /// for.
    /// </summary>
    private void Filter_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
        {
            if (!_initialized || !_viewModel.EnableTypeFilter)
            {
                checkBox.IsChecked = !checkBox.IsChecked;
            }
            else
            {
                if (checkBox.IsChecked == true)
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (!_viewModel.FilterFileTypes.Contains(checkBox.Content.ToString()))
                            _viewModel.FilterFileTypes.Add(checkBox.Content.ToString());
                    });
                }
                else
                {
                    var checkBoxIndex = _viewModel.FilterFileTypes.IndexOf(checkBox.Content.ToString());
                    if (checkBoxIndex >= 0) _viewModel.FilterFileTypes.RemoveAt(checkBoxIndex);
                }

                _viewModel.LoadFilesAsync();
            }
        }
    }

    /// <summary>
    /// Same behaviour as Filter_OnChanged: checked keeps only items not yet uploaded, and unchecked
    /// reloads every file.
    /// </summary>
    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
        {
            if (checkBox.IsChecked == true)
            {
                // 仅上传文件
                _viewModel.FileInfoList =
                    new ObservableCollection<DataGridItemDto>(_viewModel.FileInfoList.Where(t => !t.IsUpload)
                        .ToList());
                _viewModel.FileListTitle = $"文件列表({_viewModel.FileInfoList.Count})";
            }
            else
            {
                Task.Run(async () => { await _viewModel.LoadFilesAsync(); });
            }
        }
    }
}
