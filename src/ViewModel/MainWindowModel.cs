/*
 * Detects badge devices through serial ports and external USB disks, copies their audio files into
 * a local hidden cache, and uploads cached files through a configured provider. Initialize starts
 * three background loops that share state. The serial scan sends AT commands and
 * DataReceivedHandler fills DeviceList. ScanDeviceAsync matches disks to rows by serial number,
 * checks each one with the upload service and queues it in _driveInfoChannel, which
 * HandleDeviceInfoAsync drains with hash-checked copies into the cache. Cached paths go into
 * _uploadChannel, and HandleUploadChannel uploads them device by device. Rows and devices are
 * changed through DispatcherInvoke, and LiteDbUtils keeps per-file upload and log flags so
 * repeated passes skip finished work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Extensions;
using Evmevik.Application.UploadBadgeOffline.Options;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline.ViewModel;

public partial class MainWindowModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Extensions that decide which files are read from a device and which cached files are listed.
    /// Callers compare them with Path.GetExtension(...).ToLower(), so each entry must be lower-case
    /// with a leading dot; ".WAV" or "wav" would match nothing.
    /// </summary>
    [ObservableProperty] private ObservableCollection<string> _filterFileTypes;
    /// <summary>
    /// Services come from the AppStartup.App container while fields are initialised, so that
    /// container must be built before this view model is constructed.
    /// </summary>
    private readonly ILogger<MainWindowModel> _logger = AppStartup.App.GetRequiredService<ILogger<MainWindowModel>>();
    private readonly IUploadService _uploadService = AppStartup.App.GetRequiredService<IUploadService>();

    /// <summary>
    /// UsbBasePath from these options is joined to a drive root to find the folder that
    /// LoadFileFromDriveAsync reads.
    /// </summary>
    internal readonly UsbOptions UsbOptions =
        AppStartup.App.GetRequiredService<IOptions<UsbOptions>>().Value;

    /// <summary>
    /// Percentage from 0 to 100 of the bytes handled in the current device read, measured against
    /// the sum of pending source sizes. It is reset to 0 whenever a device has files to copy.
    /// </summary>
    [ObservableProperty] private double _progressBarValue;

    public string ExplanationText =>
        "识别到工牌插入后工具会自动读取工牌文件(界面上方会显示总进度条)\r\n读取过程中不可拔掉工牌,读取完成后工具会自动上传文件(读取完可以拔出工牌)";

    public string CopyrightText => $"Copyright © {DateTime.Today.Year} Contoso Ltd. All rights reserved.";
    [ObservableProperty] private string _dirPath;

    /// <summary>
    /// The setter also raises a change for FileListTitle, because the title is computed from the
    /// row count. Replacing the whole collection is how sorted or filtered lists reach the view,
    /// for example after a device read or LoadFilesAsync.
    /// </summary>
    public ObservableCollection<DataGridItemDto> FileInfoList
    {
        get => _fileInfoList;
        set
        {
            _fileInfoList = value;
            OnPropertyChanged("FileInfoList");
            OnPropertyChanged("FileListTitle");
        }
    }

    public string FileListTitle
    {
        // The title is always computed from the current rows: 3 rows give "文件列表(3)" and an empty
        // list gives the bare text. A value passed to the setter only raises the change
        // notification.
        get => FileInfoList.Count > 0 ? $"文件列表({FileInfoList.Count})" : "文件列表";
        set
        {
            _fileListTitle = value;
            OnPropertyChanged("FileListTitle");
        }
    }

    /// <summary>
    /// Cleared while HandleDeviceInfoAsync or HandleUploadChannel works through its queue and set
    /// again after the pass, so bindings can tell when background work is running.
    /// </summary>
    [ObservableProperty] private bool _enableTypeFilter = true;

    public string ToolTitle { get; private set; }
    [ObservableProperty] private string _serverUrl;
    private readonly IEnumerable<IUploadProvider> _uploadProviders;
    [ObservableProperty] private bool _openSettings;
    /// <summary>
    /// Token source for uploads. HandleUploadChannel stops a pass once it is cancelled and passes
    /// its token to UploadAsync, and StartAutoUpload replaces it when it is null or cancelled.
    /// </summary>
    internal CancellationTokenSource CancellationTokenSource { get; set; }
    /// <summary>
    /// Static 0/1 flag that LoadFilesAsync claims with Interlocked calls, so at most one load runs
    /// at a time across all instances.
    /// </summary>
    private static long _running;
    /// <summary>
    /// The three loop tasks are created unstarted in the constructor and started by Initialize.
    /// Each wraps an async loop that runs until _mainCancellationTokenSource is cancelled.
    /// </summary>
    private readonly Task _scanFileTask;
    private readonly Task _uploadTask;
    private readonly Task _serialPortScanTask;
    [ObservableProperty] private CommonSettingsOptions _commonSettings;
    /// <summary>
    /// Same object as CommonSettings. RefreshConfig is called on it before each upload pass and
    /// each retry, so changed settings take effect.
    /// </summary>
    private readonly CommonSettingsOptions _commonSettingsOptions;
    private ObservableCollection<DataGridItemDto> _fileInfoList = new ObservableCollection<DataGridItemDto>();
    /// <summary>
    /// Cancelled only by Dispose. Every background loop checks it, and their Delay calls use its
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _mainCancellationTokenSource = new CancellationTokenSource();
    private readonly HashSet<string> _openExplorerNames = new HashSet<string>();
    [ObservableProperty] private ObservableCollection<DriveInfoDto> _deviceList = new ObservableCollection<DriveInfoDto>();
    private string _fileListTitle = "文件列表";
    /// <summary>
    /// Upload queue keyed by cache file path, with the enqueue time as value, so TryAdd makes a
    /// repeat enqueue a no-op. Entries leave only in UploadAsync, after an upload that was neither
    /// cancelled nor failed, so any other entry is tried again on a later pass. The first '_' part
    /// of the file name is taken as the device number and the last part as the order within that
    /// device.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _uploadChannel = new ConcurrentDictionary<string, DateTime>();
    /// <summary>
    /// Read queue keyed by DeviceNo. HandleDeviceInfoAsync removes a device only after its drive
    /// was read without an exception.
    /// </summary>
    private readonly ConcurrentDictionary<string, DriveInfoDto> _driveInfoChannel = new ConcurrentDictionary<string, DriveInfoDto>();
    /// <summary>
    /// Every serial port seen by the scan loop, keyed by port name. Each entry holds its
    /// SerialPort, its count of unanswered requests and its reply deadline in Unix seconds.
    /// </summary>
    internal readonly ConcurrentDictionary<string, SerialPortInfo> _serialPortList = new ConcurrentDictionary<string, SerialPortInfo>();

    /// <summary>
    /// Resolves the settings and upload providers and prepares the three loop tasks without
    /// starting them; nothing runs until Initialize is called.
    /// </summary>
    public MainWindowModel()
    {
        _uploadProviders = AppStartup.App.GetServices<IUploadProvider>();
        _commonSettingsOptions = AppStartup.App.GetRequiredService<CommonSettingsOptions>();
        _filterFileTypes = new ObservableCollection<string> { ".mp3", ".wav" };
        _serialPortScanTask = new Task(() => { ScanSerialPortAsync().ConfigureAwait(false); });
        _uploadTask = new Task(() => { HandleUploadChannel().ConfigureAwait(false); });
        _scanFileTask = new Task(() => { HandleDeviceInfoAsync().ConfigureAwait(false); });
        ToolTitle = "Contoso设备工具包 V" + AppStartup.App.GetRequiredService<UpgradeViewModel>().Version;
        CommonSettings = _commonSettingsOptions;
    }

    /// <summary>
    /// Parses a device reply made of space-separated KEY:VALUE tokens, split at the first colon.
    /// For "ID:123 VER:2:1\r\n" the trimmed tokens give ID=123 and VER=2:1. Tokens with no colon,
    /// or starting with one, are skipped, and "A:" gives an empty value. A repeated key makes
    /// Dictionary.Add throw, and DataReceivedHandler catches that.
    /// </summary>
    private static Dictionary<string, string> ParseDInfo(string info)
    {
        var dictionary = new Dictionary<string, string>();
        var items = from t in info.Split(' ')
            select t.Trim();
        foreach (var item in items)
        {
            var colonIndex = item.IndexOf(':');
            if (colonIndex > 0)
            {
                dictionary.Add(item.Substring(0, colonIndex), item.Substring(colonIndex + 1));
            }
        }

        return dictionary;
    }
    /// <summary>
    /// Runs on the SerialPort event thread for each burst of incoming data. It reads one line,
    /// handles the time acknowledgement and the ID reply that links a port to a device, then closes
    /// the port and clears its deadline. Each request/reply exchange therefore reopens the port on
    /// a later scan.
    /// </summary>
    private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
    {
        var sp = sender as SerialPort;
        if (sp == null) return;
        var hasPortInfo = _serialPortList.TryGetValue(sp.PortName, out var portInfo);
        // With nothing to read it returns before the try, so the port stays open and its deadline
        // stays set.
        if (sp.BytesToRead == 0) return;
        try
        {
            var data = new List<byte>();
            // Bytes are polled until a newline arrives or the deadline set with AT+DINFO has
            // passed. If the port has no entry in _serialPortList, or its deadline is zero, only a
            // newline ends the loop.
            while (true)
            {
                if (sp.BytesToRead > 0)
                {
                    var b = sp.ReadByte();
                    data.Add((byte)b);
                    if (b == '\n')
                    {
                        break;
                    }
                }
                // WaitTimeSeconds holds Unix seconds, and 0 means no request is pending.
                if(hasPortInfo&&portInfo.WaitTimeSeconds>0 &&portInfo.WaitTimeSeconds<=DateTimeExtensions.GetUnixTimeSeconds(DateTime.Now))
                {
                    break;
                }
            }
            var info = Encoding.UTF8.GetString(data.ToArray());
            _logger.LogInformation("收到串口信息:{data}", info);
            // This reply acknowledges the AT+STIME command sent by SetTimeAsync. Setting IsSetTime
            // stops further time commands for the device.
            if (info.Trim() == "AT+STIME=OK")
            {
                var deviceInfoDto = DeviceList.FirstOrDefault(t => t.SerialName == sp.PortName);
                if (deviceInfoDto != null)
                {
                    deviceInfoDto.IsSetTime = true;
                    _logger.LogInformation("设置时间完成:{info}", info);   
                }
            }
            var dictionary = ParseDInfo(info);
            // The ID value is the device number, the same key that ScanDeviceAsync takes from a
            // disk's serial number. A disk-backed row without a port is linked to this port and
            // the handler returns, leaving the retry count unchanged.
            if (dictionary.TryGetValue("ID", out var deviceNo))
            {
                var device = DeviceList.FirstOrDefault(t => t.DeviceNo == deviceNo);
                if (device != null)
                {
                    if (string.IsNullOrWhiteSpace(device.SerialName))
                    {
                        DispatcherInvoke(() => { device.SerialName = sp.PortName; });
                        return;
                    }
                }

                // Otherwise a row is added for a port not listed yet, with the unknown-device
                // status and no drive set, which LoadFileFromDriveAsync skips.
                DispatcherInvoke(() =>
                {
                    if (DeviceList.Any(t => t.SerialName == sp.PortName))
                    {
                    }
                    else
                    {
                        DeviceList.Add(new DriveInfoDto()
                        {
                            SerialName = sp.PortName,
                            DeviceNo = deviceNo,
                            Status = "未知设备",
                            IsChecked = true
                        });
                    }
                });
            }

            // A reply that gets this far resets the unanswered-request count, so the port is
            // polled again from zero.
            if (_serialPortList.TryGetValue(sp.PortName, out var repliedPortInfo))
            {
                repliedPortInfo.ResetRetryCount();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "数据接收异常");
        }
        finally
        {
            // Closing here and zeroing the deadline lets GetDeviceInfoFromSerialPort send its next
            // request on a later scan.
            sp.SafeClose();
            if (hasPortInfo)
            {
                Interlocked.Exchange(ref portInfo.WaitTimeSeconds, 0);
            }
        }
    }

    /// <summary>
    /// Polls every second until the main token is cancelled. Ports that disappeared from the system
    /// are closed and forgotten, and each present port gets one request step. On cancellation the
    /// Delay in finally throws, which ends the loop.
    /// </summary>
    private async Task ScanSerialPortAsync()
    {
        while (!_mainCancellationTokenSource.IsCancellationRequested)
        {
            try
            {
                var names = SerialPort.GetPortNames();
                // Ports still tracked here but no longer reported by the system, for example an
                // unplugged badge.
                var removeNames = _serialPortList.Keys.Except(names).ToArray();
                foreach (var removeName in removeNames)
                {
                    _logger.LogWarning("检测到串口{name}已移除",removeName);
                    CloseSerialPort(removeName);
                }
                foreach (var name in names)
                {
                    // A port that cannot be opened, e.g. a busy one, does not stop the others.
                    try
                    {
                        GetDeviceInfoFromSerialPort(name);
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning("扫描串口异常：{msg}",e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("扫描串口异常：{msg}",e.Message);
            }
            finally
            {
                await Task.Delay(1000, _mainCancellationTokenSource.Token);
            }
        }
    }

    /// <summary>
    /// Uses 115200 baud, 8 data bits, no parity, one stop bit and 10-second read and write
    /// timeouts. DataReceivedHandler is attached here, so every port created for the list reports
    /// through it.
    /// </summary>
    private SerialPort CreateSerialPort(string name)
    {
        var sp = new SerialPort();
        sp.DataReceived += DataReceivedHandler;
        sp.PortName = name;
        sp.BaudRate = 115_200;
        sp.DataBits = 8;
        sp.StopBits = StopBits.One;
        sp.Parity = Parity.None;
        sp.WriteTimeout = 10000;
        sp.ReadTimeout = 10000;
        return sp;
    }

    /// <summary>
    /// The entry is removed even when closing fails, so a port that comes back starts again with a
    /// count of zero.
    /// </summary>
    private void CloseSerialPort(string name)
    {
        if (_serialPortList.TryGetValue(name, out var port))
        {
            try
            {
                if(port.SerialPort.IsOpen)
                {
                    port.SerialPort.SafeClose();
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning("关闭串口 {name} 失败：{msg}",name, e);
            }
            finally
            {
                _serialPortList.TryRemove(name, out _);
            }
        }
    }

    /// <summary>
    /// Takes one request step per port and scan. A port linked to a device without a drive is asked
    /// to mount with AT+MOUNT, and any other port gets AT+DINFO with a 10-second reply deadline.
    /// Each AT+DINFO attempt raises the count, and a reply handled to the end resets it. With a
    /// count of 0 to 4 a request is sent; at 5 a skip is logged once and the count moves to 6;
    /// above 5 the port is ignored until a reply or its removal.
    /// </summary>
    private void GetDeviceInfoFromSerialPort(string name)
    {
        var portInfo = _serialPortList.GetOrAdd(name, t => new SerialPortInfo(0, CreateSerialPort(name)));
        if (portInfo.RetryCount == 5)
        {
            _logger.LogInformation("{name} 重试次数达到上限，跳过",name);
            portInfo.IncrementRetryCount();
            return;
        }
        if (portInfo.RetryCount > 5)
        {
            return;
        }
        // A request is still waiting for its reply within the deadline, so nothing new is sent.
        if(portInfo.WaitTimeSeconds>0 &&portInfo.WaitTimeSeconds>DateTimeExtensions.GetUnixTimeSeconds(DateTime.Now))
        {
            _logger.LogInformation("串口 {name}正在等待数据",name);
            return;
        }
        // A snapshot, because DeviceList is changed on the UI thread.
        var deviceList = DeviceList.ToArray();
        var deviceInfoDto = deviceList.FirstOrDefault(t=>t.SerialName == name);
        if (deviceInfoDto != null)
        {
            // A device with a Root already shows as a drive, so no mount request is needed. This
            // branch sets no deadline and leaves the count unchanged.
            if(!string.IsNullOrWhiteSpace(deviceInfoDto.Root)) return;
            if (!portInfo.SerialPort.IsOpen)
            {
                _logger.LogInformation("尝试打开串口 {name}",name);
                portInfo.SerialPort.Open();
            }
            Serilog.Log.Information("打开U盘模式:{command}","AT+MOUNT");
            portInfo.SerialPort.WriteLine("AT+MOUNT");
            return;
        }
        
        // The deadline, now plus 10 seconds, is stored before the port is opened, so the handler's
        // read loop has a bound as soon as data arrives.
        try
        {
            //准备请求设备信息
            Interlocked.Exchange(ref portInfo.WaitTimeSeconds, DateTime.Now.Add(TimeSpan.FromSeconds(10)).GetUnixTimeSeconds());
            if (!portInfo.SerialPort.IsOpen)
            {
                _logger.LogInformation("打开串口 {name}",name);
                portInfo.SerialPort.Open();
            }

            portInfo.SerialPort.WriteLine("AT+DINFO");
            _logger.LogInformation("发送:{data} 到 串口 {name}","AT+DINFO", name);
        }
        catch (Exception e)
        {
            _logger.LogWarning("打开串口 {name} 失败：{msg}",name, e);
        }
        finally
        {
            // The count grows even when opening or writing fails, so a busy port also reaches the
            // limit after five tries.
            portInfo.IncrementRetryCount();
        }
    }
    /// <summary>
    /// Uses reflection to start every non-public instance field of type Task that is still in the
    /// Created state. A second call therefore starts nothing twice, and any new Task field of this
    /// kind is started too. It then begins LoadFilesAsync without waiting for it.
    /// </summary>
    internal void Initialize()
    {
        var taskFields = this.GetType()
            .GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Where(t => typeof(Task).IsAssignableFrom(t.FieldType));
        foreach (var taskField in taskFields)
        {
            if (taskField.GetValue(this) is Task task && task.Status == TaskStatus.Created)
            {
                task.Start();
            }
        }
        LoadFilesAsync().ConfigureAwait(false); 
    }

    /// <summary>
    /// Sends the current network time to a device's serial port. Devices without a port name,
    /// without a tracked port, or already acknowledged are skipped. Any failure is ignored, and
    /// because only the AT+STIME=OK reply sets IsSetTime, the next call from either loop tries
    /// again.
    /// </summary>
    private async Task SetTimeAsync(DriveInfoDto item)
    {
        if (string.IsNullOrWhiteSpace(item.SerialName) || item.IsSetTime) return;
        if (!_serialPortList.TryGetValue(item.SerialName, out var sp)) return;
        try
        {
            if (!sp.SerialPort.IsOpen)
            {
                sp.SerialPort.Open();
            }

            //从ntp获取当前时间
            var currentTime = await Utils.NtpTime.GetNetworkTimeAsync(_commonSettingsOptions.NtpServer);
            // The time is written as 14 digits, year to second, with no separators.
            var command = $"AT+STIME={currentTime:yyyyMMddHHmmss}";
            Serilog.Log.Information("设置时间:{command},{serialName}",command,sp.PortName);
            sp.SerialPort.WriteLine(command);
            Serilog.Log.Information("发送设置时间完成:{command},{serialName}",command,sp.PortName);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Every second, works through a snapshot of the read queue. Each device first gets a
    /// time-setting attempt; disabled devices stay queued untouched, and a successful read removes
    /// the device. On an exception the row shows the read-failed status and a remote log entry is
    /// written. The loop then waits a second before moving on, while the device stays queued for
    /// the next pass.
    /// </summary>
    private async Task HandleDeviceInfoAsync()
    {
        while (!_mainCancellationTokenSource.Token.IsCancellationRequested)
        {
            EnableTypeFilter = false;
            var keys = _driveInfoChannel.Keys.ToArray();
            foreach (var key in keys)
            {
                var item = _driveInfoChannel[key];
                // Not awaited, so time setting runs alongside the read.
                SetTimeAsync(item).ConfigureAwait(false);
                try
                {
                    if (item.Disable)
                    {
                        continue;
                    }
                    
                    await LoadFileFromDriveAsync(item).ConfigureAwait(false);
                    _driveInfoChannel.TryRemove(key, out _);
                }
                catch (Exception ex)
                {
                    DispatcherInvoke(() => { item.Status = "读取失败"; });
                    AppStartup.App.GetRequiredService<RemoteLogStore>().Writer.TryWrite(new ClientLogInput
                    {
                        DeviceNo = item.DeviceNo,
                        Message = $"读取失败！{ex}"
                    });
                    await Task.Run(async () =>
                    {
                        await Task.Delay(1000);
                        _driveInfoChannel.TryAdd(item.DeviceNo, item);
                    });
                }
            }
            EnableTypeFilter = true;
            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Only the first device whose status is neither empty nor the unknown-device text decides. Any
    /// of the four listed pending, reading or failed states gives false, and anything else, or no
    /// such device, gives true. For statuses "", "未知设备", "读取中" the third decides, so the result is
    /// false.
    /// </summary>
    public bool ValidateDeviceStatus()
    {
        var statuses = from t in DeviceList
            where !string.IsNullOrWhiteSpace(t.Status) && t.Status != "未知设备"
            select t.Status;
        return statuses.FirstOrDefault() switch
        {
            "待重试" => false,
            "读取失败" => false,
            "读取中" => false,
            "待读取" => false,
            _ => true
        };
    }

    /// <summary>
    /// Gives a fresh token source when there is none or Pause/Cancel left it cancelled, since
    /// HandleUploadChannel stops while it is cancelled. With auto upload on, every listed file not
    /// yet uploaded is queued; the upload loop started by Initialize picks them up.
    /// </summary>
    internal void StartAutoUpload()
    {
        if (CancellationTokenSource == null || CancellationTokenSource.IsCancellationRequested)
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        if (!LiteDbUtils.IsAutoUpload())
        {
            return;
        }

        // A snapshot, so rows can be added while paths are queued. Rows with IsUpload set are left
        // out.
        foreach (var file in FileInfoList.Where(t => !t.IsUpload).ToArray())
        {
            UploadChannelWriterWrite(file.CacheFilePath);
        }
    }

    /// <summary>
    /// Rebuilds DeviceList on the UI thread without any row of this device number, and the new
    /// collection reaches bindings through the property change.
    /// </summary>
    private void RemoveDevice(string deviceNo)
    {
        _logger.LogInformation("移除设备:{deviceNo}", deviceNo);
        DispatcherInvoke(() =>
        {
            DeviceList = new ObservableCollection<DriveInfoDto>(
                DeviceList.Where(t => t.DeviceNo != deviceNo).ToArray());
        });
        _openExplorerNames.Remove(deviceNo);
    }
    /// <summary>
    /// Looks for ports that the system no longer reports but _serialPortList still holds, and
    /// removes the devices linked to them. Once the scan loop has dropped a port, it is no longer
    /// seen here.
    /// </summary>
    internal void UsbRemoveEvent()
    {
        var serialNames = SerialPort.GetPortNames();
        var removeNames = _serialPortList.Keys.Except(serialNames).ToArray();
        foreach (var name in removeNames)
        {
            var deviceInfoDto = DeviceList.FirstOrDefault(t => t.SerialName == name);
            if (deviceInfoDto != null)
            {
                RemoveDevice(deviceInfoDto.DeviceNo);
            }
        }
    }
    /// <summary>
    /// Brings DeviceList in line with the external disks now attached. Rows whose number matches no
    /// disk are removed unless they have neither a Root nor a SerialName. Each disk's row is then
    /// refreshed or created and checked with the upload service, which queues enabled devices for
    /// reading.
    /// </summary>
    public async Task ScanDeviceAsync()
    {
        var externalDisks = UsbUtils.GetExternalDisks(true);
        
        var externalDiskNumbers = externalDisks.Select(t=>t.SerialNumber).ToList();
        _logger.LogInformation("扫描到u盘数{count}",externalDisks.Length);
        var removeDevices = DeviceList
            .Where(t => !externalDisks.Select(x => x.SerialNumber).Contains(t.DeviceNo)).ToList();
        var removeNos = removeDevices.Select(t=>t.DeviceNo).ToArray();
        _logger.LogInformation("移除设备列表:{list}", string.Join(",",removeNos));
                foreach (var removeDevice in removeDevices)
        {
            // Rows with neither Root nor SerialName stay. A row known only through its serial port
            // has a SerialName, so it is removed here until a disk with its number is attached.
            if (string.IsNullOrWhiteSpace(removeDevice.Root)&&string.IsNullOrWhiteSpace(removeDevice.SerialName))
            {
                _logger.LogInformation("跳过设备移除:{no}", removeDevice.DeviceNo);
                continue;
            }

            RemoveDevice(removeDevice.DeviceNo);
        }
        foreach (var disk in externalDisks)
        {
            var device = DeviceList.FirstOrDefault(t => t.DeviceNo == disk.SerialNumber);
            if (device != null)
            {
                // A row first created from a serial ID reply gets its drive here once its disk
                // shows up.
                if (string.IsNullOrWhiteSpace(device.Root))
                {
                    device.DriveInfo = new DriveInfo(disk.Name);
                    device.Root = disk.Name;
                }
                // Checks again any device that still has the unknown-device status, whether it
                // came from a serial reply or was rejected before.
                if (device.Status == "未知设备")
                {
                    await CheckDeviceAsync(disk.SerialNumber);
                }
                if (!device.Disable)
                {
                    _driveInfoChannel.TryAdd(device.DeviceNo, device);
                }
                // Not awaited; SetTimeAsync skips devices without a port or already acknowledged.
                SetTimeAsync(device).ConfigureAwait(false);
            }

            try
            {
                // The row is created on the UI thread only if none exists. The CheckDeviceAsync
                // call after it runs for every disk, new or existing.
                DispatcherInvoke(() =>
                {
                    if (DeviceList.All(t => t.DeviceNo != disk.SerialNumber))
                    {
                        var item = new DriveInfoDto
                        {
                            DriveInfo = new DriveInfo(disk.Name),
                            Status = "识别中",
                            IsChecked = true,
                            Root = disk.Name,
                            DeviceNo = disk.SerialNumber
                        };
                        DeviceList.Add(item);
                    }
                });

                await CheckDeviceAsync(disk.SerialNumber);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex.Message);
            }
        }
    }
    
    /// <summary>
    /// Asks the upload service whether the device number is allowed, with a token that cancels
    /// after 5 seconds, then updates the row on the UI thread. A rejected device is marked unknown
    /// and disabled. An allowed one waits for reading and is queued in _driveInfoChannel. A number
    /// with no row changes nothing.
    /// </summary>
    private async Task CheckDeviceAsync(string serialNumber)
    {
        var res = await _uploadService.CheckDeviceAsync(serialNumber,new CancellationTokenSource(5000).Token);
        DispatcherInvoke(() =>
        {
            var device = DeviceList.FirstOrDefault(d => d.DeviceNo == serialNumber);
            if (!res.Enable)
            {
                if (device != null)
                {
                    device.Status = "未知设备";
                    device.Disable = true;
                }
            }
            else
            {
                if (device == null) return;
                device.Status = "待读取";
                device.Disable = false;
                _driveInfoChannel.TryAdd(device.DeviceNo, device);
            }
        });
    }

    /// <summary>
    /// Returns the audio cache folder, created if needed, after InitDirectory has deleted cache
    /// files already uploaded. It uses the fixed drive whose name sorts last: with C and D present,
    /// that is tools_audios_cache at the root of D. With no fixed drive, it is audios_cache under
    /// the current directory.
    /// </summary>
    private static string GetCacheDir()
    {
        var driveInfo = DriveInfo.GetDrives().Where(t => t.DriveType == DriveType.Fixed).OrderBy(t => t.Name)
            .LastOrDefault();
        string cacheDir;
        if (driveInfo == null || driveInfo.Name == "C:")
        {
            cacheDir = Path.Combine(Environment.CurrentDirectory, "audios_cache");
        }
        else
        {
            cacheDir = Path.Combine(driveInfo.RootDirectory.FullName, "tools_audios_cache");
        }

        InitDirectory(cacheDir);
        return cacheDir;
    }

  
    /// <summary>
    /// Reads one device. It lists matching files under the base path and puts each file into a case
    /// by its upload record, then deletes fully uploaded files and adds or refreshes rows. It then
    /// copies pending files into the cache, marks the device loaded and re-sorts the list.
    /// HandleUploadChannel waits for LoadFileComplete before uploading this device's files.
    /// </summary>
    private async Task LoadFileFromDriveAsync(DriveInfoDto device)
    {
        await Task.CompletedTask;
        // A device removed since it was queued is dropped without touching any files.
        if(DeviceList.All(t=>t.DeviceNo != device.DeviceNo))
        {
            return;
        }

        var waitCacheFiles = new List<DataGridItemDto>();
        // Called before the checks below, so the cleanup in InitDirectory runs on every pass.
        var cacheDir = GetCacheDir();
        if(!device.IsChecked) return;
        if(device.Disable) return;
        // A device without a drive, e.g. one known only by its serial port, is not shown as reading.
        if (string.IsNullOrWhiteSpace(device.DriveInfo?.Name)) return;
        DispatcherInvoke(() => { device.Status = "读取中"; });
        // Only files under UsbBasePath are considered, in the order GetDirectoryAllFiles returns.
        var path = Path.Combine(device.DriveInfo.Name, UsbOptions.UsbBasePath);
        var types = FilterFileTypes.ToArray();
        var files = GetDirectoryAllFiles(path, types);
        foreach (var driveFile in files)
        {
            if (!File.Exists(driveFile))
            {
                _logger.LogWarning("文件不存在：{path},跳过", driveFile);
                continue;
            }

            var fileInfo = new FileInfo(driveFile);
            // The identity returned by LiteDbUtils.Add is the name used for the row, the extension
            // check and the upload lookup.
            var identity = LiteDbUtils.Add(driveFile, device.DeviceNo);

            var uploadStatus = LiteDbUtils.IsUpload(identity);
            //文件已经上传成功，但是未上传日志，补充日志
            if (uploadStatus.UploadFile && !uploadStatus.UploadLog)
            {
                // The log registration is started without waiting for it, so the read continues.
                _uploadService.CreateUploadFileAsync(device.DeviceNo,fileInfo, uploadStatus.FileUrl, true, default);
            }
            // The type check uses the identity's extension, lower-cased to match FilterFileTypes.
            var extension = Path.GetExtension(identity).ToLower();
            if (!types.Contains(extension))
            {
                //跳过不支持的类型
                _logger.LogWarning("文件后缀名验证不通过：{ext},跳过", extension);
                continue;
            }

            // A file that is uploaded and logged is removed from the device, together with a
            // same-named .opus next to it, and gets no row. For example, REC_01.wav also removes
            // REC_01.opus.
            if (uploadStatus.UploadFile && uploadStatus.UploadLog)
            {
                if (!string.IsNullOrWhiteSpace(driveFile))
                {
                    //删除已上传的文件
                    var file = new FileInfo(driveFile);
                    if (file.Exists)
                    {
                        file.Delete();
                        _logger.LogInformation("删除已上传文件：{file}", driveFile);
                    }
                }
                var opusFile = new FileInfo(Path.Combine(fileInfo.Directory.FullName,Path.GetFileNameWithoutExtension(fileInfo.FullName)) + ".opus");
                if (opusFile.Exists)
                {
                    opusFile.Delete();
                    _logger.LogInformation("删除opus文件：{file}",opusFile.FullName);
                }
                continue;
            }

            // Uploaded but not yet logged: shown once as an uploaded row, with a cache path only
            // if the cache file still exists.
            if (uploadStatus.UploadFile)
            {
                if (FileInfoList.Any(t => t.FilenameIdentity == identity))
                {
                    _logger.LogWarning("文件已上传：{fileNameIdentity},跳过", identity);
                    continue;
                }

                // Dispatcher.Invoke blocks until the row is added, so the FileInfoList.Any check
                // for the next file sees it.
                App.Current.Dispatcher.Invoke(() =>
                {
                    var filePath = Path.Combine(cacheDir, identity);
                    FileInfoList.Add(new DataGridItemDto
                    {
                        FilenameIdentity = identity,
                        IsSelected = true,
                        CacheFilePath = File.Exists(filePath) ? filePath : string.Empty,
                        Extension = Path.GetExtension(identity).ToLower(),
                        Status = StatusValueEnum.Completed,
                        IsUpload = true,
                        ProgressVisible = false,
                        DeviceNo = device.DeviceNo,
                        Size = fileInfo.Length.ToString(),
                        DeviceFilePath = driveFile,
                        StatusDesc = "已上传"
                    });
                    FileListTitle = $"文件列表({FileInfoList.Count})";
                });
            }
            else
            {
                // Not uploaded: the cache name comes from LiteDbUtils.HandleFilename, and an
                // existing row is queued for copying again only when its cache file is gone.
                var newFilename = LiteDbUtils.HandleFilename(device.DeviceNo, driveFile);
                var tempFilePath = Path.Combine(cacheDir, newFilename);
                var file = FileInfoList.FirstOrDefault(t => t.FilenameIdentity == identity);
                if (file != null)
                {
                    if (!File.Exists(tempFilePath))
                    {
                        // The row is copied again from this device file.
                        DispatcherInvoke(() => { file.StatusDesc = "待读取"; file.DeviceFilePath = driveFile; });
                        waitCacheFiles.Add(file);
                    }
                }
                else
                {
                    // New rows wait with the to-read status and are queued for copying after the
                    // listing.
                    var dto = new DataGridItemDto
                    {
                        FilenameIdentity = identity,
                        IsSelected = true,
                        CacheFilePath = tempFilePath,
                        DeviceFilePath = driveFile,
                        Status = StatusValueEnum.Wait,
                        StatusDesc = "待读取",
                        IsUpload = false,
                        Extension = extension,
                        DeviceNo = device.DeviceNo,
                        Size = fileInfo.Length.ToString()
                    };
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        FileInfoList.Add(dto);
                        FileListTitle = $"文件列表({FileInfoList.Count})";
                    });
                    waitCacheFiles.Add(dto);
                }
            }
        }

        if (waitCacheFiles.Count > 0)
        {
            ProgressBarValue = 0;
            // totals is the sum of all pending source sizes. It is used as the 100% mark for the
            // shared progress bar, so 3 files of 2, 3 and 5 MB give a base of 10 MB. Files already
            // gone from the device count nothing and are skipped below.
            var fileInfos = waitCacheFiles.Select(t => new FileInfo(t.DeviceFilePath));
            var totals = fileInfos.Where(t => t.Exists).Select(t => t.Length).Sum();
            long read = 0;
            // Files already cached only add their size to the progress and, with auto upload on,
            // get queued. The rest are copied from the device.
            foreach (var file in waitCacheFiles)
            {
                //检测文件是否已经存在了
                if (File.Exists(file.CacheFilePath))
                {
                    read += new FileInfo(file.CacheFilePath).Length;
                    var readValue = read;
                    // For example, 2 MB handled of a 10 MB total shows 20.
                    DispatcherInvoke(() => { ProgressBarValue = (double)readValue / totals * 100; });
                    if (LiteDbUtils.IsAutoUpload())
                    {
                        _uploadChannel.TryAdd(file.CacheFilePath, DateTime.Now);
                    }

                    continue;
                }

                //文件缓存
                var fileInfo = new FileInfo(file.DeviceFilePath);
                // A file removed from the device since the listing is skipped, and its row stays
                // waiting.
                if (!fileInfo.Exists)
                {
                    _logger.LogWarning("文件不存在：{path},跳过读取", file.DeviceFilePath);
                    continue;
                }

                // CopyFile adds the copied bytes to read through the ref parameter. It returns the
                // cache path on success, or an empty string after a second hash mismatch.
                var newPath = CopyFile(file, 0, fileInfo, totals, ref read);
                if (!string.IsNullOrWhiteSpace(newPath))
                {
                    DispatcherInvoke(() =>
                    {
                        file.StatusDesc = "已缓存";
                        file.DeviceFilePath = string.Empty;
                    });
                    // After a verified copy, the source and its same-named .opus are removed from
                    // the device, so the cache holds the only copy until upload.
                    File.Delete(fileInfo.FullName);
                    var opusFile = new FileInfo(Path.Combine(fileInfo.Directory.FullName,Path.GetFileNameWithoutExtension(fileInfo.FullName)) + ".opus");
                    if (opusFile.Exists)
                    {
                        opusFile.Delete();
                    }
                }

                if (!string.IsNullOrWhiteSpace(newPath) && LiteDbUtils.IsAutoUpload())
                {
                    _uploadChannel.TryAdd(file.CacheFilePath, DateTime.Now);
                }
            }
        }

        // LoadFileComplete releases this device's files to HandleUploadChannel. Enabled devices
        // lose their status text, and the whole list is rebuilt ordered by the last '_' part of
        // each identity, compared as text, so "_10" sorts before "_9".
        DispatcherInvoke(() =>
        {
            device.LoadFileComplete = true;
            device.Status = device.Disable ? device.Status : string.Empty;
            if (!device.Disable)
            {
                FileInfoList = new ObservableCollection<DataGridItemDto>(FileInfoList.OrderBy(t =>
                    Path.GetFileNameWithoutExtension(t.FilenameIdentity).Split('_').Last()));
            }
        });
        _logger.LogInformation("检测到u盘：{path} 的文件数：{count}，搜索符：{pattern}", device.Root, files.Length,
            string.Join(",", types));
    }
    /// <summary>
    /// Copies one device file into the cache through a .temp file and checks the result by MD5. A
    /// partial copy is resumed when its bytes match the source prefix, and the hash is built while
    /// copying. After the rename the cache file is hashed again; on a mismatch it is deleted and
    /// the copy restarts once from zero, so there are at most two attempts. The cache file must not
    /// exist yet, since File.Move throws on an existing target, and read must hold the bytes
    /// counted so far.
    /// </summary>
    private string CopyFile(DataGridItemDto file, int retryCount, FileInfo fileInfo, long totals, ref long read)
    {
        var tempFile = new FileInfo(file.CacheFilePath + ".temp");
        long existsLength = 0; //已经存在的数据长度
        var fileMode = FileMode.Create;
        long copied = 0;
        // Two 2 MiB buffers: one for reading, one as the TransformBlock output.
        var buffer = new byte[2097152];
        var outputBuffer = new byte[2097152];
        MD5? md = null;
        try
        {
            // A .temp left by an interrupted copy is hashed and compared with the hash of the same
            // number of leading source bytes. GetMd5FromFile also hands back an MD5 already fed
            // with that prefix.
            if (tempFile.Exists)
            {
                var sourceMd5 = Utils.Md5Utils.GetHashCodeFromFile(tempFile.FullName);
                var destinationMd5 = Utils.Md5Utils.GetMd5FromFile(fileInfo.FullName, tempFile.Length, out md);
                if (sourceMd5 == destinationMd5)
                {
                    // On a match, the prefix counts as read and copied, and the copy appends from
                    // that offset. For example, 4 MB left from a 10 MB file gives existsLength 4
                    // MB, and only 6 MB is copied.
                    existsLength = tempFile.Length;
                    read += existsLength;
                    copied = existsLength;
                    fileMode = FileMode.Append;
                }
                else
                {
                    // The copy restarts at zero, so the prefix bytes must not stay in the hash.
                    md.Dispose();
                    md = null;
                }
            }

            var totalLength = fileInfo.Length;
            // Only created fresh when no resume hash was kept above; creating one
            // unconditionally would drop the prefix from the hash.
            md ??=MD5.Create();
            // Create truncates a .temp that did not match, while Append keeps the verified prefix.
            using (var outputStream = new FileStream(tempFile.FullName, fileMode, FileAccess.Write))
            using (var inputStream = fileInfo.OpenRead())
            {
                inputStream.Seek(existsLength, SeekOrigin.Begin);
                int len = inputStream.Read(buffer, 0, buffer.Length);
                while (len > 0)
                {
                    outputStream.Write(buffer, 0, len);
                    // Each chunk is flushed before the next read, so the bytes already copied are
                    // in the .temp file if the copy is interrupted.
                    outputStream.Flush();
                    md.TransformBlock(buffer, 0, len, outputBuffer, 0);
                    read += len;
                    copied += len;
                    len = inputStream.Read(buffer, 0, buffer.Length);
                    var readValue = read;
                    var thisFileReadValue = copied;
                    //缓存过程中显示进度
                    DispatcherInvoke(() =>
                    {
                        var item = FileInfoList.FirstOrDefault(t => t.CacheFilePath == file.CacheFilePath);
                        if (item != null)
                        {
                            item.StatusDesc = "缓存中";
                            ProgressBarValue = (double)readValue / totals * 100;
                            // Sets overall and per-file progress; 4 MB of an 8 MB file sets
                            // Progress to 50.
                            item.Progress = (double)thisFileReadValue / totalLength * 100;
                        }
                    });
                }

                // Completes the hash, which covers the resumed prefix and every chunk copied here.
                md.TransformFinalBlock(buffer, 0, 0);
            }

            File.Move(tempFile.FullName, file.CacheFilePath);
            DispatcherInvoke(() => { file.StatusDesc = "校验中"; });
            // The hash of the bytes as read from the device is compared with a fresh hash of the
            // cache file on disk.
            var oldHash = Utils.Md5Utils.ToHexString(md.Hash);
            var newHash = Utils.Md5Utils.GetHashCodeFromFile(file.CacheFilePath);
            if (oldHash != newHash)
            {
                _logger.LogWarning("文件hash不一致，文件名：{filename},old:{old},new:{new}", fileInfo.Name, oldHash, newHash);
                File.Delete(file.CacheFilePath);
                if (retryCount < 1)
                {
                    // The full file length is taken back from read, because the retry counts the
                    // whole file again from zero.
                    read -= fileInfo.Length;
                    retryCount++;
                    return CopyFile(file, retryCount, fileInfo, totals, ref read);
                }
                else
                {
                    return string.Empty;
                }
            }

            DispatcherInvoke(() =>
            {
                file.FileMd5 = newHash;
                file.StatusDesc = "已缓存";
            });
            return file.CacheFilePath;
        }
        finally
        {
            // Disposes the MD5 on every path, including the outer call of a retry once the inner
            // call returns.
            md?.Dispose();
        }
    }

    /// <summary>
    /// Used at startup and for manual loads. It claims the running flag, queues every checked,
    /// enabled device for reading and marks it loaded. It then lists cached files not yet uploaded
    /// as cached rows and, with auto upload on, queues them. The list is finally rebuilt with only
    /// allowed types. A call made while another load runs invokes failCallback and returns.
    /// </summary>
    public async Task LoadFilesAsync(Action failCallback = null)
    {
        if (Interlocked.Read(ref _running) != 0) //如果已经在运行则跳过，防止重复操作
        {
            failCallback?.Invoke();
            await Task.CompletedTask;
            return;
        }
        var locked = false;
        try
        {
            // The exchange claims the running flag; if another caller won the race in between,
            // this pass does nothing and leaves the flag to the winner.
            if (locked = Interlocked.Exchange(ref _running, 1) == 0)
            {
                var types = FilterFileTypes.ToArray();
                // A snapshot, because DeviceList can be replaced on the UI thread.
                var deviceCopy = DeviceList.ToArray();
                foreach (var device in deviceCopy)
                {
                    if (!device.IsChecked)
                    {
                        continue;
                    }

                    if (device.Disable)
                    {
                        continue;
                    }
                    _driveInfoChannel.TryAdd(device.DeviceNo, device);
                    DispatcherInvoke(() =>
                    {
                        device.Status = device.Disable ? device.Status : string.Empty;
                        device.LoadFileComplete = true;
                    });
                }

                var cacheDir = GetCacheDir();
                var files = GetDirectoryAllFiles(cacheDir, types);
                foreach (var cacheFile in files)
                {
                    var fileName = Path.GetFileName(cacheFile);
                    if (!File.Exists(cacheFile))
                    {
                        continue;
                    }

                    // Files recorded as uploaded get no row.
                    var status = LiteDbUtils.IsUpload(cacheFile);
                    if (status.UploadFile)
                    {
                        continue;
                    }

                    // Cache names start with the device number before the first '_';
                    // "A1_rec_003.wav" gives device A1. A file with no record is registered under
                    // that number.
                    var nameParts = Path.GetFileNameWithoutExtension(fileName).Split('_');
                    if (string.IsNullOrWhiteSpace(status.FileName))
                    {
                        LiteDbUtils.Add(cacheFile, nameParts.First());
                    }

                    DispatcherInvoke(() =>
                    {
                        // Rows are matched by file name, so a cache file already listed by a
                        // device read is not added twice.
                        if (FileInfoList.Any(t => t.FilenameIdentity == fileName)) return;
                        var dto = new DataGridItemDto
                        {
                            FilenameIdentity = fileName,
                            IsSelected = true,
                            CacheFilePath = cacheFile,
                            Extension = Path.GetExtension(fileName).ToLower(),
                            Status = StatusValueEnum.Wait,
                            StatusDesc = "已缓存",
                            IsUpload = false,
                            ProgressVisible = false,
                            DeviceNo = nameParts.First(),
                            Size = new FileInfo(cacheFile).Length.ToString(),
                            DeviceFilePath = status.FileName
                        };
                        FileInfoList.Add(dto);
                        if (LiteDbUtils.IsAutoUpload())
                        {
                            _uploadChannel.TryAdd(dto.CacheFilePath, DateTime.Now);
                        }
                    });
                }

                // Extension already holds a dotted extension such as ".wav", for which
                // Path.GetExtension returns the same text, so this keeps only rows of the allowed
                // types.
                FileInfoList = new ObservableCollection<DataGridItemDto>(FileInfoList
                    .Where(t => types.Contains(Path.GetExtension(t.Extension.ToLower()))).ToList());
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.ToString());
        }
        finally
        {
            // The flag is cleared only by the call that set it.
            if (locked) Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>
    /// Makes up to five attempts with throwing enabled, waiting 1, 2, 3 and 4 seconds between them,
    /// and rethrows the fifth failure. A cancellation caught inside UploadAsync does not throw, so
    /// it ends the loop like a success.
    /// </summary>
    internal async Task RetryUploadAsync(DataGridItemDto dataGridItemDto, CancellationToken cancellationToken)
    {
        _commonSettingsOptions.RefreshConfig();
        for (int i = 0; i < 5; i++)
        {
            try
            {
                await UploadAsync(dataGridItemDto, true, cancellationToken);
                break;
            }
            catch (Exception)
            {
                if (i < 4)
                {
                    await Task.Delay(1000 + i * 1000, cancellationToken); // 逐步增长时间
                }
                else
                {
                    throw;
                }
            }
        }
    }
    /// <summary>
    /// Uploads one cached file and records the result. The row is looked up again by cache path,
    /// and a missing row or missing file ends the call. A file not yet uploaded goes to the
    /// provider chosen by the UploadType setting, is recorded in LiteDbUtils and, except for ftp,
    /// is registered with the upload service. A file already uploaded only gets its log registered
    /// if that is missing. Failures are logged remotely and shown as waiting for retry, or rethrown
    /// when throwEx is set.
    /// </summary>
    private async Task UploadAsync(DataGridItemDto dataGridItemDto, bool throwEx = false,
        CancellationToken cancellationToken = default)
    {
        // Read before the try; its upload and log flags decide between uploading and only
        // registering the log.
        var uploadStatus = LiteDbUtils.IsUpload(dataGridItemDto.CacheFilePath, dataGridItemDto.DeviceNo);
        var isCanceled = false;
        try
        {
            // The list is read on the UI thread, which adds rows to it while a drive is read.
            DataGridItemDto file = null;
            DispatcherInvoke(() => file = FileInfoList.FirstOrDefault(t => t.CacheFilePath == dataGridItemDto.CacheFilePath));
            if (file == null)
            {
                _logger.LogWarning("文件在列表不存在:" + dataGridItemDto.CacheFilePath);
                return;
            }

            var fileInfo = new FileInfo(file.CacheFilePath);
            if (!fileInfo.Exists) return;
            if (!uploadStatus.UploadFile)
            {
                _logger.LogInformation("正在上传文件{file}", file.CacheFilePath);
                DispatcherInvoke(() =>
                {
                    file.ProgressVisible = true;
                    file.Status = StatusValueEnum.Uploading;
                    file.StatusDesc = "上传中";
                    file.Progress = 0;
                });
                // Enum.Parse throws on a setting that names no UploadTypeEnum member, and First
                // throws when no provider has that type. Both land in the general catch below.
                var uploadType =
                    (UploadTypeEnum)Enum.Parse(typeof(UploadTypeEnum), _commonSettingsOptions.UploadType);
                var provider = _uploadProviders.First(t => t.UploadType == uploadType);
                var fileUrl = await provider.UploadAsync(file, cancellationToken);

                // A cancelled upload returns before anything is recorded.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(fileUrl))
                {
                    // The URL is stored first, so if registering the log fails later, the file
                    // stays marked uploaded and a later call only registers the log.
                    LiteDbUtils.SetUploadCompleted(file.CacheFilePath, fileUrl);
                    _logger.LogInformation("文件 {file} 上传成功，{url}", file.CacheFilePath, fileUrl);
                    DispatcherInvoke(() =>
                    {
                        file.Status = StatusValueEnum.Completed;
                        file.IsUpload = true;
                        file.StatusDesc = "已上传";
                        file.Progress = 100;
                        file.UploadProgress = 100;
                    });
                    // ftp uploads are not registered with the upload service; with UploadDelete
                    // set, their cache file is deleted directly.
                    if (uploadType != UploadTypeEnum.ftp)
                    {
                        var result = await _uploadService.CreateUploadFileAsync(file.DeviceNo, fileInfo, fileUrl, true,
                            cancellationToken);
                        if (result && _commonSettingsOptions.UploadDelete && File.Exists(file.CacheFilePath))
                        {
                            _logger.LogInformation("开始自动删除文件: {file}", file.CacheFilePath);
                            File.Delete(file.CacheFilePath);
                            _logger.LogInformation("自动删除文件完成: {file}", file.CacheFilePath);
                        }
                    }
                    else
                    {
                        if (_commonSettingsOptions.UploadDelete && File.Exists(file.CacheFilePath))
                        {
                            _logger.LogInformation("开始自动删除文件: {file}", file.CacheFilePath);
                            File.Delete(file.CacheFilePath);
                            _logger.LogInformation("自动删除文件完成: {file}", file.CacheFilePath);
                        }
                    }
                }
                else
                {
                    DispatcherInvoke(() =>
                    {
                        file.Status = StatusValueEnum.Fail;
                        file.IsUpload = false;
                    });
                    // Without throwEx the failure is reported and left for the queue to retry.
                    // RetryUploadAsync sets throwEx so it can do the retrying itself.
                    if (!throwEx)
                    {
                        AppStartup.App.GetRequiredService<RemoteLogStore>().Writer.TryWrite(new ClientLogInput
                        {
                            DeviceNo = dataGridItemDto.DeviceNo,
                            Message = "fileUrl 为空！" + file.CacheFilePath
                        });
                        DispatcherInvoke(() => { dataGridItemDto.StatusDesc = "待重试"; });
                    }
                    else
                    {
                        // The retry loop retries only what throws.
                        throw new InvalidOperationException("fileUrl 为空！" + file.CacheFilePath);
                    }
                }
            }
            else
            {
                // Already uploaded: the row is shown as done, and the log is registered if
                // LiteDbUtils has none for the file.
                DispatcherInvoke(() =>
                {
                    file.StatusDesc = "已上传";
                    file.Progress = 100;
                    file.Status = StatusValueEnum.Completed;
                    file.IsUpload = true;
                });
                if (!uploadStatus.UploadLog)
                {
                    var result = await _uploadService.CreateUploadFileAsync(file.DeviceNo, fileInfo, uploadStatus.FileUrl,
                        true, cancellationToken);
                    if (result && _commonSettingsOptions.UploadDelete && File.Exists(file.CacheFilePath))
                    {
                        _logger.LogInformation("开始自动删除文件: {file}", file.CacheFilePath);
                        File.Delete(file.CacheFilePath);
                        _logger.LogInformation("自动删除文件完成: {file}", file.CacheFilePath);
                    }
                }
            }
        }
        catch (TaskCanceledException ex)
        {
            // Cancellation only logs; isCanceled keeps the file in the queue.
            _logger.LogWarning("已取消上传任务:" + ex.Message);
            isCanceled = true;
        }
        catch (Exception ex)
        {
            _logger.LogError($"上传异常:{ex}");
            isCanceled = true;
            // The failure is also reported to the upload service before the checks below.
            await _uploadService.CreateUploadFileLogAsync(dataGridItemDto.DeviceNo,
                new FileInfo(dataGridItemDto.CacheFilePath), dataGridItemDto.CacheFilePath, "Error", ex.Message,
                cancellationToken);

            // A "(404)" in the error message clears the stored renewal URL for this file.
            if (ex.Message.Contains("(404)"))
            {
                //续期上传链接
                LiteDbUtils.SetRenewalUrl(dataGridItemDto.CacheFilePath, string.Empty);
            }

            if (!throwEx)
            {
                AppStartup.App.GetRequiredService<RemoteLogStore>().Writer.TryWrite(new ClientLogInput
                {
                    DeviceNo = dataGridItemDto.DeviceNo,
                    Message = $"上传失败！{ex}"
                });
                DispatcherInvoke(() => { dataGridItemDto.StatusDesc = "待重试"; });
            }

            if (throwEx)
            {
                throw;
            }
        }
        finally
        {
            // A file leaves the upload queue only when this call neither failed nor was cancelled
            // and the passed row is marked uploaded. HandleUploadChannel passes the list row
            // itself, so the flag checked is the one set above.
            if (!isCanceled && dataGridItemDto.IsUpload)
                _uploadChannel.TryRemove(dataGridItemDto.CacheFilePath, out _);
        }
    }


    /// <summary>
    /// 上传通道处理
    /// </summary>
    private async Task HandleUploadChannel()
    {
        // Every second, while the upload queue has entries, uploads them device by device. A pass
        // stops when the upload token is cancelled or AutoUpload is off, so entries queued by hand
        // wait until AutoUpload is on. Devices still being read are skipped, and within a device
        // files go in order of the last '_' part of their name. Entries stay queued until
        // UploadAsync removes them, so failed files come back on each pass.
        while (!_mainCancellationTokenSource.IsCancellationRequested)
        {
            if (_uploadChannel.Keys.Count > 0)
            {
                EnableTypeFilter = false;
                // "A1_rec_003.wav" falls in group A1 and sorts by "003".
                var deviceGroups = _uploadChannel.Keys
                    .GroupBy(t => Path.GetFileNameWithoutExtension(t).Split('_').First()).ToList();
                _commonSettingsOptions.RefreshConfig();
                foreach (var deviceGroup in deviceGroups)
                {
                    if (CancellationTokenSource?.IsCancellationRequested ?? false)
                    {
                        break;
                    }

                    if (!this._commonSettingsOptions.AutoUpload)
                    {
                        break;
                    }

                    var device = this.DeviceList.FirstOrDefault(t => t.DeviceNo == deviceGroup.Key);
                    // Only a listed device that is still being read is skipped; files of a device
                    // no longer listed are uploaded.
                    if (device is { LoadFileComplete: false })
                    {
                        this._logger.LogDebug("当前设备文件正在读取中{0}...暂时跳过", device.DeviceNo);
                        continue;
                    }

                    IOrderedEnumerable<string> paths = deviceGroup.OrderBy(t => Path.GetFileNameWithoutExtension(t).Split('_').Last());

                    foreach (var path in paths)
                    {
                        DataGridItemDto item = null;
                        // DispatcherInvoke waits for the UI thread, so item is set before the null
                        // check.
                        DispatcherInvoke(() => item = FileInfoList.FirstOrDefault(t => t.CacheFilePath == path));
                        if (item == null)
                        {
                            continue;
                        }

                        // Files that are fully uploaded and logged are skipped but stay in the
                        // queue.
                        var uploadStatus = LiteDbUtils.IsUpload(item.CacheFilePath, item.DeviceNo);
                        if (uploadStatus.UploadFile && uploadStatus.UploadLog)
                        {
                            continue;
                        }

                        // Uploads run one at a time; a null upload token source passes a token
                        // that never cancels.
                        await UploadAsync(item, false, CancellationTokenSource?.Token ?? default).ConfigureAwait(false);
                    }
                }

                EnableTypeFilter = true;
            }

            // On Dispose this Delay throws, which ends the loop.
            await Task.Delay(1000, _mainCancellationTokenSource.Token);
        }
    }
    /// <summary>
    /// Queues a cache path for upload; a path already queued keeps its first timestamp.
    /// </summary>
    internal void UploadChannelWriterWrite(string cacheFilePath)
    {
        _uploadChannel.TryAdd(cacheFilePath, DateTime.Now);
    }

    /// <summary>
    /// 手动写入 上传到队列
    /// </summary>
    public Task WriteToUploadQueueAsync()
    {
        // Registers each listed row's cache path with LiteDbUtils and queues every one not yet
        // uploaded. All work is synchronous, and the returned task is already complete.
        var fileInfos = FileInfoList.ToArray();
        foreach (var file in fileInfos)
        {
            var identity = LiteDbUtils.Add(file.CacheFilePath, file.DeviceNo);
            var uploadStatus = LiteDbUtils.IsUpload(identity);
            if (!uploadStatus.UploadFile)
            {
                _uploadChannel.TryAdd(file.CacheFilePath, DateTime.Now);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the action inline on the UI thread; otherwise it blocks until the dispatcher has run
    /// it, so state set inside is visible to the caller on return.
    /// </summary>
    private static void DispatcherInvoke(Action action)
    {
        if (App.Current.Dispatcher.CheckAccess())
        {
            action();
        }
        else App.Current.Dispatcher.Invoke(action);
    }

    /// <summary>
    /// Returns every non-empty file of the given types under path and its subfolders, or an empty
    /// array when path does not exist. Types are compared with the lower-cased extension. Files are
    /// ordered by the last '_' part of their name as text, so "x_2" comes before "x_3", and a name
    /// without '_' sorts by the whole name.
    /// </summary>
    internal static string[] GetDirectoryAllFiles(string path, params string[] filterTypes)
    {
        if (!Directory.Exists(path))
        {
            return Array.Empty<string>();
        }

        var files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);
        var newFiles = files.Where(x => filterTypes.Contains(Path.GetExtension(x).ToLower()));
        files = newFiles.Select(t => new FileInfo(t)).Where(t => t.Exists && t.Length > 0).OrderBy(t =>
            Path.GetFileNameWithoutExtension(t.Name).Split('_').Last()).Select(t => t.FullName).ToArray();
        return files;
    }

    /// <summary>
    /// Makes sure the cache folder exists and is hidden, then deletes every file in it, at any
    /// depth, that LiteDbUtils records as uploaded. Attributes are reset to Normal first, so hidden
    /// or read-only files can be deleted.
    /// </summary>
    private static void InitDirectory(string basePath)
    {
        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
            File.SetAttributes(basePath, File.GetAttributes(basePath) | FileAttributes.Hidden);
        }

        // Assigning Attributes on a DirectoryInfo writes them to the folder, so this runs on every
        // call, not only on creation.
        var directoryInfo = new DirectoryInfo(basePath)
        {
            Attributes = FileAttributes.Hidden | FileAttributes.Directory | FileAttributes.Normal
        };
        var files = directoryInfo.GetFiles("*.*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            var uploadStatus = LiteDbUtils.IsUpload(file.FullName);
            if (uploadStatus.UploadFile)
            {
                File.SetAttributes(file.FullName, FileAttributes.Normal);
                File.Delete(file.FullName);
            }
        }
    }
    /// <summary>
    /// Cancels the main token, so every loop ends at its next check or Delay, then disposes the
    /// tasks and the upload token source. Any exception from disposing is ignored.
    /// </summary>
    public void Dispose()
    {
        _mainCancellationTokenSource.Cancel();
        try
        {
            _uploadTask?.Dispose();
            _scanFileTask?.Dispose();
            CancellationTokenSource?.Dispose();
        }
        catch
        {
        }
    }
}
