#pragma warning disable 1591

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using HandyControl.Controls;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.ViewModel;

namespace Evmevik.Application.UploadBadgeOffline.Views {
    public partial class SettingsView : System.Windows.Controls.UserControl {
        private readonly CommonSettingsOptions _commonSettingsOptions;
        private readonly System.Timers.Timer _timer;

        
        public SettingsView()
        {
            this.InitializeComponent();

            _timer = new System.Timers.Timer();
            _timer.Elapsed += Timer_Elapsed;
            _timer.Interval = 1000; // 1秒更新一次
            
            _commonSettingsOptions = AppStartup.App.GetRequiredService<CommonSettingsOptions>();
            //加载配置
            _commonSettingsOptions.RefreshConfig(5000);
            
            this.DataContext = _commonSettingsOptions;
            
            FtpPass.Password = _commonSettingsOptions.FtpConfig.FtpPass;
            AccessKeySecret.Password = _commonSettingsOptions.OssConfig.AccessKeySecret;
            
            Initialize();
        }
        
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.TimeTextDisplay.Text = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            });
        }

        private void Initialize()
        {
            var type = (UploadTypeEnum)Enum.Parse(typeof(UploadTypeEnum), _commonSettingsOptions.UploadType);

            this.HttpUpload.IsChecked = type == UploadTypeEnum.http;
            this.OssUpload.IsChecked = type == UploadTypeEnum.oss;
            this.FtpUpload.IsChecked = type == UploadTypeEnum.ftp;
          
            this.TipsText.Visibility = _commonSettingsOptions.ConfigOrigin == ConfigOriginEnum.Server
                ? Visibility.Visible
                : Visibility.Collapsed;
            // 启动定时器
            _timer.Start();
            
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        private void SaveConfig()
        {
            
            if (_commonSettingsOptions != null
                && _commonSettingsOptions.ConfigOrigin == ConfigOriginEnum.Local)
            {
                var uploadType = (UploadTypeEnum)Enum.Parse(typeof(UploadTypeEnum), _commonSettingsOptions.UploadType);
                _commonSettingsOptions.FtpConfig.FtpPass = FtpPass.Password;
                _commonSettingsOptions.OssConfig.AccessKeySecret = AccessKeySecret.Password;
                LiteDbUtils.SetAutoUpload(_commonSettingsOptions.AutoUpload);
                LiteDbUtils.SetUploadType(uploadType);
                LiteDbUtils.SetUploadCompletedDelete(_commonSettingsOptions.UploadDelete);
                
                switch (uploadType)
                {
                    case UploadTypeEnum.oss:
                        LiteDbUtils
                            .SaveOssUploadConfig(_commonSettingsOptions.OssConfig.AccessKeyId,
                                _commonSettingsOptions.OssConfig.AccessKeySecret,
                                _commonSettingsOptions.OssConfig.OssEndpoint,
                                _commonSettingsOptions.OssConfig.OssBucketName);
                        break;
                    case UploadTypeEnum.http:
                        LiteDbUtils.SaveHttpUploadConfig(_commonSettingsOptions.HttpConfig.UploadEndpoint);
                        break;
                    case UploadTypeEnum.ftp:
                        LiteDbUtils.SaveFtpUploadConfig(_commonSettingsOptions.FtpConfig.FtpHost
                            ,_commonSettingsOptions.FtpConfig.FtpPort
                            ,_commonSettingsOptions.FtpConfig.FtpUser
                            ,_commonSettingsOptions.FtpConfig.FtpPass
                            ,_commonSettingsOptions.FtpConfig.FtpDir
                            ,_commonSettingsOptions.FtpConfig.FtpEncryption
                            ,_commonSettingsOptions.FtpConfig.UploadRateLinmt
                            );
                        break;
                }
            }
        }

        /// <summary>
        /// 根据手动修改的 - 换显示样式
        /// </summary>
        private void ChangeFormItem()
        {
            if (_commonSettingsOptions == null)
            {
                return;
            }
            var type = (UploadTypeEnum)Enum.Parse(typeof(UploadTypeEnum), _commonSettingsOptions.UploadType);
            this.HttpUploadEndpoint.Visibility = type == UploadTypeEnum.http ? Visibility.Visible
                : Visibility.Collapsed;
            
            this.OssEndpoint.Visibility = type == UploadTypeEnum.oss ? Visibility.Visible : Visibility.Collapsed;
            
            this.OssBucketName.Visibility = type == UploadTypeEnum.oss ? Visibility.Visible : Visibility.Collapsed;
            
            this.AccessKeyId.Visibility = type == UploadTypeEnum.oss ? Visibility.Visible : Visibility.Collapsed;
            
            this.AccessKeySecret.Visibility = type == UploadTypeEnum.oss ? Visibility.Visible : Visibility.Collapsed;
            
            this.FtpHost.Visibility = type == UploadTypeEnum.ftp
                ? Visibility.Visible
                : Visibility.Collapsed;
            
            this.FtpPort.Visibility = type == UploadTypeEnum.ftp
                ? Visibility.Visible
                : Visibility.Collapsed;
            
            this.FtpUser.Visibility = type == UploadTypeEnum.ftp
                ? Visibility.Visible
                : Visibility.Collapsed;
            
            this.FtpPass.Visibility = type == UploadTypeEnum.ftp
                ? Visibility.Visible
                : Visibility.Collapsed;
            
            this.FtpDir.Visibility = type == UploadTypeEnum.ftp
                ? Visibility.Visible
                : Visibility.Collapsed;
            
            this.FtpEncryption.Visibility = type == UploadTypeEnum.ftp
                ? Visibility.Visible
                : Visibility.Collapsed;
            
            this.FtpRateLimit.Visibility = type == UploadTypeEnum.ftp
                ? Visibility.Visible
                : Visibility.Collapsed;
            
            UpdateButton.Visibility = _commonSettingsOptions.UiConfig.HiddenUpdate ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// 初始化方法
        /// </summary>
        private void EditConfigView_OnLoaded()
        {
            if (_commonSettingsOptions != null)
            {
                var type = (UploadTypeEnum)Enum.Parse(typeof(UploadTypeEnum), _commonSettingsOptions.UploadType);

                switch (type)
                {
                    case UploadTypeEnum.oss:
                        this.HttpUpload.IsChecked = false;
                        this.OssUpload.IsChecked = true;
                        this.FtpUpload.IsChecked = false;
                        this.Dispatcher.Invoke(this.ChangeFormItem);
                        break;
                    case UploadTypeEnum.http:
                        this.HttpUpload.IsChecked = true;
                        this.OssUpload.IsChecked = false;
                        this.FtpUpload.IsChecked = false;
                        this.Dispatcher.Invoke(this.ChangeFormItem);
                        break;
                    case UploadTypeEnum.ftp:
                        this.HttpUpload.IsChecked = false;
                        this.OssUpload.IsChecked = false;
                        this.FtpUpload.IsChecked = true;
                        this.Dispatcher.Invoke(this.ChangeFormItem);
                        break;
                }
            }
        }

        /// <summary>
        /// 上传工具切换
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OssUpload_OnChecked(object sender, RoutedEventArgs e)
        {
            if (_commonSettingsOptions == null)
            {
                return;
            }
            
            if (OssUpload.IsChecked == true)
            {
                LiteDbUtils.SaveUploadType(UploadTypeEnum.oss);
                _commonSettingsOptions.UploadType = UploadTypeEnum.oss.ToString();
                EditConfigView_OnLoaded();
            }

            if (HttpUpload.IsChecked == true)
            {
                LiteDbUtils.SaveUploadType(UploadTypeEnum.http);
                _commonSettingsOptions.UploadType = UploadTypeEnum.http.ToString();
                EditConfigView_OnLoaded();
            }
            if (FtpUpload.IsChecked == true)
            {
                LiteDbUtils.SaveUploadType(UploadTypeEnum.ftp);
                _commonSettingsOptions.UploadType = UploadTypeEnum.ftp.ToString();
                EditConfigView_OnLoaded();
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            SaveConfig();

            if (_commonSettingsOptions == null)
            {
                return;
            }

            if (_commonSettingsOptions.AutoUpload)
            {
                //启动后台上传任务
                var mainModel = AppStartup.App.GetRequiredService<MainWindowModel>();
                mainModel.StartAutoUpload();
            }
        }
        
        private void btnReStart_Click(object sender, RoutedEventArgs e)
        {
            var upgradeModel = AppStartup.App.GetRequiredService<UpgradeViewModel>();
            
            upgradeModel.RestartApplication(true);
        }

        private void CheckUpdate(object sender, RoutedEventArgs e)
        {
            var upgradeModel = AppStartup.App.GetRequiredService<UpgradeViewModel>();
            
            upgradeModel.CheckUpdate()
                .ContinueWith(t =>
                {
                   if (t.Result)
                   {
                       //打开升级窗口
                       App.Current.Dispatcher.Invoke(() =>
                       {
                           var upgradeView = new UpgradeView();
                           var dialog = Dialog.Show(upgradeView, "");
                           upgradeView.CloseViewEvent += () =>
                           {
                               dialog.Close();
                           };
                       });
                   }
                   else
                   {
                       HandyControl.Controls.MessageBox.Show("当前已是最新版本");
                   }
                })
                .ConfigureAwait(false);
        }

        private void SetTimeClick(object sender, RoutedEventArgs e)
        {
            Task.Run(async () =>
            {
                var currentTime = await NtpTime.GetNetworkTimeAsync(_commonSettingsOptions.NtpServer);
                var model = AppStartup.App.GetRequiredService<MainWindowModel>();
                foreach (var portInfo in model._serialPortList.Values)
                {
                    if (portInfo.SerialPort == null)
                    {
                        continue;
                    }

                    try
                    {
                        if (!portInfo.SerialPort.IsOpen)
                        {
                            portInfo.SerialPort.Open();
                        }
        
                        portInfo.SerialPort.Write($"AT+STIME={currentTime.ToString("yyyyMMddHHmmss")}");
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("设置工牌时间失败：{msg}",ex.Message);
                    }
                }
                
            });
        }

        #region 全角限制

        private void FtpRateLimit_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]+$");
        }

        private void FtpRateLimit_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.V && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                e.Handled = true;
            }
        }

        #endregion
    }
}

#pragma warning restore 1591
