/*
 * Holds one offered version: its name, size, file key and hash, download and install paths, and a
 * supported Revit year range that defaults to 2014 through 2018.
 */
using System;

namespace TalnoRix
{
    public class NewVersionInfo
    {
        public Int64 _fileSize = 0;

        public string _productName = "";
        public string _versionName = "";
        public string _applyTitle = "";
        public string _applyContent = "";
        public string _applyFileKey = "";
        public string _applyFileHash = "";
        public string _applyVersionUrl = "";
        public string _downloadZipLocalPath = "";
        public string _installDestPath = "";
        public int _minRevitVersion = 2014;
        public int _maxRevitVersion = 2018;

    }
}
