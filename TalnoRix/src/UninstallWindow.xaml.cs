/*
 * Removes one installed product, chosen by the id passed to the constructor. On load it picks an
 * introduction image for ids 1 to 3. The uninstall button stops related processes and refuses to
 * continue while IsRevitRunning is true. It then reads the install folder from an INI file under
 * the common application data folder and deletes that folder only when its path contains one of
 * three product folder names. It removes the add-in, program menu, desktop shortcut and registry
 * entries, each in its own try block so one failure does not stop the next.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using HWCommonTool.IniTool;

namespace TalnoRix
{
    /// <summary>
    /// UninstallWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UninstallWindow : Window
    {
        //要卸载的产品Id号
        int _uninstallProductId;

        public UninstallWindow(int iProductId)
        {
            InitializeComponent();
            this._uninstallProductId = iProductId;
        }

        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            BitmapImage image = null;

            // For ids other than 1, 2 and 3 no image is created and introduceImg.Source is left
            // unchanged.
            if (this._uninstallProductId == 1)
            {
                image = new BitmapImage(new Uri("../Image/zkIntroduce.png", UriKind.Relative));
            }
            else if (this._uninstallProductId == 2)
            {
                image = new BitmapImage(new Uri("../Image/jzIntroduce.png", UriKind.Relative));
            }
            else if (this._uninstallProductId == 3)
            {
                image = new BitmapImage(new Uri("../Image/jdIntroduce.png", UriKind.Relative));
            }
            if (image != null)
            {
                introduceImg.Source = image;
            }
        }

       
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only ids 2 and 3 have a process stopped by product id, while the explorer process is
            // stopped for every id.
            if (this._uninstallProductId == 2 || this._uninstallProductId == 3)
            {
                InstallProcess.TryStopBuildMasterProcess(this._uninstallProductId);
            }
            InstallProcess.TryStopHwExploerProcess();
            if (InstallProcess.IsRevitRunning())
            {
                System.Windows.MessageBox.Show("Revit正在运行，请关闭后重试!");
                return;
            }

            // Item2 of the product's ValidProductInfo entry is the add-in id that DeleteOldAddin
            // uses below.
            string strAddinId = InstallProcess.ValidProductInfo[this._uninstallProductId].Item2;
            // This stays empty when install.ini is missing, which skips the folder deletion but
            // still runs every other cleanup step.
            string strInstallLocationPath = "";

            //本机注册表存储的安装路径
            string strInstallDic = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\HongWaSoft\install";
            string strInstallPath = System.IO.Path.Combine(strInstallDic, "install.ini");
            if (File.Exists(strInstallPath))
            {
                // Each product has its own INI section; for example, id 2 reads InstallLocation
                // from section Product2.
                string strProductSection = "Product" + this._uninstallProductId.ToString();
                strInstallLocationPath = IniTool.GetPrivateProfileString(strProductSection, "InstallLocation", strInstallPath);
            }
            if (!string.IsNullOrEmpty(strInstallLocationPath))
            {
                //这里增加防错处理，只能删除产品安装的文件夹，绝对不能删除其他文件夹
                if (!(strInstallLocationPath.Contains("建模大师")
                    || strInstallLocationPath.Contains("翻模大师") || strInstallLocationPath.Contains("族库大师")))
                {
                    // Returning here aborts the whole uninstall, including add-in and registry
                    // cleanup, and leaves DialogResult unset.
                    MessageBox.Show(strInstallLocationPath + "\r\n卸载路径出错");
                    return;
                }
                try
                {
                    if (Directory.Exists(strInstallLocationPath))
                    {
                        // The delete is recursive, and any failure such as a locked file is
                        // ignored so the remaining steps still run.
                        Directory.Delete(strInstallLocationPath, true);
                    }
                }
                catch (Exception)
                {
                }
            }

            if (!string.IsNullOrEmpty(strAddinId))
            {
                try
                {
                    // The install path passed here may be empty when no INI entry was found.
                    InstallProcess.DeleteOldAddin(strAddinId, strInstallLocationPath);
                }
                catch (Exception)
                {
                }
            }
            try
            {
                InstallProcess.DeleteProgramMenu(this._uninstallProductId);
            }
            catch (Exception)
            {
            }

            try
            {
                InstallProcess.DeleteDesktopShortCut(this._uninstallProductId);
            }
            catch (Exception)
            {
            }
            try
            {
                InstallProcess.DeleteRegistryInfo(this._uninstallProductId);
            }
            catch (Exception)
            {
            }
            DialogResult = true;
            this.Close();
      
        }
    }
}
