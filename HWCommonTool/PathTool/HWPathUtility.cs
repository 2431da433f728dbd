/*
 * Builds paths from the app domain's base directory, the program's folder; the config folder is
 * its "config" subfolder.
 */
using System;
using System.IO;

namespace HWCommonTool.PathTool
{
    public class HWPathUtility
    {
        //程序根目录
        public static string GetRootPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        //配置目录
        public static string GetConfigDirectory()
        {
            return Path.Combine(GetRootPath(), "config");
        }
    }
}
