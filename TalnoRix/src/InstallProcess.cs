/*
 * Finds, downloads, installs, registers and removes a fixed set of Revit add-in products, keyed by
 * the product IDs in ValidProductInfo. GetExeMode turns the command line into an install, update
 * or uninstall mode. PreparAllInfos and PreparInstallInfo collect the old installs from an
 * install.ini file and from the Revit .addin files, and the new version from an embedded zip
 * (offline) or a REST service. ApplyDownloadUrl and DownloadFiles fill in the URLs and fetch the
 * zips into the temp folder. InstallVersions then runs the per-product steps in a fixed order.
 * Shared state is the static product table, Program._bOfflineInstall, the install.ini under
 * CommonApplicationData and the per-year Revit Addins folders.
 */
using Autodesk.RevitAddIns;
using TalnoRix.api.bean;
using TalnoRix.api.rest;
using HWCommonTool.IniTool;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace TalnoRix
{
    /// <summary>
    /// Holds only static members, so every call works on the shared product table, files and
    /// folders rather than on instance state.
    /// </summary>
    internal class InstallProcess
    {
        /// <summary>
        /// Product ID maps to (display name, AddInId GUID, entry DLL file name). The display name
        /// is used for install folder and shortcut names. The AddInId is matched without regard to
        /// case against .addin files. The DLL name builds the entry path read from install.ini.
        /// Iterating this table decides which products PreparAllInfos visits.
        /// </summary>
        public static Dictionary<int, Tuple<string, string, string>> ValidProductInfo = new Dictionary<int, Tuple<string, string, string>>
        {
            {1, new Tuple<string, string, string>("族库大师", "dc5dd146-915a-4469-9d92-366994cdba98","HWFamilyLibMaster.dll") },
            {2, new Tuple<string, string, string>("建模大师（建筑）", "dc5dd146-915a-4469-9d92-366994cdba11", "TransMasterEntry.dll" ) },
            {3, new Tuple<string, string, string>("建模大师（机电）", "dc5dd146-915a-4469-9d92-366994cdba61", "TransMasterEntry4E.dll" ) }
        };

        /// <summary>
        /// Returned by GetExeMode; eOther means the arguments were malformed and the out values
        /// should not be used.
        /// </summary>
        public enum ExeType
        {
            eInstall = 0,
            eUpdate,
            eUninstall,
            eOther
        };

        #region PreParam
        /// <summary>
        /// Win32 call from wininet; the flags written to conState are not read by
        /// IsInternetConnected.
        /// </summary>
        [DllImport("wininet.dll")]
        public static extern bool InternetGetConnectedState(out int conState, int reserved);

        /// <summary>
        /// In offline mode this reports connected without asking Windows, so callers that gate on
        /// connectivity go on to the local-zip path.
        /// </summary>
        public static bool IsInternetConnected()
        {
            if (Program._bOfflineInstall)
            {
                return true;
            }

            int iConnectValue = 0;
            if (InstallProcess.InternetGetConnectedState(out iConnectValue, 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every out value is reset first, so an early eOther return leaves defaults rather than
        /// partial results. Accepted layouts are no arguments (install), "update id cur max silent
        /// server user" (seven tokens) and "uninstall id" (two tokens).
        /// </summary>
        public static InstallProcess.ExeType GetExeMode(string[] args,
            out int updateProductId, out string curVersion, out string maxVersionCanUse, out int bSilent, out int uninstallProductId,
            out string hwServer, out string userid)
        {
            updateProductId = 0;
            curVersion = "";
            maxVersionCanUse = "";
            uninstallProductId = 0;
            bSilent = 0;
            hwServer = "";
            userid = "";

            // An empty argument array means a plain interactive install.
            if (args.Length == 0)
            {
                return InstallProcess.ExeType.eInstall;
            }

            // Only the first token selects the mode, and the match is case-sensitive, so "Update"
            // falls through to eInstall.
            string strCmd = args[0];
            if (strCmd == "update")
            {
                // The count must be exactly seven, e.g. "update 2 3.0.1 3.9 1 host user"; six or
                // eight tokens give eOther.
                if (args.Length != 7)
                {
                    DebugLog.WriteExceptionLog("update error: Length");
                    return InstallProcess.ExeType.eOther;
                }

                try
                {
                    updateProductId = int.Parse(args[1]);
                }
                catch (Exception ex)
                {
                    DebugLog.WriteExceptionLog("update error: updateProductId" + ex.Message);
                    return InstallProcess.ExeType.eOther;
                }

                // The ID must be a key of ValidProductInfo; for example, "update 4 ..." parses but
                // is rejected here.
                if (ValidProductInfo.ContainsKey(updateProductId) == false)
                {
                    DebugLog.WriteExceptionLog("update error: updateProductId");
                    return InstallProcess.ExeType.eOther;
                }

                curVersion = args[2];
                if (curVersion == "")
                {
                    DebugLog.WriteExceptionLog("update error: curVersion");
                    return InstallProcess.ExeType.eOther;
                }

                maxVersionCanUse = args[3];
                if (maxVersionCanUse == "")
                {
                    DebugLog.WriteExceptionLog("update error: maxVersionCanUse");
                    return InstallProcess.ExeType.eOther;
                }

                bSilent = int.Parse(args[4]);

                // An empty server or user ID is logged and replaced with a fixed default instead
                // of failing, unlike the version fields above.
                hwServer = args[5];
                if (hwServer == "")
                {
                    DebugLog.WriteExceptionLog("update error: hwServer");
                    hwServer = "update.server.example";
                }
                userid = args[6];
                if (userid == "")
                {
                    DebugLog.WriteExceptionLog("update error: userid");
                    userid = "youke";
                }
                return InstallProcess.ExeType.eUpdate;
            }
            else if (strCmd == "uninstall")
            {
                // Uninstall takes exactly the product ID after the command word, which matches the
                // arguments written into the Start menu uninstall shortcut.
                if (args.Length != 2)
                {
                    DebugLog.WriteExceptionLog("uninstall error: Length");
                    return InstallProcess.ExeType.eOther;
                }

                string sProductId = args[1];
                if (string.IsNullOrEmpty(sProductId))
                {
                    DebugLog.WriteExceptionLog("uninstall error");

                    return InstallProcess.ExeType.eOther;
                }
                try
                {
                    uninstallProductId = int.Parse(sProductId);
                }
                catch (System.Exception)
                {
                    DebugLog.WriteExceptionLog("uninstall error");
                    return InstallProcess.ExeType.eOther;
                }

                // The range 1 to 3 is written out here rather than checked against
                // ValidProductInfo, so it must be kept in step with the table keys.
                if (uninstallProductId < 1 || uninstallProductId > 3)
                {
                    DebugLog.WriteExceptionLog("uninstall error");
                    return InstallProcess.ExeType.eOther;
                }

                return InstallProcess.ExeType.eUninstall;
            }
            else
            {
                return InstallProcess.ExeType.eInstall;
            }
        }

        /// <summary>
        /// With bContainOtherProduct false, only iMainProductId is visited. Products whose
        /// PreparInstallInfo fails are left out without notice, and the method returns true even
        /// when nothing was added. allInstallInfos must not already contain a visited key, because
        /// Dictionary.Add throws on duplicates.
        /// </summary>
        public static bool PreparAllInfos(int iMainProductId, string requestVersion, bool bContainOtherProduct,
            Dictionary<int, Tuple<NewVersionInfo, List<OldVersionInfo>>> allInstallInfos)
        {
            foreach(var keyInfo in ValidProductInfo)
            {
                if (bContainOtherProduct || keyInfo.Key == iMainProductId)
                {
                    // Each product gets its own fresh list and version object, so the lookups for
                    // one product cannot leak into another's entry.
                    List<OldVersionInfo> oldVersions = new List<OldVersionInfo>();
                    NewVersionInfo newVersion = new NewVersionInfo();
                    if (PreparInstallInfo(keyInfo.Key, requestVersion, oldVersions, newVersion))
                    {
                        allInstallInfos.Add(keyInfo.Key, new Tuple<NewVersionInfo, List<OldVersionInfo>>(newVersion, oldVersions));
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The return value only reports whether new-version data was obtained; oldVersions may
        /// still be empty, which simply means nothing is installed yet. Null oldVersions or an
        /// unknown ID returns false before any lookup.
        /// </summary>
        public static bool PreparInstallInfo(int iProductId, string requestVersion, List<OldVersionInfo> oldVersions, NewVersionInfo newVersion, bool bUpdate = false)
        {
            if (oldVersions == null)
            {
                return false;
            }

            if (ValidProductInfo.ContainsKey(iProductId) == false)
            {
                return false;
            }

            // For updates the .addin scan runs first because it can report several installs. For
            // installs the single ini entry is tried first. In both cases the second source is
            // consulted only when the first found nothing.
            if (bUpdate)
            {
                CheckLocalOldVersion_ByAddinFile(iProductId, oldVersions);
                if (oldVersions.Count < 1)
                {
                    CheckLocalOldVersion_ByRegistry(iProductId, oldVersions);
                }
            }
            else
            {
                CheckLocalOldVersion_ByRegistry(iProductId, oldVersions);
                if (oldVersions.Count < 1)
                {
                    CheckLocalOldVersion_ByAddinFile(iProductId, oldVersions);
                }
            }


            // The offline flag alone decides the source of the new version; there is no fallback
            // between the two sources.
            if (Program._bOfflineInstall)
            {
                return ApplyForNewVersionFromLocal(iProductId, newVersion);
            }
            else
            {
                return ApplyForNewVersionFromServer(iProductId, requestVersion, newVersion);
            }
        }

        /// <summary>
        /// Adds at most one entry, from the "Product{id}" section of install.ini. All three keys
        /// must be non-empty, so a section blanked by DeleteRegistryInfo reads as not installed. A
        /// missing folder or file also adds nothing.
        /// </summary>
        public static void CheckLocalOldVersion_ByRegistry(int iProductId, List<OldVersionInfo> oldVersions)
        {
            string productName = ValidProductInfo[iProductId].Item1;
            string productEntryName = ValidProductInfo[iProductId].Item3;

            string strCommDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\HongWaSoft\install";
            if (Directory.Exists(strCommDataPath) == false)
            {
                return;
            }

            string iniPath = Path.Combine(strCommDataPath, "install.ini");
            if (File.Exists(iniPath) == false)
            {
                return;
            }

            // For product 2 the section name is "Product2"; AddRegistryInfo writes the same
            // section name, so the two must stay in step.
            string itemGroup = "Product" + iProductId.ToString();
            string regName = IniTool.GetPrivateProfileString(itemGroup, "ProductName", iniPath);
            string regInstallLocation = IniTool.GetPrivateProfileString(itemGroup, "InstallLocation", iniPath);
            string regVersion = IniTool.GetPrivateProfileString(itemGroup, "ProductVersion", iniPath);

            if (string.IsNullOrEmpty(regName) || string.IsNullOrEmpty(regInstallLocation) || string.IsNullOrEmpty(regVersion))
            {
                return;
            }

            OldVersionInfo versionInfo = new OldVersionInfo();
            versionInfo._productId = iProductId;
            versionInfo._addInId = ValidProductInfo[iProductId].Item2;
            // For example, InstallLocation D:\Apps\NameV3.0 with product 2 gives
            // D:\Apps\NameV3.0\2016\TransMasterEntry.dll; this path is not checked for existence.
            versionInfo._entryDllPath = Path.Combine(regInstallLocation, "2016", productEntryName); //随便选择一个可以使用的 Revit版本就可以了
            versionInfo._rootPath = regInstallLocation;
            versionInfo._versionName = regVersion;

            oldVersions.Add(versionInfo); //注册表里只保存了一个版本的信息
        }

        /// <summary>
        /// Scans every subfolder of the common Revit Addins folder (one per Revit year) and reads
        /// each .addin file's AddInId. Directory.GetDirectories throws when that folder is missing,
        /// so IsHaveAddinDirectory should hold before this is called.
        /// </summary>
        public static void CheckLocalOldVersion_ByAddinFile(int iProductId, List<OldVersionInfo> oldVersions)
        {
            string productAddinId = ValidProductInfo[iProductId].Item2;

            //所有的 addin 文件 根目录
            string revitAddinsCommonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                @"\Autodesk\Revit\Addins\";

            //各个版本的 addin文件 目录
            string[] revitAddinsVersionDics = Directory.GetDirectories(revitAddinsCommonPath);
            foreach (string verDic in revitAddinsVersionDics)
            {
                var dicInfo = new DirectoryInfo(verDic);
                //搜索 addin文件
                var fileInfos = dicInfo.GetFiles("*.addin");
                foreach (var fileInfo in fileInfos)
                {
                    // GetAddInAttributeValue returns "" for unreadable files, so a broken .addin
                    // file simply fails to match instead of throwing.
                    string addInId = GetAddInAttributeValue(fileInfo.FullName, "AddInId");
                    if (addInId.ToLower() == productAddinId.ToLower())
                    {
                        OldVersionInfo curVersion = new OldVersionInfo();
                        curVersion._productId = iProductId;
                        curVersion._addInId = productAddinId;
                        curVersion._entryDllPath = GetAddInAttributeValue(fileInfo.FullName, "Assembly");
                        // The root path strips a trailing year folder, so the same install
                        // registered for 2017 and 2018 yields one root.
                        curVersion._rootPath = GetRootPathFromEntryDllPath(curVersion._entryDllPath);
                        // Reads version.ini from the derived root, falling back to per-product
                        // defaults when it is absent.
                        curVersion._versionName = GetProductVersion(curVersion._productId, curVersion._rootPath);

                        // Root paths are compared as exact, case-sensitive strings; this is what
                        // collapses one install listed under several Revit years into a single
                        // entry.
                        bool alreadyHaveSame = false;
                        foreach(var oldVersion in oldVersions)
                        {
                            if (oldVersion._rootPath == curVersion._rootPath)
                            {
                                alreadyHaveSame = true;
                                break;
                            }
                        }

                        if (!alreadyHaveSame)
                        {
                            oldVersions.Add(curVersion);
                        }

                    }
                }
            }
        }

        //读取 version.ini文件 中 version ];
        public static string GetProductVersion(int iProductId, string rootPath)
        {
            // When version.ini is missing, a fixed version is returned per product (product 1, 2
            // or 3, else a general default), so callers always get a non-empty string in that
            // case. Otherwise the value is the BigVersion key of the VersionInfo section.
            string iniFilePath = Path.Combine(rootPath, "version.ini");
            if (File.Exists(iniFilePath) == false)
            {
                if (iProductId == 1) return "1.2.8";
                else if (iProductId == 2) return "2.0.0";
                else if (iProductId == 3) return "1.3.0";
                else return "1.0.0"; //默认为  1.0.0 ;
            }

            string versionStr = IniTool.GetPrivateProfileString("VersionInfo", "BigVersion", iniFilePath);
            return versionStr;
        }

        /// <summary>
        /// Compares versions part by part between the dots: numbers as numbers, so "10.0.0" is above
        /// "9.0.0", other parts as lowercase text. Less than 0 when version1 is the older.
        /// </summary>
        public static int CompareVersion(string version1, string version2)
        {
            string[] parts1 = version1.ToLower().Split('.');
            string[] parts2 = version2.ToLower().Split('.');
            // Both inputs must be non-null, since ToLower would throw. The shorter list is padded
            // with "" so parts line up. Example: "1.10" vs "1.9" compares 10 with 9 as numbers and
            // returns a positive value.
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                string part1 = i < parts1.Length ? parts1[i] : "";
                string part2 = i < parts2.Length ? parts2[i] : "";
                int number1, number2;
                // Falls back to text comparison when either side is not a number. For example,
                // "1.0" vs "1.0.0" compares "" with "0" as text, which is negative, so the shorter
                // version counts as older.
                int result = int.TryParse(part1, out number1) && int.TryParse(part2, out number2) ? number1.CompareTo(number2) : String.Compare(part1, part2);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        /// <summary>
        /// When the DLL's parent folder name sorts as text between "2014" and "2030", it is treated
        /// as a per-Revit-year folder and the root is one level higher. For example,
        /// C:\P\X\2018\e.dll gives C:\P\X, while C:\P\X\e.dll gives C:\P\X.
        /// </summary>
        public static string GetRootPathFromEntryDllPath(string entryDllPath)
        {
            DirectoryInfo dicInfo = Directory.GetParent(entryDllPath);
            if (string.Compare(dicInfo.Name, "2014") >= 0 && string.Compare(dicInfo.Name, "2030") <= 0)
            {
                DirectoryInfo dicInfoParent = Directory.GetParent(dicInfo.FullName);
                return dicInfoParent.FullName;
            }
            else
            {
                return dicInfo.FullName;
            }
        }

        /// <summary>
        /// Returns "" when the resource stream is null (resource not found), which the caller
        /// treats as failure through File.Exists. The GUID in the name keeps repeated runs from
        /// overwriting each other, e.g. %TEMP%\BuildMaster(AEC)_&lt;guid&gt;.zip.
        /// </summary>
        private static string ExtractZipStreamToTemp(Stream stream, string fileName)
        {
            if (stream == null)
            {
                return "";
            }

            // The whole resource is read into memory in one buffer and the stream is rewound
            // afterwards.
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            stream.Seek(0, SeekOrigin.Begin);

            string downloadZipLocalPath = fileName + "_" + Guid.NewGuid().ToString() + ".zip";
            string tempFilePath = Path.Combine(Path.GetTempPath(), downloadZipLocalPath);

            FileStream fileStream = new FileStream(tempFilePath, FileMode.Create);
            var bw = new BinaryWriter(fileStream);
            bw.Write(buffer);
            bw.Close();
            fileStream.Close();

            return tempFilePath;
        }

        //尝试离线安装
        public static bool ApplyForNewVersionFromLocal(int iProductId, NewVersionInfo newVersion)
        {
            // Only products 2 and 3 have embedded zips. For any other ID the path stays "", the
            // File.Exists check fails and false is returned.
            if (newVersion == null)
            {
                return false;
            }

            string downloadZipLocalPath = "";
            if (iProductId == 2)
            {
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalnoRix.resource.BuildMaster(AEC).zip");
                newVersion._versionName = "3.0.0";
                downloadZipLocalPath = ExtractZipStreamToTemp(stream, "BuildMaster(AEC)");
            }
            else if (iProductId == 3)
            {
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalnoRix.resource.BuildMaster(MEP).zip");
                newVersion._versionName = "2.0.0";
                downloadZipLocalPath = ExtractZipStreamToTemp(stream, "BuildMaster(MEP)");
            }

            // This also catches a null resource stream, because ExtractZipStreamToTemp returned ""
            // in that case.
            if (File.Exists(downloadZipLocalPath) == false)
            {
                return false;
            }

            // Server-only fields are blanked because offline installs skip ApplyDownloadUrl and
            // DownloadFiles. _installDestPath is filled later by InstallNewVersion.
            newVersion._productName = ValidProductInfo[iProductId].Item1;
            newVersion._applyTitle = "";
            newVersion._applyContent = "";
            newVersion._applyFileKey = "";
            newVersion._applyFileHash = "";
            newVersion._applyVersionUrl = "";
            newVersion._fileSize = 0;
            newVersion._downloadZipLocalPath = downloadZipLocalPath;
            newVersion._installDestPath = "";
            // This fixed range is what AddNewAddinFile maps onto when the package holds a single
            // shared DLL: 2014 through 2018 gives five year keys.
            newVersion._minRevitVersion = 2014;
            newVersion._maxRevitVersion = 2018;

            return true;
        }

        //尝试从服务器 获取安装基本信息
        public static bool ApplyForNewVersionFromServer(int iProductId, string requestVersion, NewVersionInfo newVersion)
        {
            // Sends the product ID, the requested version, the literal "64" and the logged-in user
            // ID. Any exception, a null result or an empty required field gives false and leaves
            // newVersion partly or wholly unfilled.
            if (newVersion == null)
            {
                return false;
            }

            //获取版本信息内容
            SoftPublishVersionInfo resultInfo = null;
            try
            {
                SoftPublishVersionRestProxy proxy = new SoftPublishVersionRestProxy();
                resultInfo = proxy.GetSoftPublishVersion(iProductId, requestVersion, "64", Program._loginUserId);
            }
            catch (Exception)
            {
                return false;
            }
            // The file hash, title and content are not required here and may pass through empty.
            if (resultInfo == null || resultInfo.version == "" || resultInfo.lowestRevitVersion2Support == "" || resultInfo.highestRevitVersion2Support == ""
                || resultInfo.fileKey == "" || resultInfo.fileSize < 1)
            {
                return false;
            }

            newVersion._productName = ValidProductInfo[iProductId].Item1;
            newVersion._versionName = resultInfo.version;
            newVersion._applyTitle = resultInfo.title;
            newVersion._applyContent = resultInfo.content;
            // The URL is left empty because it comes from a separate request in ApplyDownloadUrl,
            // which must run before DownloadFiles.
            newVersion._applyVersionUrl = "";
            try
            {
                // The Revit year bounds must be integer strings such as "2016"; a value like
                // "2016R2" makes the whole request fail.
                newVersion._minRevitVersion = int.Parse(resultInfo.lowestRevitVersion2Support);
            }
            catch (Exception)
            {
                return false;
            }
            try
            {
                newVersion._maxRevitVersion = int.Parse(resultInfo.highestRevitVersion2Support);
            }
            catch (Exception)
            {
                return false;
            }
            newVersion._applyFileKey = resultInfo.fileKey;
            newVersion._applyFileHash = resultInfo.fileHash;
            newVersion._fileSize = resultInfo.fileSize;

            return true;
        }

        /// <summary>
        /// Failed IDs are collected first and removed after the loop, because removing entries
        /// while enumerating the dictionary throws InvalidOperationException. Always returns true,
        /// so callers must check what is left in allInstallInfos.
        /// </summary>
        public static bool ApplyDownloadUrl(Dictionary<int, Tuple<NewVersionInfo, List<OldVersionInfo>>> allInstallInfos)
        {
            List<int> listFailedProduct = new List<int>();
            foreach (var keyInfo in allInstallInfos)
            {
                bool bRet = ApplyDownloadUrl(keyInfo.Value.Item1);
                if (bRet == false)
                {
                    listFailedProduct.Add(keyInfo.Key);
                }
            }

            foreach(var iRmProduct in listFailedProduct)
            {
                allInstallInfos.Remove(iRmProduct);
            }

            return true;
        }

        /// <summary>
        /// The URL is written straight into newVersion._applyVersionUrl through the out argument. A
        /// false reply, an empty URL or any exception gives false.
        /// </summary>
        public static bool ApplyDownloadUrl(NewVersionInfo newVersion)
        {
            try
            {
                SoftPublishVersionRestProxy proxy = new SoftPublishVersionRestProxy();
                bool bRet = proxy.applyDownloadURL4SoftPublishVersion(newVersion._applyFileKey, out newVersion._applyVersionUrl);
                if ((bRet == false) || (newVersion._applyVersionUrl == ""))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// As an async void method, it returns to the caller at the first await, so completion can
        /// only be observed through action. Files are downloaded one after another in list order,
        /// and progress is reported against the combined size of all files.
        /// </summary>
        public static async void DownloadFiles(List<NewVersionInfo> allInstallInfos, Action<long, long> action)
        {
            long allSize = 0;
            foreach (var info in allInstallInfos)
            {
                allSize += info._fileSize;
            }

            long downSuccessFileSize = 0;
            foreach (var info in allInstallInfos)
            {
                Action<HWHTTPClient.bean.FileDownResult> downReportAction = null;

                // The temp file name is the file key with '/' replaced by '_'; for example, key
                // "a/b/c.zip" becomes %TEMP%\a_b_c.zip. This path is stored on info for
                // InstallNewVersion.
                string downloadZipLocalPath = info._applyFileKey;
                downloadZipLocalPath = downloadZipLocalPath.Replace('/', '_');
                info._downloadZipLocalPath = Path.Combine(Path.GetTempPath(), downloadZipLocalPath);

                HWHTTPClient.bean.FileBasicInfo fileBasicInfo = new HWHTTPClient.bean.FileBasicInfo();
                fileBasicInfo.FileHash = info._applyFileHash;
                fileBasicInfo.FileKey = info._applyFileKey;
                fileBasicInfo.Filename = downloadZipLocalPath;
                fileBasicInfo.FileSize = info._fileSize;
                fileBasicInfo.FileUrl = info._applyVersionUrl;

                try
                {
                    // The token source is local and never cancelled, so the catch below is only
                    // reached if the client cancels on its own.
                    CancellationTokenSource cancelSrc = new CancellationTokenSource();

                    // Progress is cumulative across files. With files of 100 and 50 bytes, a
                    // report of 40 gives (40,150), the full 100 gives (100,150), and then 20 of
                    // the second file gives (120,150).
                    downReportAction = (fileDownResult =>
                    {
                        long uiHasRead = 0;
                        // Only a report equal to the file's full size folds it into the finished
                        // total; partial reports are added on top without changing it.
                        if (fileDownResult.fileSize4HasDownloaded == info._fileSize)
                        {
                            downSuccessFileSize += fileDownResult.fileSize4HasDownloaded;
                            uiHasRead = downSuccessFileSize;
                            DebugLog.WriteDebugLog("进度报告:下载完成");
                        }
                        else
                        {
                            uiHasRead = downSuccessFileSize + fileDownResult.fileSize4HasDownloaded;
                        }
                        DebugLog.WriteDebugLog(uiHasRead.ToString() + "/" + allSize.ToString());

                        action(uiHasRead, allSize);
                    });
                    // Progress<T> posts callbacks to the synchronization context captured here, so
                    // action runs on the UI thread when started from it.
                    var progressReport = new Progress<HWHTTPClient.bean.FileDownResult>(downReportAction);

                    await HWHTTPClient.HWFileDownloadClient.getInstance().DownAsync(fileBasicInfo, info._downloadZipLocalPath, progressReport, cancelSrc.Token);

                }
                catch (OperationCanceledException)
                {

                }
            }
        }

        /// <summary>
        /// For each product, every step runs in its own try block, so a failure is logged and later
        /// steps still run. The exception is a failed or throwing InstallNewVersion, which skips
        /// the rest for that product. Returns true regardless of the outcome.
        /// </summary>
        public static bool InstallVersions(string destPathDic, Dictionary<int, Tuple<NewVersionInfo, List<OldVersionInfo>>> allInstallInfos, bool bDeleteOldVersion = true)
        {
            foreach (var keyInfo in allInstallInfos)
            {
                //1. 删除旧版本
                try
                {
                    if (bDeleteOldVersion)
                    {
                        // AttemptDeleteOld deletes nothing while Revit is running, and its return
                        // value is ignored here, so the new version is still installed alongside
                        // the old one.
                        AttemptDeleteOld(keyInfo.Value);
                    }
                }
                catch (Exception ex)
                {
                    DebugLog.WriteExceptionLog(ex.Message);
                }

                //2.安装新版本
                try
                {
                    bool bInst = InstallNewVersion(destPathDic, keyInfo.Value.Item1);
                    if (bInst == false)
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    DebugLog.WriteExceptionLog(ex.Message);

                    continue;
                }

                //3.清理旧的 addin文件
                try
                {
                    // This runs before AddNewAddinFile because it removes every .addin carrying
                    // the product's AddInId. Run afterwards, it would also remove the newly
                    // written files. With several old versions it repeats the same sweep, and
                    // later rounds find nothing.
                    foreach (var info in keyInfo.Value.Item2)
                    {
                        DeleteOldAddin(info._addInId);
                    }
                }
                catch (System.Exception ex)
                {
                    DebugLog.WriteExceptionLog(ex.Message);
                }

                try
                {
                    // Only product 1 has its .addin files written here.
                    if (keyInfo.Key == 1)
                    {
                        AddNewAddinFile(keyInfo.Value.Item1);
                    }
                }
                catch (Exception ex)
                {
                    DebugLog.WriteExceptionLog(ex.Message);
                }

                try
                {
                    // Must follow InstallNewVersion, which sets the _installDestPath the task file
                    // is written into.
                    CreateDeleteTaskFile(keyInfo.Value);
                }
                catch (Exception ex)
                {
                    DebugLog.WriteExceptionLog(ex.Message);
                }

                try
                {
                    AddRegistryInfo(keyInfo.Key, keyInfo.Value.Item1);
                }
                catch (Exception ex)
                {
                    DebugLog.WriteExceptionLog(ex.Message);
                }

                try
                {
                    // Products 2 and 3 get a desktop link; every product gets a Start menu folder
                    // with at least an uninstall link.
                    if (keyInfo.Key == 2 || keyInfo.Key == 3)
                    {
                        CreateDesktopShortCut(keyInfo.Key, keyInfo.Value.Item1);
                    }
                    CreateProgramMenu(keyInfo.Key, keyInfo.Value.Item1);
                }
                catch (Exception ex)
                {
                    DebugLog.WriteExceptionLog(ex.Message);
                }

            }

            return true;
        }

        /// <summary>
        /// Writes the same "Product{id}" section of install.ini that
        /// CheckLocalOldVersion_ByRegistry reads; no Windows registry is touched. The folder and an
        /// empty file are created when missing. Errors are shown in a message box and not rethrown.
        /// </summary>
        public static void AddRegistryInfo(int iProductId, NewVersionInfo newVersionInfo)
        {
            try
            {
                string strCommDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\HongWaSoft\install";
                if (Directory.Exists(strCommDataPath) == false)
                {
                    Directory.CreateDirectory(strCommDataPath);
                }

                string iniPath = Path.Combine(strCommDataPath, "install.ini");
                if (File.Exists(iniPath) == false)
                {
                    var fileStream = File.Create(iniPath);
                    fileStream.Close();
                }

                string itemGroup = "Product" + iProductId.ToString();
                IniTool.WritePrivateProfileString(itemGroup, "ProductName", newVersionInfo._productName, iniPath);
                IniTool.WritePrivateProfileString(itemGroup, "InstallLocation", newVersionInfo._installDestPath, iniPath);
                IniTool.WritePrivateProfileString(itemGroup, "ProductVersion", newVersionInfo._versionName, iniPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("AddRegistryInfo" + ex.Message);
            }
        }

        /// <summary>
        /// Blanks the three keys instead of removing the section; CheckLocalOldVersion_ByRegistry
        /// treats any empty key as no install. Does nothing when the folder or ini file is absent.
        /// </summary>
        public static void DeleteRegistryInfo(int iProductId)
        {
            try
            {
                string strCommDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\HongWaSoft\install";
                if (Directory.Exists(strCommDataPath) == false)
                {
                    return;
                }

                string iniPath = Path.Combine(strCommDataPath, "install.ini");
                if (File.Exists(iniPath) == false)
                {
                    return;
                }

                string itemGroup = "Product" + iProductId.ToString();
                IniTool.WritePrivateProfileString(itemGroup, "ProductName", "", iniPath);
                IniTool.WritePrivateProfileString(itemGroup, "InstallLocation", "", iniPath);
                IniTool.WritePrivateProfileString(itemGroup, "ProductVersion", "", iniPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("DeleteRegistryInfo" + ex.Message);
            }
        }

        /// <summary>
        /// The link is named after _productName and placed on the current user's desktop.
        /// _installDestPath must already be set by InstallNewVersion. Product 1 returns at once.
        /// </summary>
        public static void CreateDesktopShortCut(int iProductId, NewVersionInfo newVersionInfo)
        {
            if(iProductId == 1)
            {
                return;
            }

            try
            {
                string strDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string linkPath = strDesktopPath + "\\" + newVersionInfo._productName + ".lnk";

                string exePath = "";
                if (iProductId == 2)
                {
                    exePath = Path.Combine(newVersionInfo._installDestPath, "HWBuildingMaster4JZ.exe");
                }
                else if (iProductId == 3)
                {
                    exePath = Path.Combine(newVersionInfo._installDestPath, "HWBuildingMaster4JD.exe");
                }

                string workingDirectory = newVersionInfo._installDestPath;
                CreateShortCut(linkPath, "", exePath, "", workingDirectory);
            }
            catch (Exception ex)
            {
                DebugLog.WriteDebugLog(ex.Message);
                MessageBox.Show("CreateDesktopShortCut" + ex.Message);
            }
        }

        /// <summary>
        /// The link name is rebuilt from ValidProductInfo; it matches CreateDesktopShortCut because
        /// both new-version paths copy _productName from the same table.
        /// </summary>
        public static void DeleteDesktopShortCut(int iProductId)
        {
            if (iProductId == 1)
            {
                return;
            }

            try
            {
                string strDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string productName = ValidProductInfo[iProductId].Item1;
                string linkPath = strDesktopPath + "\\" + productName + ".lnk";

                if(File.Exists(linkPath))
                {
                    File.Delete(linkPath);
                }
            }
            catch (Exception ex)
            {
                DebugLog.WriteDebugLog(ex.Message);
                MessageBox.Show("DeleteDesktopShortCut" + ex.Message);
            }
        }

        /// <summary>
        /// The product's Start menu folder is deleted and recreated on each call, so stale links
        /// from an earlier install do not survive.
        /// </summary>
        public static void CreateProgramMenu(int iProductId, NewVersionInfo newVersionInfo)
        {
            try
            {
                // 程序菜单/alvotor/产品名称 
                string menuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string targetPath = menuPath + "\\alvotor\\" + newVersionInfo._productName;
                if (Directory.Exists(targetPath))
                {
                    Directory.Delete(targetPath, true);
                }
                Directory.CreateDirectory(targetPath);

                // For any product other than 2 or 3, only the uninstall link is created.
                if (iProductId == 2 || iProductId == 3) //仅建模大师 ,建立启动方式
                {
                    string startLinkPath = targetPath + "\\" + newVersionInfo._productName + ".lnk";

                    string exePath = "";
                    if (iProductId == 2)
                    {
                        exePath = Path.Combine(newVersionInfo._installDestPath, "HWBuildingMaster4JZ.exe");
                    }
                    else if (iProductId == 3)
                    {
                        exePath = Path.Combine(newVersionInfo._installDestPath, "HWBuildingMaster4JD.exe");
                    }

                    string workingDirectory = newVersionInfo._installDestPath;
                    CreateShortCut(startLinkPath, "", exePath, "", workingDirectory);
                }

                // The uninstall link runs the copy made by CopySelfToAppDirectory with "uninstall
                // <id>", which is the two-token layout GetExeMode accepts. Its icon is the one
                // InstallNewVersion copies into the shared folder.
                string uninstallLinkPath = targetPath + "\\卸载.lnk";

                string commDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\HongWaSoft\install";
                string uninstallExePath = Path.Combine(commDataPath, "HWNewUninstall.exe");
                string args = "uninstall " + iProductId.ToString();
                string workingDic = commDataPath;

                CreateShortCut(uninstallLinkPath, Path.Combine(commDataPath, "卸载.ico"), uninstallExePath, args, workingDic);
            }
            catch (Exception ex)
            {
                MessageBox.Show("CreateProgramMenu" + ex.Message);
            }
        }

        /// <summary>
        /// Only the product's own subfolder is removed; the shared parent folder is left even when
        /// it becomes empty.
        /// </summary>
        public static void DeleteProgramMenu(int iProductId)
        {
            try
            {
                // 程序菜单/alvotor/产品名称 
                string menuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string productName = ValidProductInfo[iProductId].Item1;
                string targetPath = menuPath + "\\alvotor\\" + productName;
                if (Directory.Exists(targetPath))
                {
                    Directory.Delete(targetPath, true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("DeleteProgramMenu" + ex.Message);
            }
        }

        /// <summary>
        /// Uses the Windows Script Host COM object. Save writes the .lnk file and replaces an
        /// existing one at linkPath.
        /// </summary>
        private static void CreateShortCut(string linkPath, string icoPath,
            string targetPath, string arguments, string workingDirectory)
        {
            var shell = new IWshRuntimeLibrary.WshShell();
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(linkPath);
            {
                shortcut.TargetPath = targetPath;
                shortcut.Arguments = arguments;
                shortcut.WorkingDirectory = workingDirectory;
                // An empty icoPath leaves the shortcut on its default icon, which is the target's
                // own icon.
                if (string.IsNullOrEmpty(icoPath) == false)
                {
                    shortcut.IconLocation = icoPath;
                }
                // WSH window style 1 opens the target in a normal, activated window.
                shortcut.WindowStyle = 1;

                shortcut.Save();
            }
        }

        /// <summary>
        /// Needs the downloaded or extracted zip at _downloadZipLocalPath, else returns false
        /// before touching disk. On success _installDestPath holds the new folder. That field is
        /// set before extraction, so it is filled even when extraction fails.
        /// </summary>
        public static bool InstallNewVersion(string installDicPath, NewVersionInfo newVersionInfo)
        {
            if (File.Exists(newVersionInfo._downloadZipLocalPath) == false)
            {
                return false;
            }

            if (Directory.Exists(installDicPath) == false)
            {
                Directory.CreateDirectory(installDicPath);
            }

            //① 先计算 ‘版本名称’： 如 3.0.5 => 3.0; Big ==> Big
            string strBigVersion = GetBigVersion(newVersionInfo._versionName);
            // A version without exactly three parts, e.g. "3.0", gives "" and the folder becomes
            // "<name>VBig".
            if (strBigVersion == "")
            {
                strBigVersion = "Big";
            }

            //② 得出 _installDestPath
            newVersionInfo._installDestPath = Path.Combine(installDicPath, newVersionInfo._productName + "V" + strBigVersion);
            int iDestIndex = 1;
            string strDestDic = newVersionInfo._installDestPath;
            // For version 3.0.5 under D:\Inst, the first choice is D:\Inst\<name>V3.0; if it
            // exists, <name>V3.0_1, then _2 and so on. The folder is always new, so
            // ZipFile.ExtractToDirectory never meets existing files, which would make it throw.
            while (Directory.Exists(strDestDic))
            {
                strDestDic = newVersionInfo._installDestPath + "_" + iDestIndex.ToString();
                iDestIndex++;
            }
            newVersionInfo._installDestPath = strDestDic;

            //③ 创建安装目标文件夹
            Directory.CreateDirectory(newVersionInfo._installDestPath);
            try
            {
                //④ 解压安装文件到安装文件夹
                System.IO.Compression.ZipFile.ExtractToDirectory(newVersionInfo._downloadZipLocalPath, newVersionInfo._installDestPath);

                //安装程序ICO
                string icoInZip = Path.Combine(newVersionInfo._installDestPath, "Image", "卸载.ico");
                // The uninstall icon is copied only when the shared folder lacks it, so the first
                // installed product's icon is kept.
                if (File.Exists(icoInZip))
                {
                    string commDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\HongWaSoft\install";
                    string icoInDataDic = Path.Combine(commDataPath, "卸载.ico");
                    if (File.Exists(icoInDataDic) == false)
                    {
                        if (Directory.Exists(commDataPath) == false)
                        {
                            Directory.CreateDirectory(commDataPath);
                        }
                        File.Copy(icoInZip, icoInDataDic, true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                DebugLog.WriteDebugLog(ex.Message);
                return false;
            }

            return true;
        }

        private static string GetBigVersion(string strVersion)
        {
            string[] arrVersion = strVersion.Split('.');
            if (arrVersion.Length == 3)
            {
                return arrVersion[0] + "." + arrVersion[1];
            }
            else
            {
                return "";
            }
        }

        // AddInId ==> entryName
        public static void DeleteOldAddin(string productAddinId, string rootPath)
        {
            //所有的 addin 文件 根目录
            string revitAddinsCommonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                @"\Autodesk\Revit\Addins\";

            //各个版本的 addin文件 目录
            string[] revitAddinsVersionDics = Directory.GetDirectories(revitAddinsCommonPath);
            // Unlike the one-argument overload, this deletes only .addin files whose Assembly path
            // contains rootPath, compared as a case-insensitive substring. For example, root
            // C:\P\X matches C:\P\X\2018\e.dll.
            foreach (string verDic in revitAddinsVersionDics)
            {
                var dicInfo = new DirectoryInfo(verDic);
                //搜索 addin文件
                var fileInfos = dicInfo.GetFiles("*.addin");
                foreach (var fileInfo in fileInfos)
                {
                    string addInId = GetAddInAttributeValue(fileInfo.FullName, "AddInId");
                    if (addInId.ToLower() == productAddinId.ToLower())
                    {
                        string rawEntryDllPath = GetAddInAttributeValue(fileInfo.FullName, "Assembly");
                        string itemRootPath = rawEntryDllPath.ToLower();
                        if (itemRootPath.Contains(rootPath.ToLower()))
                        {
                            try
                            {
                                File.Delete(fileInfo.FullName);
                            }
                            catch (System.Exception)
                            {
                                // When a file cannot be deleted, usually for lack of rights under
                                // CommonApplicationData, the user is asked to remove it by hand
                                // and the scan continues.
                                System.Windows.MessageBox.Show("请以管理员身份，手动删除文件：\r\n" + fileInfo.FullName);
                            }
                        }
                    }
                }
            }

        }

        // AddInId ==> entryName
        public static void DeleteOldAddin(string productAddinId)
        {
            //所有的 addin 文件 根目录
            string revitAddinsCommonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                @"\Autodesk\Revit\Addins\";

            //各个版本的 addin文件 目录
            string[] revitAddinsVersionDics = Directory.GetDirectories(revitAddinsCommonPath);
            // Deletes every matching .addin in every Revit year folder, wherever its Assembly
            // points. This is why InstallVersions calls it before writing new .addin files.
            foreach (string verDic in revitAddinsVersionDics)
            {
                var dicInfo = new DirectoryInfo(verDic);
                //搜索 addin文件
                var fileInfos = dicInfo.GetFiles("*.addin");
                foreach (var fileInfo in fileInfos)
                {
                    string addInId = GetAddInAttributeValue(fileInfo.FullName, "AddInId");
                    if (addInId.ToLower() == productAddinId.ToLower())
                    {
                        try
                        {
                            File.Delete(fileInfo.FullName);
                        }
                        catch (System.Exception)
                        {
                            System.Windows.MessageBox.Show("请以管理员身份，手动删除文件：\r\n" + fileInfo.FullName);
                        }
                    }
                }
            }

        }

        //都可以安装到：  2014, 2015, ...2017, 2018, 2019, 2020, 2021, 2022, 2023
        public static bool AddNewAddinFile(NewVersionInfo newVersionInfo)
        {
            //所有的 addin 文件 根目录
            string revitAddinsCommonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                @"\Autodesk\Revit\Addins\";

            //安装目录中，搜寻第一个 *.addin 文件
            DirectoryInfo dicInfo = new DirectoryInfo(newVersionInfo._installDestPath);
            // Only the top level of the install folder is searched, and the first .addin found is
            // the template for every Revit year.
            FileInfo[] arrFile = dicInfo.GetFiles("*.addin");
            if (arrFile.Length < 1)
            {
                return false;
            }
            string strAddinFile = arrFile[0].FullName;
            string strAddinName = Path.GetFileName(strAddinFile);
            string strDllValue = GetAddInAttributeValue(strAddinFile, "Assembly");
            // Only the DLL file name is kept from the template's Assembly value; the real location
            // is found by the recursive search below.
            strDllValue = Path.GetFileName(strDllValue);
            if (strDllValue == "")
            {
                return false;
            }

            //安装目录中，可能存在 多个版本的 addin目录(如 2018, 目录之下还包括一个 2018的目录， 应该选择 2018 目录
            //安装目录中，搜寻各个版本 addin核心文件 （ 如 2018/2018）

            //搜索安装目录的 strDllValue 文件 ;  供备选安装
            FileInfo[] arrDllInAssemblyDic = dicInfo.GetFiles(strDllValue, SearchOption.AllDirectories);
            // If the DLL named by the template is absent from the extracted files, nothing is
            // written.
            if (arrDllInAssemblyDic.Length < 1)
            {
                return false;
            }

            //以文件名称作为索引 year,  得出绝对路径
            Dictionary<string, string> dicValideAssemblyIndexByYear = new Dictionary<string, string>();

            //针对每个 Year (2014-2030)，求出能安装的版本
            if (arrDllInAssemblyDic.Length == 1)
            {
                //全部Year共享一个 addin文件
                for (int iYear = newVersionInfo._minRevitVersion; iYear <= newVersionInfo._maxRevitVersion; iYear++)
                {
                    // With one shared DLL, every year from _minRevitVersion to _maxRevitVersion
                    // maps to it; for example, 2014 to 2018 gives five keys with the same path.
                    string itemYearName = iYear.ToString();
                    dicValideAssemblyIndexByYear.Add(itemYearName, arrDllInAssemblyDic[0].FullName);
                }
            }
            else
            {
                //每个 Year 都是 不同的版本的
                foreach (FileInfo itemDllFile in arrDllInAssemblyDic)
                {
                    // With several DLLs, each one's parent folder name, when it sorts between
                    // "2014" and "2030", becomes its year key. A second DLL under another folder
                    // with the same year name makes Add throw, which InstallVersions catches and
                    // logs.
                    DirectoryInfo itemDicInfo = Directory.GetParent(itemDllFile.FullName);
                    if (string.Compare(itemDicInfo.Name, "2014") >= 0 && string.Compare(itemDicInfo.Name, "2030") <= 0
                        && itemDicInfo.Name != "" && itemDllFile.FullName != "")
                    {
                        dicValideAssemblyIndexByYear.Add(itemDicInfo.Name, itemDllFile.FullName);

                        // A year outside the supported range only triggers a warning; its entry
                        // stays in the map and is still installed.
                        int iTempMaxVersion = int.Parse(itemDicInfo.Name);
                        if (iTempMaxVersion < newVersionInfo._minRevitVersion || iTempMaxVersion > newVersionInfo._maxRevitVersion)
                        {
                            MessageBox.Show("升级包版本不匹配");
                        }
                    }
                }
            }

            if (dicValideAssemblyIndexByYear.Count < 1)
            {
                return false;
            }

            //所有版本的 addin文件 目录
            string[] revitAddinsVersionDics = Directory.GetDirectories(revitAddinsCommonPath);
            // Only Revit year folders that already exist under Addins receive a copy, so years
            // that were never set up there are skipped without creating folders.
            foreach (string verDic in revitAddinsVersionDics)
            {
                string itemAddinsDicYear = Path.GetFileName(verDic);
                if (dicValideAssemblyIndexByYear.ContainsKey(itemAddinsDicYear))
                {
                    string strItemValidDllPath = dicValideAssemblyIndexByYear[itemAddinsDicYear];
                    if (strItemValidDllPath == "")
                    {
                        continue;
                    }

                    string curAddinFile = Path.Combine(verDic, strAddinName);
                    // The template is copied over any same-named file, and its Assembly is then
                    // set to the absolute DLL path. If no Assembly element exists, the copy is
                    // removed so Revit is not left with an .addin that has no assembly.
                    File.Copy(strAddinFile, curAddinFile, true);
                    bool bRet = SetAddInAttrValue(curAddinFile, "Assembly", strItemValidDllPath);
                    if (!bRet)
                    {
                        File.Delete(curAddinFile);
                    }
                }
            }

            return true;
        }

        public static bool IsInstallRevit()
        {
            // Relies on the Revit add-in utility's list of installed Revit products; an empty list
            // counts as not installed.
            List<RevitProduct> revitProducts = RevitProductUtility.GetAllInstalledRevitProducts();
            if (revitProducts.Count < 1)
            {
                return false;
            }
            return true;
        }

        public static bool IsHaveAddinDirectory()
        {
            // Callers that scan or write .addin files need this folder, since
            // Directory.GetDirectories throws when it is missing.
            string revitAddinsCommonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Autodesk\Revit\Addins\";
            if (Directory.Exists(revitAddinsCommonPath) == false)
            {
                return false;
            }
            return true;
        }

        public static bool IsRevitRunning()
        {
            // Process names have no ".exe", so any process named exactly "revit", in any case,
            // counts.
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                if (process.ProcessName.ToLower() == "revit")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With no ID, product 2 is looked up in install.ini first, and product 3 only when 2 is
        /// not found. IDs other than 2 or 3 start nothing. Only the ini source is used, not the
        /// .addin scan.
        /// </summary>
        public static void TryStartBuildMasterProcess(int? iProductId)
        {
            List<OldVersionInfo> oldVersions = new List<OldVersionInfo>();
            if (iProductId == null)
            {
                CheckLocalOldVersion_ByRegistry(2, oldVersions);
                if (oldVersions.Count < 1)
                {
                    CheckLocalOldVersion_ByRegistry(3, oldVersions);
                }
            }
            else 
            {
                if (iProductId.Value == 2 || iProductId.Value == 3)
                {
                    CheckLocalOldVersion_ByRegistry(iProductId.Value, oldVersions);
                }
            }

            if (oldVersions.Count < 1)
            {
                return;
            }

            var info = oldVersions[0];
            // Only products 2 or 3 can reach this point, so every ID other than 2 selects the
            // product 3 executable.
            string exeName = info._productId == 2 ? "HWBuildingMaster4JZ.exe" : "HWBuildingMaster4JD.exe";
            string exePath = Path.Combine(info._rootPath, exeName);
            if (File.Exists(exePath))
            {
                Process.Start(exePath);
            }
        }

        /// <summary>
        /// Kills only the first process found with the matching name. For IDs other than 2 or 3 the
        /// name stays empty and nothing is stopped.
        /// </summary>
        public static void TryStopBuildMasterProcess(int productId)
        {
            string buildMasterName = "";
            if (productId == 2) buildMasterName = "hwbuildingmaster4jz";
            if (productId == 3) buildMasterName = "hwbuildingmaster4jd";
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                if (process.ProcessName.ToLower().Equals(buildMasterName))
                {
                    process.Kill();
                    break;
                }
            }
        }

        /// <summary>
        /// Stops at most one process with this exact lowercase name.
        /// </summary>
        public static void TryStopHwExploerProcess()
        {
            string hwExploerName = "hwexploer4zk";
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                if (process.ProcessName.ToLower().Equals(hwExploerName))
                {
                    process.Kill();
                    break;
                }
            }
        }

        /// <summary>
        /// Returns false and deletes nothing while Revit runs. Only folders whose path contains one
        /// of three product-name fragments are deleted, so a root taken from install.ini or an
        /// .addin file without those names is never removed. Failures on single folders are logged
        /// and skipped, and Item1 is not used.
        /// </summary>
        public static bool AttemptDeleteOld(Tuple<NewVersionInfo, List<OldVersionInfo>> info)
        {
            if (IsRevitRunning())
            {
                return false;
            }

            foreach (var oldVersion in info.Item2)
            {
                string strOldDest = oldVersion._rootPath;
                if (strOldDest.Contains("建模大师") || strOldDest.Contains("翻模大师") || strOldDest.Contains("族库大师"))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(strOldDest);
                    if (dirInfo.Exists)
                    {
                        try
                        {
                            dirInfo.Delete(true);
                        }
                        catch (System.Exception ex)
                        {
                            DebugLog.WriteExceptionLog(ex.Message);
                        }
                    }
                }
            }

            return true;
        }

        public static bool CreateDeleteTaskFile(Tuple<NewVersionInfo, List<OldVersionInfo>> info)
        {
            string newDest = info.Item1._installDestPath;
            // Only the first old version is considered. An old path equal to the new one, compared
            // without regard to case, returns false so the new install is never scheduled for
            // deletion.
            if (info.Item2.Count > 0)
            {
                var rawOldInfo = info.Item2[0];
                string strOldDest = rawOldInfo._rootPath;
                if (newDest.ToLower() == strOldDest.ToLower())
                {
                    return false;
                }
                // When the old folder is gone, no task file is written but true is still returned.
                if (Directory.Exists(strOldDest))
                {
                    //删除安装文件目录
                    string taskFile = Path.Combine(info.Item1._installDestPath, "install.task");
                    FileStream fs = new FileStream(taskFile, FileMode.Create, FileAccess.Write);
                    string pathStr = "删除=" + strOldDest + "$$$";
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(pathStr);
                    byte[] data2 = new byte[data.Length];
                    int iIndex2 = 0;
                    // The UTF-8 bytes of the "key=path$$$" entry are written in reverse order; for
                    // example, "ab$" (61 62 24) is stored as 24 62 61. A reader must reverse the
                    // whole file before decoding it as UTF-8.
                    for (int iIndex = data.Length - 1; iIndex >= 0; iIndex--)
                    {
                        data2[iIndex2++] = data[iIndex];
                    }
                    fs.Write(data2, 0, data2.Length);
                    fs.Close();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the text of the first element with the given name anywhere in the document, not an
        /// XML attribute; for example, "Assembly" reads &lt;Assembly&gt;…&lt;/Assembly&gt;. A
        /// missing file, a parse error or no match all return "".
        /// </summary>
        public static string GetAddInAttributeValue(string fileFullName, string attrName)
        {
            if (File.Exists(fileFullName) == false)
            {
                return "";
            }

            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops the loader from fetching external DTDs or entities while
            // reading .addin files.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(fileFullName);
            }
            catch (Exception)
            {
                return "";
            }

            XmlNode node = xmlDoc.SelectSingleNode("//" + attrName);
            if (node != null)
            {
                return node.InnerText;
            }

            return "";
        }

        /// <summary>
        /// Replaces the text of the first element with that name and saves over the same file.
        /// Returns false for a missing or unparsable file, or when the element is absent, and then
        /// nothing is written.
        /// </summary>
        public static bool SetAddInAttrValue(string fileFullName, string attrName, string value)
        {
            if (File.Exists(fileFullName) == false)
            {
                return false;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(fileFullName);
            }
            catch (Exception)
            {
                return false;
            }

            XmlNode node = xmlDoc.SelectSingleNode("//" + attrName);
            if (node != null)
            {
                node.InnerText = value;
                xmlDoc.Save(fileFullName);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the running executable into the shared install folder as HWNewUninstall.exe,
        /// replacing any earlier copy. This is the program the Start menu uninstall link starts.
        /// Errors are shown in a message box and not rethrown.
        /// </summary>
        public static void CopySelfToAppDirectory()
        {
            try
            {
                // 复制自身到 3.代码目录
                string strCommDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\HongWaSoft\install";
                if (Directory.Exists(strCommDataPath) == false)
                {
                    Directory.CreateDirectory(strCommDataPath);
                }

                string destExePath = Path.Combine(strCommDataPath, "HWNewUninstall.exe");
                var processModule = Process.GetCurrentProcess().MainModule;
                string selfFullName = processModule.FileName;
                File.Copy(selfFullName, destExePath, true);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("CopySelf" + ex.Message);
            }
        }
        #endregion
    }
}
