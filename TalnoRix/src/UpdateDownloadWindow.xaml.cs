/*
 * Shows download progress for the new versions and installs them when the download finishes.
 * Window_Loaded hands Program.GetNewVersionInfos() and DownloadProgress to
 * InstallProcess.DownloadFiles. Each progress report resizes a bar against the fixed border width
 * and updates a percentage text. When the downloaded size equals the total, it stops product
 * processes, calls InstallVersions into Program._destPathDic and closes with DialogResult true on
 * success. Closing while DialogResult is false asks for confirmation first.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalnoRix
{
    /// <summary>
    /// UpdateDownloadWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateDownloadWindow : Window
    {
        private const int ProgressWidth = 400;

        public UpdateDownloadWindow()
        {
            InitializeComponent();
            // The border and the full bar share this constant, so a complete download fills the
            // border exactly.
            rectProcessBorder.Width = ProgressWidth;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {  
            // DownloadProgress updates WPF controls directly, so DownloadFiles must invoke it on
            // the UI thread.
            InstallProcess.DownloadFiles(Program.GetNewVersionInfos(), DownloadProgress);
        }

        //下载进度显示回调函数
        public void DownloadProgress(long downloadSize, long downloadTotalSize)
        {
            // Example: 30 of 120 bytes gives 0.25, which is a bar 100 wide and the text 25/100.
            double fThisDownloadRate = (double)downloadSize / downloadTotalSize;
            //当前进度条的长度
            double fProcessWidth = ProgressWidth * fThisDownloadRate;
            rectProcess.Width = fProcessWidth;

            // The cast truncates, so a rate of 99.9% shows 99 until the sizes are equal.
            int iDownloadRate = (int)(fThisDownloadRate * 100);
            downStatus.Text = "正在下载：" + iDownloadRate.ToString() + "/100";
            // Only an exact match starts the install, so the callback must report downloadSize
            // equal to downloadTotalSize at the end.
            if (downloadSize == downloadTotalSize)
            {
                downStatus.Text = "下载完成,正在安装";
                //先停止建模大师
                foreach(int key in Program._allInstallInfos.Keys)
                {
                    InstallProcess.TryStopBuildMasterProcess(key);
                }
                //停止族库大师
                InstallProcess.TryStopHwExploerProcess();
                bool bResult = InstallProcess.InstallVersions(Program._destPathDic, Program._allInstallInfos, false);
                if (!bResult)
                {
                    MessageBox.Show("安装失败");
                    this.Close();
                    return;
                }
                else
                {
                    DialogResult = true;
                    this.Close();
                }
            }

        }

        

        /// <summary>
        /// Setting DialogResult to false closes the window, which runs windowClosing and its
        /// confirmation prompt.
        /// </summary>
        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void windowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //取消下载时弹出确认框
            if (this.DialogResult == false)
            {
                MessageBoxResult result=MessageBox.Show("确定要取消下载？","提示",MessageBoxButton.OKCancel);
                // Any answer but OK sets e.Cancel, which keeps the window open and the download
                // going.
                if(result!=MessageBoxResult.OK)
                {
                    e.Cancel = true;
                }

            }
        }
    }
}
