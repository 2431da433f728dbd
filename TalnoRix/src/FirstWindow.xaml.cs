/*
 * Opening window of the installer, where the user ticks the agreement box and picks a quick or a
 * user-defined install. Both choices check the network connection, that Revit is installed and
 * that its Addin directory exists, showing a message and staying open at the first failure.
 * Otherwise they set Program._bUserDefineInstall and close with DialogResult true. The quick path
 * also stops related running processes first and refuses while Revit is running.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
namespace TalnoRix
{
    public partial class FirstWindow : Window
    {
 

        public FirstWindow()
        {
            this.InitializeComponent();
            // The title is the first tuple item that ValidProductInfo holds for the main product,
            // followed by the install suffix.
            this.Title = InstallProcess.ValidProductInfo[Program._mainInstallProductId].Item1 + "安装";
        }

        private void windowLoaded(object sender, RoutedEventArgs e)
        {
             this.productPic.Source = new BitmapImage(new Uri(@"../Image/zk.png", UriKind.Relative));
        }

        private void fastBtn_Click(object sender, RoutedEventArgs e)         
        {
            //尝试关闭正在运行的相关程序
            InstallProcess.TryStopBuildMasterProcess(2);
            InstallProcess.TryStopBuildMasterProcess(3);
            InstallProcess.TryStopHwExploerProcess();

            if (!InstallProcess.IsInternetConnected())
            {
                MessageBox.Show("无法连接到网络，请检查！");
                return;
            }

            if (!InstallProcess.IsInstallRevit() )
            {
                MessageBox.Show("本机未安装Revit，请先正确安装Revit!");
                return;
            }

            if (!InstallProcess.IsHaveAddinDirectory())
            {
                MessageBox.Show("未找到Addin目录，请先确认Revit已经安装完整!");
                return;
            }

            if (InstallProcess.IsRevitRunning())
            {
                MessageBox.Show("Revit正在运行，请关闭Revit后重试!");
                return;
            }

            Program._bUserDefineInstall = false;

            this.DialogResult = true;
            this.Close();
        }

        private void UserDefineInstall(object sender, MouseButtonEventArgs e)
        {
            if (!InstallProcess.IsInternetConnected())
            {
                MessageBox.Show("无法连接到网络，请检查！");
                return;
            }

            if (!InstallProcess.IsInstallRevit())
            {
                MessageBox.Show("本机未安装Revit，请先正确安装Revit!");
                return;
            }


            if (!InstallProcess.IsHaveAddinDirectory())
            {
                MessageBox.Show("未找到Addin目录，请先确认Revit已经安装完整!");
                return;
            }


            // Unlike the quick path, this one neither stops running processes nor checks whether
            // Revit is running.
            Program._bUserDefineInstall = true;

            this.DialogResult = true;
            this.Close();

        }


        private void ClickUserProtocal(object sender, MouseButtonEventArgs e)         
        {
            try
            {
                // Any failure to launch the page is swallowed, leaving the window as it was.
                Process.Start("http://www.vendor.example/static/UserAgreement.html");
            }
            catch (Exception)
            {
            }
              
        }


        private void checkClick(object sender, RoutedEventArgs e)
        {
            CheckBox cbx = sender as CheckBox;
            // A null IsChecked counts as unchecked; both install choices stay usable only while
            // the box is ticked.
            if (cbx.IsChecked ?? false)
            {
                fastBtn.IsEnabled = true;
                userDefLabel.IsEnabled = true;
                userDefLabel.Foreground = Brushes.Blue;
            }
            else
            {
                fastBtn.IsEnabled = false;
                userDefLabel.IsEnabled = false;
                userDefLabel.Foreground = Brushes.Gray;
            }

        }

    }
}
