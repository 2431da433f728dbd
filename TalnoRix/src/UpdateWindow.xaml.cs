/*
 * Asks the user to confirm an update for the first entry of Program._allInstallInfos, showing its
 * _applyContent HTML in a browser control and checking its _versionName. _maxVersionCanUse starts
 * empty and is not set in this class, so the version check applies only when other code sets it
 * before the button click.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalnoRix.Update;

namespace TalnoRix
{
    /// <summary>
    /// UpdateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// 服务端反馈的可兼容版本
        /// </summary>
        public string _maxVersionCanUse = "";

        public UpdateWindow()
        {
            InitializeComponent();
            // The meta header declares UTF-8 so the HTML fragment's characters render correctly
            // when loaded through NavigateToString.
            string content = "<head><meta http-equiv=\"Content-Type\" content=\"text/html;charset=utf-8\"></head>";
            content += Program._allInstallInfos.ElementAt(0).Value.Item1._applyContent;
            this.updateContent.NavigateToString(content);//浏览器方式
        }

        private void updateBtn_Click(object sender, RoutedEventArgs e)
        {
            // The update is refused when both strings are non-empty and the allowed version sorts
            // before the offered one by string comparison. For example, allowed 2.1.0 against
            // offered 2.2.0 opens CannotUpdate and keeps this window open.
            string maxVersion4UpdateProduct = Program._allInstallInfos.ElementAt(0).Value.Item1._versionName;

            //判断当前版本，是否能用于升级
            if (this._maxVersionCanUse != "" && maxVersion4UpdateProduct != "" && this._maxVersionCanUse.CompareTo(maxVersion4UpdateProduct) < 0)
            {
                CannotUpdate cannotUpdateWindow = new CannotUpdate();
                cannotUpdateWindow.ShowDialog();
                return;
            }
            DialogResult = true;
            this.Close();

        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }
    }
}
