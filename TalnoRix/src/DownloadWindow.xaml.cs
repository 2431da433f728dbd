/*
 * Fetches, downloads and installs the chosen product versions, showing progress in a fixed-width
 * bar. On load, DownloadFiles awaits Apply, which on a worker thread fills
 * Program._allInstallInfos (unless the user-defined path skips that), drops related products that
 * need no update and, for an online install, requests download URLs. Offline installs then go
 * straight to InstallVersions; online ones start InstallProcess.DownloadFiles with
 * DownloadProgress as the callback, which installs once the byte count reaches the total.
 * DialogResult becomes true only after a successful install, and WindowClosing asks for
 * confirmation in every other case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace TalnoRix
{
    /// <summary>
    /// DownloadWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DownloadWindow : Window
    {

        const int ProgressWidth = 700;

        public DownloadWindow()
        {
            InitializeComponent();
            // The border gets the same width the progress rectangle is scaled against, so a
            // finished download fills it exactly.
            this.rectProcessBorder.Width = DownloadWindow.ProgressWidth;
        }

        private void windowLoaded(object sender, RoutedEventArgs e)
        {
            this.introduceImg.Source = new BitmapImage(new Uri(@"../Image/zkIntroduce.png", UriKind.Relative));

            if (Program._bOfflineInstall)
            {
                this.downStatus.Text = "正在安装...";
            }

            DownloadFiles();
        }

        async Task<bool> Apply()
        {
            return await Task.Run( () =>
            { 
                if (!Program._bUserDefineInstall)
                {
                    bool bContainRelatedProducts = true;
                    // Related products are only requested for product id 1, and then only when
                    // Program._bContainOtherProduct is set.
                    if (Program._mainInstallProductId == 1)
                    {
                        bContainRelatedProducts = Program._bContainOtherProduct;
                    }
                    else 
                    {
                        bContainRelatedProducts = false; //仅更新工具时，不需要比较关联产品
                    }

                    // Fails when the request fails, returns no products, or leaves out the main
                    // product.
                    if (!InstallProcess.PreparAllInfos(Program._mainInstallProductId, Program._requestVersion, bContainRelatedProducts, Program._allInstallInfos)
                        || Program._allInstallInfos.Count < 1 || !Program._allInstallInfos.ContainsKey(Program._mainInstallProductId))
                    {
                        MessageBox.Show( "向服务器请求版本出错");
                        return false;
                    }
                }


                if (Program._bContainOtherProduct)
                {
                    // Keys are collected here and removed after the loop, because removing from a
                    // Dictionary while enumerating its Keys throws.
                    List<int> delList = new List<int>();
                    foreach (int key in Program._allInstallInfos.Keys)
                    {
                        if (key == Program._mainInstallProductId)
                        {
                            continue;
                        }

                        // A related product is dropped only when every old install still has its
                        // root directory and entry DLL and the offered version does not compare
                        // above the newest old one; e.g. old 1.2 and 1.5 with 1.5 offered is
                        // dropped, while one missing entry DLL keeps it.
                        bool hasNotFoundOldDll = false;
                        string maxOldVersion = "";
                        foreach (OldVersionInfo iter in Program._allInstallInfos[key].Item2)
                        {
                            if ((!System.IO.Directory.Exists(iter._rootPath)) || (!System.IO.File.Exists(iter._entryDllPath)))
                            {
                                hasNotFoundOldDll = true;
                                break;
                            }

                            // Old versions are compared part by part, starting from an empty
                            // string that any name exceeds.
                            if (InstallProcess.CompareVersion(iter._versionName, maxOldVersion) > 0)
                            {
                                maxOldVersion = iter._versionName;
                            }

                        }

                        if (!hasNotFoundOldDll && InstallProcess.CompareVersion(Program._allInstallInfos[key].Item1._versionName, maxOldVersion) <= 0)
                        {
                            delList.Add(key);
                        }
                    }


                    foreach (var key in delList)
                    {
                        Program._allInstallInfos.Remove(key);
                    }
                }


                if (!Program._bOfflineInstall) 
                {
                    // Download URLs are requested only online; afterwards the main product must
                    // still be in the dictionary.
                    InstallProcess.ApplyDownloadUrl(Program._allInstallInfos);


                    if (Program._allInstallInfos.Count < 1 || !Program._allInstallInfos.ContainsKey(Program._mainInstallProductId))
                    {

                        MessageBox.Show("向服务器请求下载地址出错");
                        return false;
                    }
                }

                return true;

            });

        }


        public async  void DownloadFiles()
        {

            DebugLog.WriteDebugLog("申请最新版本，下载地址");
            var bOk = await Apply();
            if (!bOk)
            {
                return;
            }

            // Offline, nothing is downloaded: the files are installed as soon as Apply succeeds.
            if (Program._bOfflineInstall)
            {
                bool bInstallOk = InstallProcess.InstallVersions(Program._destPathDic, Program._allInstallInfos, true);
                if (!bInstallOk)
                {
                    MessageBox.Show("安装失败");
                    this.Close();
                }
                else
                {
                    this.DialogResult = true;
                    this.Close();
                }
            }
            else
            {
                InstallProcess.DownloadFiles(Program.GetNewVersionInfos(), this.DownloadProgress);
            }
        }


        public void DownloadProgress(Int64 downloadSize, Int64 downloadTotalSize)
        {
            // E.g. 350 of 1000 bytes gives per 0.35, a bar width of 245 and 35% in the status
            // text; the int cast drops the fraction.
            double per = (double)downloadSize / downloadTotalSize;
            double realWidth=  DownloadWindow.ProgressWidth * per;
            this.rectProcess.Width= realWidth;

            int showPer = (int)(per*100);
            this.downStatus.Text = "正在下载：" + showPer.ToString() + "%";

            // Installation starts only when downloaded and total bytes are exactly equal, so the
            // final callback must report the full total.
            if (downloadSize == downloadTotalSize)
            {
                DebugLog.WriteDebugLog("下载完成,正在安装");
                this.downStatus.Text = "下载完成,正在安装";

                bool bInstallOk = InstallProcess.InstallVersions(Program._destPathDic, Program._allInstallInfos, true);
                if (!bInstallOk)
                {
                    System.Windows.MessageBox.Show("安装失败");
                    this.Close();
                    return;
                }

                this.DialogResult = true;
               
                this.Close();
            }
        }

        private void  WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The expression is true when DialogResult is null or false, so only a close after a
            // successful install skips the question; any answer other than OK cancels the close.
            if (!this.DialogResult ?? true)
            {
                MessageBoxResult result = MessageBox.Show("正在下载，确定要关闭？", "提示", MessageBoxButton.OKCancel);
                if(result!=MessageBoxResult.OK)
                {
                    e.Cancel = true;
                }
            }
        }
    }
}
