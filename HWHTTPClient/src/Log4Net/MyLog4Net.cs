/*
 * Configures log4net from log4net.config in the application's config directory, then points every
 * file appender at a chosen file in a "log" folder under the application root. initLog4Net has to
 * call initDir first, because both directory fields stay null until initDir sets them.
 */
using System;
using System.IO;

using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Repository;
using HWCommonTool.PathTool;

namespace HWHTTPClient.Log4Net
{
    public class MyLog4Net
    {
        private static string _appRootDir = HWPathUtility.GetRootPath();
        private static string _logDir = null;
        private static string _confDir = null;

        public static void initLog4Net(String fileName)
        {
            initDir();

            //加载log4net配置文件
            XmlConfigurator.Configure(new FileInfo(Path.Combine(_confDir, "log4net.config")));
            //重新设置Log的输出位置
            ILoggerRepository rep = LogManager.GetRepository();
            IAppender[] appenders = rep.GetAppenders();
            foreach (IAppender item in appenders)
            {
                FileAppender fileAppender = item as FileAppender;
                if (null != fileAppender)
                {
                    // Every FileAppender gets the same file name. ActivateOptions makes log4net
                    // apply the new File path; without it the appender keeps the path from the
                    // config.
                    fileAppender.File = Path.Combine(_logDir, fileName);
                    fileAppender.ActivateOptions();
                }
            }
        }

        /// <summary>
        /// 创建log文件夹并设置配置目录
        /// </summary>
        private static void initDir()
        {
            //log存储目录
            if (null == _logDir)
            {
                // Computed only on the first call and created if missing, while _confDir is read
                // again on every call.
                _logDir = Path.Combine(_appRootDir, "log");
                if (!Directory.Exists(_logDir))
                    Directory.CreateDirectory(_logDir);
            }

            //配置目录
            _confDir = HWPathUtility.GetConfigDirectory();
        }
    }
}
