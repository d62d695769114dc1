#pragma warning disable 1591

using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Evmevik.Application.UploadBadgeOffline.ViewModel;

namespace Evmevik.Application.UploadBadgeOffline.Views {
    public partial class UpgradeView : System.Windows.Controls.UserControl {

        public UpgradeView()
        {
            this.InitializeComponent();

            var viewModel = AppStartup.App.GetRequiredService<UpgradeViewModel>();
            viewModel.FileOverrideCompletedEvent += () =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    DownloadButton.Visibility = Visibility.Hidden;
                    RestartButton.Visibility = Visibility.Visible;
                });
            };
            this.DataContext = viewModel;
        }
        
        private async void DownloadUpdate(object sender, RoutedEventArgs e)
        {
            this.ProgressBar.Visibility = Visibility.Visible;
            var viewModel = this.DataContext as UpgradeViewModel;
            // A failed download hides the progress and says so; the button stays for another try.
            if (viewModel != null && !await viewModel.DownloadUpdateAsync())
            {
                this.ProgressBar.Visibility = Visibility.Collapsed;
                HandyControl.Controls.MessageBox.Show("下载更新失败，请重试");
            }
        }

        public event Action CloseViewEvent;
        
        private void JumpOver(object sender, RoutedEventArgs e)
        {
            CloseViewEvent?.Invoke();
        }

        /// <summary>
        /// 升级结束后重启应用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RestartButton_OnClick(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as UpgradeViewModel;
            viewModel?.RestartApplication(true);
        }
    }
}

#pragma warning restore 1591
