using HWHTTPClient.Log4Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using TalnoRix.api.rest;

namespace TalnoRix
{
    /// <summary>
    /// The start: no argument installs, "update ..." updates and "uninstall id" uninstalls, each
    /// showing its windows one after another; the static fields are what the windows share.
    /// </summary>
    public class Program
    {
        public static bool _bUserDefineInstall = false;
        /// <summary>
        /// The offline edition, built with -p:OfflineInstall=true, sets this, installs product 2
        /// first and embeds the packages put in TalnoRix/resource as BuildMaster(AEC).zip and
        /// BuildMaster(MEP).zip.
        /// </summary>
#if OFFLINE_INSTALL
        public static bool _bOfflineInstall = true;
        public static int _mainInstallProductId = 2;
#else
        public static bool _bOfflineInstall = false;
        public static int _mainInstallProductId = 1;
#endif
        public static bool _bContainOtherProduct = true;
        public static string _loginUserId = "";
        //空 ==> 最新版本
        public static string _requestVersion = "";
        public static string _destPathDic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "alvotor");
        public static Dictionary<int, Tuple<NewVersionInfo, List<OldVersionInfo>>> _allInstallInfos = new Dictionary<int, Tuple<NewVersionInfo, List<OldVersionInfo>>>();

        public static List<NewVersionInfo> GetNewVersionInfos()
        {
            return _allInstallInfos.Values.Select(info => info.Item1).ToList();
        }

        [STAThread]
        public static void Main(string[] args)
        {
            MyLog4Net.initLog4Net("TalnoRix.log");
            // The windows are shown one after another, so closing one must not end the program.
            new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            int updateProductId, bSilent, uninstallProductId;
            string curVersion, maxVersionCanUse, hwServer, userid;
            InstallProcess.ExeType exeType = InstallProcess.GetExeMode(args, out updateProductId, out curVersion, out maxVersionCanUse,
                out bSilent, out uninstallProductId, out hwServer, out userid);
            if (exeType == InstallProcess.ExeType.eInstall)
            {
                Install();
            }
            else if (exeType == InstallProcess.ExeType.eUpdate)
            {
                Update(updateProductId, curVersion, maxVersionCanUse, bSilent, hwServer, userid);
            }
            else if (exeType == InstallProcess.ExeType.eUninstall)
            {
                if (new UninstallWindow(uninstallProductId).ShowDialog() == true)
                {
                    new UninstallSuccessWindow().ShowDialog();
                }
            }
        }

        private static void Install()
        {
            if (new FirstWindow().ShowDialog() != true)
            {
                return;
            }

            if (_bUserDefineInstall)
            {
                SelectPathWindow selectPathWindow = new SelectPathWindow();
                if (selectPathWindow.ShowDialog() != true)
                {
                    return;
                }
                foreach (int iProductId in selectPathWindow._checkFalseProductIds)
                {
                    _allInstallInfos.Remove(iProductId);
                }
            }

            if (new DownloadWindow().ShowDialog() != true)
            {
                return;
            }

            //卸载快捷方式运行这个副本
            InstallProcess.CopySelfToAppDirectory();
            SoftPublishVersionRestProxy proxy = new SoftPublishVersionRestProxy();
            foreach (var keyInfo in _allInstallInfos)
            {
                proxy.reportInstallClient(keyInfo.Key, keyInfo.Value.Item1._versionName, Environment.MachineName);
            }
            InstallProcess.TryStartBuildMasterProcess(null);
        }

        private static void Update(int updateProductId, string curVersion, string maxVersionCanUse, int bSilent, string hwServer, string userid)
        {
            SoftPublishVersionRestProxy._serverDomainName = hwServer;
            _loginUserId = userid;
            _mainInstallProductId = updateProductId;

            CheckNewVersionWindow checkWindow = new CheckNewVersionWindow(updateProductId, curVersion);
            if (bSilent == 1)
            {
                checkWindow.CheckNewVersion_Silent();
            }
            else
            {
                checkWindow.ShowDialog();
            }
            if (!checkWindow._bHasNewVersion)
            {
                return;
            }

            _allInstallInfos.Add(updateProductId, new Tuple<NewVersionInfo, List<OldVersionInfo>>(checkWindow._newVersion, checkWindow._allOldVersions));
            InstallProcess.ApplyDownloadUrl(_allInstallInfos);
            if (_allInstallInfos.Count < 1)
            {
                MessageBox.Show("向服务器请求下载地址出错");
                return;
            }
            //新版本安装在旧版本旁边
            if (checkWindow._allOldVersions.Count > 0)
            {
                _destPathDic = Path.GetDirectoryName(checkWindow._allOldVersions[0]._rootPath);
            }

            if (new UpdateWindow { _maxVersionCanUse = maxVersionCanUse }.ShowDialog() != true
                || new UpdateDownloadWindow().ShowDialog() != true)
            {
                return;
            }

            new SoftPublishVersionRestProxy().reportUpdateClient(updateProductId, userid, checkWindow._newVersion._versionName, Environment.MachineName);
            new UpdateSuccess(updateProductId).ShowDialog();
        }
    }
}
