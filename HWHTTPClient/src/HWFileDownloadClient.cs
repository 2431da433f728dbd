using HWFile.download.core.task;
using HWHTTPClient.bean;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace HWHTTPClient
{
    /// <summary>
    /// Runs FileDownloader.DownWithRetry off the caller's thread; a URL that is already downloading
    /// gets the running task back instead of a second download.
    /// </summary>
    public class HWFileDownloadClient
    {
        //下载任务map：URL ==> 正在运行的下载任务，FileDownloader结束时移除
        internal static readonly object locker = new object();
        internal static Dictionary<string, Task<bool>> fileDownTaskMap = new Dictionary<string, Task<bool>>();

        public Task<bool> DownAsync(FileBasicInfo fileBasicInfo, string localPath2SaveFile, IProgress<FileDownResult> progress, CancellationToken cancel)
        {
            var netPath = fileBasicInfo.FileUrl.Trim();
            // The entry is added under the lock, so DownWithRetry's finally, which takes the same
            // lock, can't remove it before it is there.
            lock (locker)
            {
                Task<bool> task;
                if (!fileDownTaskMap.TryGetValue(netPath, out task))
                {
                    task = Task.Run(() => FileDownloader.DownWithRetry(fileBasicInfo, localPath2SaveFile, progress, cancel));
                    fileDownTaskMap[netPath] = task;
                }
                return task;
            }
        }

        private static HWFileDownloadClient myHWFileDownloadClient = new HWFileDownloadClient();

        public static HWFileDownloadClient getInstance() { return myHWFileDownloadClient; }
    }
}
