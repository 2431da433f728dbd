/*
 * Describes one installed version, whose root path and entry DLL DownloadWindow checks for
 * existence.
 */
namespace TalnoRix
{
    public class OldVersionInfo
    {
        public int _productId = 0;
        public string _addInId = "";

        public string _rootPath="";

        public string _entryDllPath = "";

        public string _versionName = "";
    }
}
