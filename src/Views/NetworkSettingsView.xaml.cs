/*
 * Settings view that lists nearby Wi-Fi networks through NetworkSettingsViewModel and writes a
 * chosen network to every serial port. The configure button sends a fixed sequence of text
 * commands to each COM port in turn, on a background thread. Replies arrive through the port's
 * DataReceived handler, which puts them in a shared queue that SendCommand polls. Errors are
 * collected per port and shown in one message box after all ports are done. Field validation and
 * the _configuring flag decide when the configure button is enabled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using SimpleWifi;

namespace Evmevik.Application.UploadBadgeOffline.Views;

public partial class NetworkSettingsView : UserControl
{
    /// <summary>
    /// Shared by every port this view opens. SendCommand empties it before each command, so only
    /// text arriving after that command is read as its reply.
    /// </summary>
    private readonly ConcurrentQueue<string> _concurrentQueue = new();

    /// <summary>
    /// Set while a configuration runs, so editing a field does not enable a second run.
    /// </summary>
    private bool _configuring;

    public NetworkSettingsView()
    {
        InitializeComponent();
        var viewModel = new NetworkSettingsViewModel();
        DataContext = viewModel;

        // The Wi-Fi list is loaded again every time the control raises Loaded.
        Loaded += async (s, e) => await viewModel.LoadWifiListAsync();
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        var mainWindowModel = AppStartup.App.GetRequiredService<MainWindowModel>();
        // Closes the settings panel through the MainWindowModel held by the application's service
        // provider.
        mainWindowModel.OpenSettings = false;
    }

    private SerialPort CreateSerialPort(string name)
    {
        var port = new SerialPort();
        // The handler is attached before the port is opened. Settings are 115200 baud, 8 data
        // bits, no parity and one stop bit.
        port.DataReceived += Port_OnDataReceived;
        port.PortName = name;
        port.BaudRate = 115200;
        port.DataBits = 8;
        port.StopBits = StopBits.One;
        port.Parity = Parity.None;
        return port;
    }

    /// <summary>
    /// Sends one line and waits for the first reply, checking the queue every 50 ms until the
    /// timeout. The command succeeds only when that reply contains OK in any letter case. No reply
    /// throws TimeoutException, and any other reply throws InvalidOperationException. Since the
    /// handler waits 2 seconds before reading, of the default 3000 ms about 1 second remains once a
    /// reply's first bytes have arrived.
    /// </summary>
    private void SendCommand(SerialPort serialPort, string command, int timeoutMilliseconds = 3000)
    {
        if (serialPort == null || !serialPort.IsOpen)
            throw new InvalidOperationException("串口未打开或为空");

        // 清空队列中的历史响应
        while (_concurrentQueue.TryDequeue(out _))
        {
        }

        serialPort.WriteLine(command); // 发送指令
        var stopwatch = Stopwatch.StartNew();
        string response = null;

        try
        {
            while (stopwatch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                if (_concurrentQueue.TryDequeue(out response))
                {
                    break;
                }

                Thread.Sleep(50);
            }

            if (response == null)
            {
                throw new TimeoutException($"指令 '{command}' 超时（超过 {timeoutMilliseconds} 毫秒未收到响应）");
            }

            if (!response.ToUpper().Contains("OK"))
            {
                throw new InvalidOperationException($"指令 '{command}' 收到非预期响应: {response}");
            }
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    private List<string> ConfigureSerialPorts(string account, string password)
    {
        var portNames = SerialPort.GetPortNames();
        var errorLogs = new List<string>();

        if (portNames.Length == 0)
        {
            errorLogs.Add("未检测到串口");
            return errorLogs;
        }

        // Each port runs the whole sequence: set sys_mode 0, reboot, set the SSID and password,
        // set sys_mode 1, reboot. The first failing command stops that port with one error entry,
        // and the loop moves on to the next port.
        foreach (var portName in portNames)
        {
            using (var serialPort = CreateSerialPort(portName))
            {
                try
                {
                    serialPort.Open();
                    SendCommand(serialPort, "factory set sys_mode 0");
                    SendCommand(serialPort, "reboot", 3000);
                    // The account and password are placed into the command text exactly as typed.
                    SendCommand(serialPort, $"factory set sta ssid {account}");
                    SendCommand(serialPort, $"factory set sta psk {password}");
                    SendCommand(serialPort, "factory set sys_mode 1");
                    SendCommand(serialPort, "reboot", 3000);
                }
                catch (Exception ex)
                {
                    errorLogs.Add($"串口 {portName} 操作失败: {ex.Message}");
                }
                finally
                {
                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }
                }
            }
        }

        // An empty list means every port accepted every command.
        return errorLogs;
    }

    private void Port_OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Waits before reading so that a reply arriving in pieces is read as one string. This runs
        // on the port's event thread, not the UI thread.
        Thread.Sleep(2000);
        if (!(sender is SerialPort port)) return;
        var length = port.BytesToRead;
        // An earlier event of the same reply has read it all.
        if (length == 0) return;
        var buffer = new byte[length];
        port.Read(buffer, 0, length);

        var str = Encoding.UTF8.GetString(buffer);
        _concurrentQueue.Enqueue(str);
    }

    private void ButtonConfigNet_OnClick(object sender, RoutedEventArgs e)
    {
        _configuring = true;
        ButtonConfigNet.IsEnabled = false;
        ButtonConfigNet.Content = "配网中";
        var account = WifiNameTextBox.Text;
        var password = WifiPasswordBox.Password;
        // Runs off the UI thread because each command can wait up to 3 seconds. Controls are
        // touched only inside Dispatcher.Invoke.
        Task.Run(() =>
        {
            var errorLogs = ConfigureSerialPorts(account, password);

            Dispatcher.Invoke(() =>
            {
                _configuring = false;
                ButtonConfigNet.IsEnabled = true;
                ButtonConfigNet.Content = "一键配网";
                // 显示结果
                if (errorLogs.Count > 0)
                {
                    var message = string.Join("\n", errorLogs);
                    MessageBox.Show(message, "操作异常", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show("所有指令成功执行", "操作成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });
        });
    }

    private void WifiListBox_OnSelected(object sender, RoutedEventArgs e)
    {
        if ((sender as ListBox)?.SelectedItem is not string sel) return;
        WifiNameTextBox.Text = sel;
    }

    private void ButtonRefresh_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not NetworkSettingsViewModel vm) return;
        // 清空ListBox中的项
        vm.WifiList.Clear();

        try
        {
            // Waits for the reload on the UI thread so that its exception can be caught and shown
            // here.
            vm.LoadWifiListAsync().GetAwaiter().GetResult();
            // 重新加载Wi-Fi列表
        }
        catch (Exception ex)
        {
            MessageBox.Show("刷新失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    #region 校验

    private void WifiNameTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateForm();
    }

    private void WifiPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        ValidateForm();
    }

    private void ValidateForm()
    {
        var validAccount = WifiNameTextBox.Text.Length >= 1;
        // The name needs at least 1 character and the password at least 8.
        var validPassword = WifiPasswordBox.Password.Length >= 8;

        AccountErrorTextBlock.Visibility = validAccount ? Visibility.Collapsed : Visibility.Visible;
        PasswordErrorTextBlock.Visibility = validPassword ? Visibility.Collapsed : Visibility.Visible;
        // Stays disabled while a configuration runs, whatever the fields hold.
        ButtonConfigNet.IsEnabled = validAccount && validPassword && !_configuring;
    }

    #endregion
}
