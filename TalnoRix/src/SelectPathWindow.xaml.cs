/*
 * Lets the user confirm an install folder and choose which extra products to install alongside the
 * main product. On load, ApplyNewVersions runs the server request off the UI thread. Only when
 * that request succeeds does InitProducts fill up to three labels from Program._allInstallInfos,
 * enable the install button and hide the busy box. Unchecked extra products are tracked by id in
 * _checkFalseProductIds, which InitProducts seeds and the two checkbox click handlers keep in
 * sync. The chosen folder is written straight into Program._destPathDic, and the window returns
 * DialogResult true only after the install click passes the process check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TalnoRix
{
    /// <summary>
    /// SelectPathWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SelectPathWindow : Window
    {
        //勾掉的产品Id
        public List<int> _checkFalseProductIds = new List<int> { };

        public SelectPathWindow()
        {
            InitializeComponent();
            // The title is the main product's display name, taken from Item1 of its
            // ValidProductInfo entry, followed by the install suffix.
            this.Title = InstallProcess.ValidProductInfo[Program._mainInstallProductId].Item1+"安装";
            PathTextBlock.Text = Program._destPathDic;
            // Both extra checkboxes start hidden, and InitProducts reveals each one only when it
            // assigns a product to it.
            Product2.Visibility = Visibility.Hidden;
            Product3.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 窗口加载好执行的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void windowLoaded(object sender, RoutedEventArgs e)
        {
            // In offline mode the first label shows a waiting message while the versions are
            // prepared, and InitProducts overwrites it on success.
            if (Program._bOfflineInstall)
            {
                ProductLabel1.Content = "正在解压版本...";
            }
            ShowAllProducts();
        }

        /// <summary>
        /// 跟服务端请求本机可以安装的所有版本信息
        /// </summary>
        /// <returns></returns>
        public async void ShowAllProducts()
        {
           
            // The await resumes on the UI thread, which is what lets InitProducts and the control
            // updates below touch WPF elements.
            bool bResult = await ApplyNewVersions();
            // On failure the install button is not enabled here and the busy box stays visible;
            // the error message was already shown inside ApplyNewVersions.
            if (bResult)
            {
                InitProducts();
                installBtn.IsEnabled = true;
                busyBox.Visibility = Visibility.Hidden;
            }
            return;
        }

        private Task<bool> ApplyNewVersions()
        {
            // This runs on a thread-pool thread so the window keeps responding during the server
            // request.
            return Task.Run(() =>
            {
                // PreparAllInfos fills Program._allInstallInfos as a side effect, and both failure
                // paths below show the same message and return false.
                if (!InstallProcess.PreparAllInfos(Program._mainInstallProductId, Program._requestVersion, Program._bContainOtherProduct, Program._allInstallInfos))
                {
                    MessageBox.Show("向服务器请求版本出错");
                    return false;
                }
                // A successful call is still rejected unless the result contains the main product,
                // because InitProducts indexes _allInstallInfos by that id without checking.
                if (Program._allInstallInfos.Count < 1 || !Program._allInstallInfos.ContainsKey(Program._mainInstallProductId))
                {
                    MessageBox.Show("向服务器请求版本出错");
                    return false;
                }
                return true;
            });
        }

        /// <summary>
        /// 根据获取到的产品信息显示
        /// </summary>
        private void InitProducts()
        {
            //最多显示3个产品
            this.ProductLabel1.Content = Program._allInstallInfos[Program._mainInstallProductId].Item1._productName + "V" + Program._allInstallInfos[Program._mainInstallProductId].Item1._versionName;
            // Each non-main product, in key enumeration order, goes to the first checkbox whose
            // Content is still null or empty. Once both checkboxes are taken, further products get
            // no checkbox and are not added to _checkFalseProductIds. Example: keys {1, 4, 5, 6}
            // with main id 1 put 4 in Product2 and 5 in Product3, and 6 is skipped.
            foreach (int iProductId in Program._allInstallInfos.Keys)
            {
                if (iProductId != Program._mainInstallProductId)
                {
                    if (this.Product2.Content == null || (string)this.Product2.Content == "")
                    {
                        this.Product2.Content = Program._allInstallInfos[iProductId].Item1._productName + "V" + Program._allInstallInfos[iProductId].Item1._versionName;
                        this.Product2.Visibility = Visibility.Visible;
                        // Extra products start checked only when the main product id is 1; for any
                        // other main id they start unchecked.
                        if (Program._mainInstallProductId == 1)
                        {
                            //翻模大师和建模大师默认勾上
                            this.Product2.IsChecked = true;
                        }
                        else
                        {
                            this.Product2.IsChecked = false;
                        }
                        // The id is stored as a string in Tag so the click handlers can map the
                        // checkbox back to its product.
                        this.Product2.Tag = iProductId.ToString();
                        // This seeds the unchecked list so it matches the initial checkbox state
                        // before any user click.
                        if (this.Product2.IsChecked != true)
                        {
                            this._checkFalseProductIds.Add(iProductId);
                        }
                    }
                    else if (this.Product3.Content == null || (string)this.Product3.Content == "")
                    {
                        this.Product3.Content = Program._allInstallInfos[iProductId].Item1._productName + "V" + Program._allInstallInfos[iProductId].Item1._versionName;
                        this.Product3.Visibility = Visibility.Visible;
                        if (Program._mainInstallProductId == 1)
                        {
                            //翻模大师和建模大师默认勾上
                            this.Product3.IsChecked = true;
                        }
                        else
                        {
                            this.Product3.IsChecked = false;
                        }
                        this.Product3.Tag = iProductId.ToString();
                        if (this.Product3.IsChecked != true)
                        {
                            this._checkFalseProductIds.Add(iProductId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 选择路径回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void choseButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "请选择路径";
            dialog.ShowDialog();
            // Each click builds a new dialog, so a cancel leaves SelectedPath empty and the
            // current path is kept.
            if (!string.IsNullOrEmpty(dialog.SelectedPath))
            {
                // This writes the shared Program._destPathDic directly, so the choice takes effect
                // even before Install is clicked.
                Program._destPathDic = dialog.SelectedPath;
                PathTextBlock.Text = Program._destPathDic;
            }
        }

        /// <summary>
        /// The processes for ids 2 and 3 and the explorer process are stopped on every click, even
        /// one that IsRevitRunning then refuses, in which case the window stays open for a retry.
        /// </summary>
        private void installBtn_Click(object sender, RoutedEventArgs e)
        {
            //之前安装，安装之后尝试启动建模大师也能成功，这里前置该方式处理
            InstallProcess.TryStopBuildMasterProcess(2);
            InstallProcess.TryStopBuildMasterProcess(3);
            InstallProcess.TryStopHwExploerProcess();
            if (InstallProcess.IsRevitRunning())
            {
                System.Windows.MessageBox.Show("Revit正在运行，请关闭Revit后重试!");
                return;
            }

            // This is the only path in the window that gives the ShowDialog caller a true result.
            DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// 勾选产品
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Product2_Click(object sender, RoutedEventArgs e)
        {
            // Product2_Click and Product3_Click share this logic, and the cast assumes the handler
            // is wired to a CheckBox.
            CheckBox product2 = (CheckBox)sender;

            // If Tag is missing or not numeric, the parse exception is swallowed and id 0 is used
            // instead.
            int iProductId = 0;
            try
            {
                iProductId = int.Parse((String)product2.Tag);
            }
            catch (System.Exception)
            {
            }

            // The Contains checks keep each id in the list at most once, whatever the order of
            // clicks.
            if (product2.IsChecked == true)
            {
                if (this._checkFalseProductIds.Contains(iProductId))
                {
                    this._checkFalseProductIds.Remove(iProductId);
                }
            }
            else
            {
                if (!this._checkFalseProductIds.Contains(iProductId))
                {
                    this._checkFalseProductIds.Add(iProductId);
                }
            }
        }

        /// <summary>
        /// 勾选产品
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Product3_Click(object sender, RoutedEventArgs e)
        {
            // This repeats Product2_Click for the third checkbox.
            CheckBox product3 = (CheckBox)sender;

            int iProductId = 0;
            try
            {
                iProductId = int.Parse((String)product3.Tag);
            }
            catch (System.Exception)
            {
            }

            if (product3.IsChecked == true)
            {
                if (this._checkFalseProductIds.Contains(iProductId))
                {
                    this._checkFalseProductIds.Remove(iProductId);
                }
            }
            else
            {
                if (!this._checkFalseProductIds.Contains(iProductId))
                {
                    this._checkFalseProductIds.Add(iProductId);
                }
            }
        }
    }
}
