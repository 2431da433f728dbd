/*
 * Checks whether a newer version of a product is available and records the answer in
 * _bHasNewVersion for the caller to read after the window closes. On load, CheckNewVersion runs
 * the server request on a worker thread through ApplyNewVersion, then compares _curVersion with
 * the name in the fetched _newVersion. A newer version closes the window at once; otherwise the
 * busy indicator is hidden and the button is shown again. CheckNewVersion_Silent makes the same
 * request and comparison synchronously, without touching the window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TalnoRix
{
    /// <summary>
    /// CheckNewVersionWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CheckNewVersionWindow : Window
    {
        public int _updateProductId = 0;
        public string _curVersion = "";
        public List<OldVersionInfo> _allOldVersions = new List<OldVersionInfo>();
        public NewVersionInfo _newVersion = new NewVersionInfo();
        
        public bool _bHasNewVersion = false;

        public CheckNewVersionWindow(int updateProductId,string curVersion)
        {
            InitializeComponent();
            _updateProductId = updateProductId;
            _curVersion = curVersion;
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CheckNewVersion();
            // CheckNewVersion returns to this handler at its first await, so the button is hidden
            // while the request runs and only reappears once the check ends without a newer
            // version.
            checkBtn.Visibility = Visibility.Hidden;
        }


        public async void CheckNewVersion()
        {                            
            var retCheck = await ApplyNewVersion();

            if(!retCheck)
            {
                checkBtn.Visibility = Visibility.Visible;
                this.busyBox.Visibility = Visibility.Hidden;
                return;
            }

            // A negative CompareVersion result is taken to mean the server's version is newer, so
            // the window closes with the flag set and no message.
            if (InstallProcess.CompareVersion(_curVersion, _newVersion._versionName) < 0)
            {
                _bHasNewVersion = true;
                Close();
            }
            else 
            {
                _bHasNewVersion = false;
                checkBtn.Visibility = Visibility.Visible;
                this.busyBox.Visibility = Visibility.Hidden;
                this.showLabel.Text = "已经是最新版本！";
                
            }

        }

        async Task<bool> ApplyNewVersion()
        {
            return await Task.Run(() =>
            {
                if (!InstallProcess.PreparInstallInfo(_updateProductId, "", _allOldVersions,_newVersion, true))
                {
                    MessageBox.Show("向服务器请求版本出错！");
                    return false;
                }

                return true;
            });
            
        }

        private void checkBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


        public void CheckNewVersion_Silent()
        {
            if (!InstallProcess.PreparInstallInfo(_updateProductId, "", _allOldVersions, _newVersion, true))
            {

                // On a failed request the flag keeps its previous value and no message is shown,
                // unlike the windowed check.
                return;
            }

            if (InstallProcess.CompareVersion(_curVersion, _newVersion._versionName) >= 0)
            {
                _bHasNewVersion = false;
            }
            else
            {

                _bHasNewVersion = true;
            }

        }


    }
}
