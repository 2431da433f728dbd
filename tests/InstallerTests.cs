/*
 * Tests the installer's static logic in InstallProcess and Program, with
 * SoftPublishVersionRestProxy pointed at the local VersionServer. It covers command-line parsing,
 * choosing and downloading the newest packages, installing into versioned folders, finding old
 * installs through install.ini and add-in manifests, and reporting. The static constructor runs
 * first; reading VersionServerHost.Server there also starts that server. xUnit builds a new
 * instance for each test, so the constructor prepares the folder tree every time, and Dispose
 * removes only the top folders that were not there before. Tests share install.ini and the
 * manifest folders, so each test deletes the files it wrote.
 */
using HWCommonTool.IniTool;
using HWHTTPClient.common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TalnoRix;
using TalnoRix.api.rest;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The installer's code behind the windows, against VersionServer. Under Mono the common data
    /// folder is /usr/share; the folders made there are removed again, and the registry is kept
    /// in a folder of its own.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        private static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static readonly string Addins = Path.Combine(CommonData, "Autodesk", "Revit", "Addins");
        private static readonly string InstallIni = Path.Combine(CommonData, "HongWaSoft", "install", "install.ini");
        /// <summary>
        /// Top-level folders that were missing before this test ran. Only these are deleted in
        /// Dispose, so folders that already existed are left alone.
        /// </summary>
        private readonly List<string> created = new List<string>();

        static InstallerTests()
        {
            // Registry writes, such as those in the Revit registry test, then land in a fresh temp
            // folder and never in a shared registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TempDir());
            // Every proxy call then goes to the local VersionServer.
            SoftPublishVersionRestProxy._serverDomainName = VersionServerHost.Server;
        }

        public InstallerTests()
        {
            // This check must run before the CreateDirectory calls below, because after them both
            // folders always exist.
            foreach (string dir in new[] { Path.Combine(CommonData, "Autodesk"), Path.Combine(CommonData, "HongWaSoft") })
            {
                if (!Directory.Exists(dir))
                {
                    created.Add(dir);
                }
            }
            Directory.CreateDirectory(Path.Combine(Addins, "2019"));
            Directory.CreateDirectory(Path.Combine(Addins, "2020"));
            Directory.CreateDirectory(Path.GetDirectoryName(InstallIni));
        }

        public void Dispose()
        {
            // Recursive delete, because the test files and year subfolders live inside these
            // folders.
            created.ForEach(dir => Directory.Delete(dir, true));
        }

        private static string TempDir()
        {
            // A GUID in the name gives each call a new, empty folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid())).FullName;
        }

        /// <summary>
        /// The mode and the out values, joined by spaces.
        /// </summary>
        private static string Mode(params string[] args)
        {
            // GetExeMode returns the mode and fills seven out values. Unset strings join as empty
            // fields, which produces the runs of spaces seen in the expected strings.
            int updateProductId, bSilent, uninstallProductId;
            string curVersion, maxVersionCanUse, hwServer, userid;
            InstallProcess.ExeType exeType = InstallProcess.GetExeMode(args, out updateProductId, out curVersion, out maxVersionCanUse,
                out bSilent, out uninstallProductId, out hwServer, out userid);
            return string.Join(" ", exeType, updateProductId, curVersion, maxVersionCanUse, bSilent, uninstallProductId, hwServer, userid);
        }

        [Fact]
        public void TheCommandLineChoosesInstallUpdateUninstallOrNothing()
        {
            Assert.StartsWith("eInstall", Mode());
            // The arguments are, in order: mode, product id, current version, maximum usable
            // version, silent flag, server and user id.
            Assert.Equal("eUpdate 2 1.0.0 3.0.0 1 0 127.0.0.1:8080 u1", Mode("update", "2", "1.0.0", "3.0.0", "1", "127.0.0.1:8080", "u1"));
            // An empty server and an empty user id are replaced by the defaults
            // update.server.example and youke.
            Assert.Equal("eUpdate 2 1.0.0 3.0.0 0 0 update.server.example youke", Mode("update", "2", "1.0.0", "3.0.0", "0", "", ""));
            // For "uninstall 3" only uninstallProductId is set (3). The update fields stay 0 or
            // empty, which gives "eUninstall 0   0 3  ".
            Assert.Equal("eUninstall 0   0 3  ", Mode("uninstall", "3"));

            // Each of these falls back to eOther: too few update arguments, unknown product 9, an
            // empty current version, unknown product 4, and a non-numeric id.
            Assert.StartsWith("eOther", Mode("update", "2", "1.0.0"));
            Assert.StartsWith("eOther", Mode("update", "9", "1.0.0", "3.0.0", "0", "s", "u"));
            Assert.StartsWith("eOther", Mode("update", "2", "", "3.0.0", "0", "s", "u"));
            Assert.StartsWith("eOther", Mode("uninstall", "4"));
            Assert.StartsWith("eOther", Mode("uninstall", "x"));
        }

        [Fact]
        public void TheNewestVersionsAreDownloadedWithProgressAndInstalledIntoVersionedFolders()
        {
            // _allInstallInfos is static, so it is cleared to keep entries left by other tests out
            // of the key check.
            Program._allInstallInfos.Clear();
            Assert.True(InstallProcess.PreparAllInfos(Program._mainInstallProductId, Program._requestVersion, Program._bContainOtherProduct, Program._allInstallInfos));
            Assert.Equal(new[] { 1, 2, 3 }, Program._allInstallInfos.Keys.OrderBy(key => key));
            NewVersionInfo main = Program._allInstallInfos[1].Item1;
            string package = VersionServerHost.PackagePath(1, "2.0.0");
            // Product 1 has packages 1.0.0 and 2.0.0, and the newest is chosen. Its size and hash
            // come from the 300000-byte package file, and the year range comes from its json
            // sidecar.
            Assert.Equal(Tuple.Create("族库大师", "2.0.0", new FileInfo(package).Length, QETag.calcETag(package), 2016, 2020),
                Tuple.Create(main._productName, main._versionName, main._fileSize, main._applyFileHash, main._minRevitVersion, main._maxRevitVersion));
            // Product 3 has 2.1.0 and 0.9.0, and 2.1.0 is the newer of the two.
            Assert.Equal("2.1.0", Program._allInstallInfos[3].Item1._versionName);

            InstallProcess.ApplyDownloadUrl(Program._allInstallInfos);
            Assert.Equal(VersionServerHost.FileUrl(2, "3.0.5"), Program._allInstallInfos[2].Item1._applyVersionUrl);

            List<NewVersionInfo> newVersions = Program.GetNewVersionInfos();
            // Deleting the temp files named after each file key, with / replaced by _, forces a
            // real download.
            newVersions.ForEach(info => File.Delete(Path.Combine(Path.GetTempPath(), info._applyFileKey.Replace('/', '_'))));
            long total = newVersions.Sum(info => info._fileSize);
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The callback receives bytes read and the overall size. done is set only when both
            // equal the total of every package's size.
            InstallProcess.DownloadFiles(newVersions, (read, all) =>
            {
                if (read == total && all == total)
                {
                    done.Set();
                }
            });
            Assert.True(done.Wait(60000));

            string dest = TempDir();
            NewVersionInfo jz = Program._allInstallInfos[2].Item1;
            Assert.True(InstallProcess.InstallNewVersion(dest, jz));
            string first = jz._installDestPath;
            // The folder name is the product name plus major.minor, so 3.0.5 gives "V3.0".
            Assert.Equal(Path.Combine(dest, "建模大师（建筑）V3.0"), first);
            // The zip entry's text is its own name, so reading it back proves the archive was
            // extracted.
            Assert.Equal("HWBuildingMaster4JZ.exe", File.ReadAllText(Path.Combine(first, "HWBuildingMaster4JZ.exe")));
            // A second install into the same destination does not reuse the first folder; it gets
            // "_1" appended.
            Assert.True(InstallProcess.InstallNewVersion(dest, jz));
            Assert.Equal(first + "_1", jz._installDestPath);

            // The old folder is queued for deletion in a task file whose bytes run backwards.
            Assert.True(InstallProcess.CreateDeleteTaskFile(Tuple.Create(jz, new List<OldVersionInfo> { new OldVersionInfo { _rootPath = first } })));
            byte[] task = File.ReadAllBytes(Path.Combine(jz._installDestPath, "install.task"));
            // Reversing the bytes gives, after decoding, the task key, "=", the old root, and the
            // "$$$" terminator.
            Assert.Equal("删除=" + first + "$$$", Encoding.UTF8.GetString(task.Reverse().ToArray()));
        }

        [Fact]
        public void TheOldVersionIsTheInstallIniRecordWhileItIsComplete()
        {
            string root = Path.Combine(TempDir(), "建模大师（机电）V2.1");
            IniTool.WritePrivateProfileString("Product2", "ProductName", "建模大师（建筑）", InstallIni);
            IniTool.WritePrivateProfileString("Product3", "ProductName", "建模大师（机电）", InstallIni);
            IniTool.WritePrivateProfileString("Product3", "InstallLocation", root, InstallIni);
            // The section and key are written in lower case, yet 2.1.0 is expected back, so the
            // lookup must not depend on case.
            IniTool.WritePrivateProfileString("product3", "productVersion", "2.1.0", InstallIni);

            List<OldVersionInfo> oldVersions = new List<OldVersionInfo>();
            InstallProcess.CheckLocalOldVersion_ByRegistry(3, oldVersions);
            OldVersionInfo old = Assert.Single(oldVersions);
            // For product 3 the entry dll is expected at root/2016/TransMasterEntry4E.dll.
            Assert.Equal(Tuple.Create(root, Path.Combine(root, "2016", "TransMasterEntry4E.dll"), "2.1.0"), Tuple.Create(old._rootPath, old._entryDllPath, old._versionName));

            // Product2 has no location: not installed. Uninstalling blanks Product3's keys.
            InstallProcess.CheckLocalOldVersion_ByRegistry(2, oldVersions);
            IniTool.WritePrivateProfileString("Product3", "InstallLocation", "", InstallIni);
            InstallProcess.CheckLocalOldVersion_ByRegistry(3, oldVersions);
            Assert.Single(oldVersions);
            // Removing the shared ini keeps its records out of later tests.
            File.Delete(InstallIni);
        }

        [Fact]
        public void TheOldVersionsAreTheRootsThatTheManifestsOfEachRevitYearName()
        {
            string root = Path.Combine(TempDir(), "族库大师V1.2");
            // Both year manifests name the same root, and the single result shows they are merged
            // into one old version.
            WriteManifest("2019", root);
            WriteManifest("2020", root);
            // A manifest whose AddInId belongs to another add-in must be ignored.
            File.WriteAllText(Path.Combine(Addins, "2020", "Other.addin"), "<RevitAddIns><AddIn><Assembly>/x/Other.dll</Assembly><AddInId>other</AddInId></AddIn></RevitAddIns>");
            Directory.CreateDirectory(root);
            // BigVersion in the root's version.ini supplies the old version's name, 1.2.9.
            IniTool.WritePrivateProfileString("VersionInfo", "BigVersion", "1.2.9", Path.Combine(root, "version.ini"));

            List<OldVersionInfo> oldVersions = new List<OldVersionInfo>();
            InstallProcess.CheckLocalOldVersion_ByAddinFile(1, oldVersions);
            OldVersionInfo old = Assert.Single(oldVersions);
            Assert.Equal(Tuple.Create(root, "1.2.9"), Tuple.Create(old._rootPath, old._versionName));

            // Without version.ini each product has its default version; a folder beyond the year
            // range is the root itself.
            File.Delete(Path.Combine(root, "version.ini"));
            // Product 1's default version is 1.2.8.
            Assert.Equal("1.2.8", InstallProcess.GetProductVersion(1, root));
            Assert.Equal(Path.Combine(root, "2031"), InstallProcess.GetRootPathFromEntryDllPath(Path.Combine(root, "2031", "HWFamilyLibMaster.dll")));
            DeleteManifests();
        }

        /// <summary>
        /// Product 1's manifest for a Revit year, naming its entry dll under root.
        /// </summary>
        private static void WriteManifest(string year, string root)
        {
            // The AddInId is written upper-cased, so the test relies on it being matched
            // regardless of case.
            File.WriteAllText(Path.Combine(Addins, year, "HWFamilyLibMaster.addin"),
                "<RevitAddIns><AddIn Type=\"Application\"><Assembly>" + Path.Combine(root, year, "HWFamilyLibMaster.dll") +
                "</Assembly><AddInId>" + InstallProcess.ValidProductInfo[1].Item2.ToUpper() + "</AddInId></AddIn></RevitAddIns>");
        }

        private static void DeleteManifests()
        {
            // Removes every manifest in every year folder, including Other.addin.
            foreach (string addin in Directory.GetFiles(Addins, "*.addin", SearchOption.AllDirectories))
            {
                File.Delete(addin);
            }
        }

        [Fact]
        public void AnUpdateReplacesTheVersionThatTheManifestsNameBeforeInstallIniWithTheServersNewest()
        {
            IniTool.WritePrivateProfileString("Product1", "ProductName", "族库大师", InstallIni);
            // install.ini records product 1 at V1.0 with version 1.0.0.
            IniTool.WritePrivateProfileString("Product1", "InstallLocation", Path.Combine(TempDir(), "族库大师V1.0"), InstallIni);
            IniTool.WritePrivateProfileString("Product1", "ProductVersion", "1.0.0", InstallIni);
            string root = Path.Combine(TempDir(), "族库大师V1.2");
            // The manifest names a different root, and that root has no version.ini.
            WriteManifest("2020", root);

            List<OldVersionInfo> oldVersions = new List<OldVersionInfo>();
            NewVersionInfo newVersion = new NewVersionInfo();
            // An empty requested version asks for the newest. The manifest's root is expected to
            // win over install.ini, with product 1's default version 1.2.8.
            Assert.True(InstallProcess.PreparInstallInfo(1, "", oldVersions, newVersion, true));
            OldVersionInfo old = Assert.Single(oldVersions);
            Assert.Equal(Tuple.Create(root, "1.2.8"), Tuple.Create(old._rootPath, old._versionName));
            Assert.Equal("2.0.0", newVersion._versionName);
            DeleteManifests();
            File.Delete(InstallIni);
        }

        [Fact]
        public void OffersWithANonNumericRevitYearOrAnUnknownFileKeyAreDropped()
        {
            // Product 3's 0.9.0 package gives "20x6" as its lowest year, which is not a number, so
            // preparation fails.
            Assert.False(InstallProcess.PreparInstallInfo(3, "0.9.0", new List<OldVersionInfo>(), new NewVersionInfo()));

            var allInstallInfos = new Dictionary<int, Tuple<NewVersionInfo, List<OldVersionInfo>>>
            {
                { 1, Tuple.Create(new NewVersionInfo { _applyFileKey = "1/2.0.0.zip" }, new List<OldVersionInfo>()) },
                { 2, Tuple.Create(new NewVersionInfo { _applyFileKey = "2/9.9.9.zip" }, new List<OldVersionInfo>()) }
            };
            // The server has no file for key 2/9.9.9.zip, so entry 2 is removed and entry 1 is
            // kept.
            InstallProcess.ApplyDownloadUrl(allInstallInfos);
            Assert.Equal(new[] { 1 }, allInstallInfos.Keys);
        }

        [Fact]
        public void RevitCountsAsInstalledOnceTheRegistryRecordsOne()
        {
            // MONO_REGISTRY_PATH points at a fresh folder, so no year key exists at the start.
            Assert.False(InstallProcess.IsInstallRevit());
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Autodesk\Revit\Autodesk Revit 2020").Close();
            Assert.True(InstallProcess.IsInstallRevit());
            // Deleting the whole tree leaves no key behind for other tests.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Autodesk\Revit");
        }

        [Fact]
        public void InstallAndUpdateReportThemselvesWithTheMachineName()
        {
            SoftPublishVersionRestProxy proxy = new SoftPublishVersionRestProxy();
            proxy.reportInstallClient(2, "3.0.5", Environment.MachineName);
            proxy.reportUpdateClient(1, "u1", "2.0.0", Environment.MachineName);

            // VersionServer appends each report to reports.log in its packages folder, one line
            // per report: method name, then its arguments joined by spaces.
            string[] reports = File.ReadAllLines(Path.Combine(VersionServerHost.Packages, "reports.log"));
            Assert.Contains("reportInstallClient 2 3.0.5 " + Environment.MachineName, reports);
            Assert.Contains("reportUpdateClient 1 u1 2.0.0 " + Environment.MachineName, reports);
        }
    }
}
