/*
 * Downloads one remote file to a local path with retries, reuses a partial file when it can, and
 * checks the result against the expected hash. DownWithRetry calls Down up to seven times and
 * sleeps longer after each failure. It stops sending a Range header once a reported hash mismatch
 * or a second failure has occurred. In its finally block it removes the URL from the client's
 * shared task map under that map's lock. Down decides whether to skip, restart or append to the
 * local file, then streams the response into it while reporting copied progress values. It then
 * hashes the file with QETag and reports success or an error. True from Down means stop, which
 * covers a success, a cancel, an error that is not retried, or a network error on the last try;
 * false asks for another attempt.
 */
using HWHTTPClient;
using HWHTTPClient.bean;
using HWHTTPClient.common;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace HWFile.download.core.task
{
    /// <summary>
    /// Downloads one file to a local path. It resumes by appending, verifies the hash, retries, and
    /// reports each moment through a FileDownResult of its own.
    /// </summary>
    class FileDownloader
    {
        /// <summary>
        /// Retries after the first try, so the loop below makes at most 6 + 1 = 7 calls to Down.
        /// </summary>
        public const int maxRetryTimes_downNetException = 6;
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //日志管理器
    /// <summary>
    /// 100000 ms, that is 100 seconds, set as HttpWebRequest.Timeout on each attempt's request.
    /// </summary>
    public const int timeout4Request = 1000 * 100;
    public static bool DownWithRetry(FileBasicInfo fileBasicInfo, string localPath2SaveFile, IProgress<FileDownResult> progress, CancellationToken cancel)
    {
        try
        {
            bool isFinishDown = false;
            bool isLastTimes4Retry = false;
            bool disableRangeSetting = false;
            bool isRightFingerprint = false;
            int startTimes4Down = 1;
            // Attempt n sleeps n seconds after failing, so seven failed attempts add 1+2+…+7 = 28
            // seconds of waiting. A failing seventh attempt is followed by its sleep before the
            // loop ends.
            for (startTimes4Down = 1; startTimes4Down <= maxRetryTimes_downNetException + 1; startTimes4Down++)
            {
                // Only the seventh attempt is marked last. On that attempt Down reports network
                // errors to progress and returns true instead of asking for another try, and it
                // logs the offline error.
                if (startTimes4Down == (maxRetryTimes_downNetException + 1))
                {
                    isLastTimes4Retry = true;
                }
                else
                {
                    isLastTimes4Retry = false;
                }

                // A true result ends the loop, and isFinishDown keeps it as this method's return
                // value.
                if ((isFinishDown = Down(fileBasicInfo, localPath2SaveFile, progress, cancel, isLastTimes4Retry, out isRightFingerprint, disableRangeSetting)))
                {
                    break;
                }


                // A hash mismatch that Down reported leaves isRightFingerprint false. Every later
                // attempt then goes without a Range header, because disableRangeSetting is never
                // set back to false.
                if (!isRightFingerprint)
                {
                    disableRangeSetting = true;
                }

                // From the second failure on, Range stays off whatever the hash. Attempts 1 and 2
                // may resume, while attempts 3 to 7 fetch the whole file.
                if (startTimes4Down >= 2)
                {
                    disableRangeSetting = true;
                }

                log.Error("第" + startTimes4Down + "次请求失败，休眠" + startTimes4Down + "秒后继续重试。" + "当前线程ID为：" + Thread.CurrentThread.ManagedThreadId);


                System.Threading.Thread.Sleep(startTimes4Down * 1000);
            }

            // Reached only when no attempt returned true, which means all seven failed in ways
            // that Down retries.
            if (!isFinishDown)
            {
                log.Error("重试了" + maxRetryTimes_downNetException + "次还是失败了，不再进行重试。" + "当前线程ID为：" + Thread.CurrentThread.ManagedThreadId);
            }
            log.Info("下载结束，没有发生异常！");
            return isFinishDown;
        }
        catch (Exception e)
        {
            // An exception thrown out of the loop gives false; the cleanup in the finally block
            // below still runs.
            log.Error("下载过程发生异常：", e);
            return false;
        }
        finally
        {
            try
            {
                //清理从下载任务map中移除
                Monitor.Enter(HWFileDownloadClient.locker);
                // The map is keyed by the trimmed URL, and the entry is removed whether the
                // download succeeded, failed or threw.
                var netPath = fileBasicInfo.FileUrl.Trim();
                if (HWFileDownloadClient.fileDownTaskMap.ContainsKey(netPath))
                {
                    HWFileDownloadClient.fileDownTaskMap.Remove(netPath);
                }
                Monitor.Exit(HWFileDownloadClient.locker);
            }
            catch (Exception e)
            {
                log.Error("下载结束后的清理过程发生异常：", e);
            }
        }
    }

    /// <summary>
    /// A copy of the result's values now: a handler that runs later, such as Progress&lt;T&gt;'s,
    /// must not read values changed after the report.
    /// </summary>
    private static FileDownResult Snapshot(FileDownResult fileDownResult)
    {
        return new FileDownResult
        {
            fileBasicInfo = fileDownResult.fileBasicInfo,
            fileSize4HasDownloaded = fileDownResult.fileSize4HasDownloaded,
            FileLocalPath2Saved = fileDownResult.FileLocalPath2Saved,
            fileDownError = fileDownResult.fileDownError
        };
    }

    /*
     * 下载文件
     * 
     * 分块读数据写入文件的过程。
     */
    private static bool Down(FileBasicInfo fileBasicInfo, string localPath2SaveFile, IProgress<FileDownResult> progress, CancellationToken cancel, bool isLastTimes4Retry, out bool isRightFingerprint, bool disableRangeSetting = false)
    {
        // Starts true and only the hash-mismatch branch clears it, so no other outcome by itself
        // turns off Range in DownWithRetry.
        isRightFingerprint = true;
        //组装一下本地路径
        localPath2SaveFile = Path.GetFullPath(localPath2SaveFile);
        log.Debug("开始执行下载任务:" + fileBasicInfo.Filename + " 当前的线程ID为：" + Thread.CurrentThread.ManagedThreadId);
        String localFileFingerPrint = null;//文件整体的qiniuEtag
        bool isFinishDown = true;//标示个下载过程是不是正常的下载完成
        FileDownResult fileDownResult = new FileDownResult();
        fileDownResult.fileBasicInfo = fileBasicInfo;
        FileStream fs = null;
        Stream stream = null;
        long hasReceivedContentLength = 0;//本次下载期间得到的文件大小--虽然文件大小和文件内容长度使用long来存储，但是实际的长度不能大于2G
        try
        {
            fileDownResult.FileLocalPath2Saved = localPath2SaveFile;

            //这两段逻辑计算没有下载的数据会从什么地方开始下载
            if (File.Exists(localPath2SaveFile))
            {
                FileInfo localFile = new FileInfo(localPath2SaveFile);
                // A file that already exists has two cases. Same size with a matching hash returns
                // at once, and same size with a wrong hash is deleted and restarted. Any other
                // size, smaller or larger, is opened for appending.
                if (localFile.Length == fileBasicInfo.FileSize) //本地的大小和服务的保持一致
                {
                    // The whole file is hashed only when its size already equals FileSize, since a
                    // file of another size cannot be the complete one.
                    localFileFingerPrint = QETag.calcETag(localPath2SaveFile);
                    if (fileBasicInfo.FileHash.Equals(localFileFingerPrint))
                    {
                        log.Info("文件存在，且已经是完整下载好了的文件，则直接触发完成下载事件,下载方法直接返回，不再继续执行。");
                        fileDownResult.fileSize4HasDownloaded = fileBasicInfo.FileSize;
                        if (progress != null)
                        {
                            progress.Report(Snapshot(fileDownResult));
                        }
                        isFinishDown = true;
                        return isFinishDown;
                    }
                    else
                    {
                        log.Error("本地已经存在相同大小的同名文件，但是文件指纹不对，删除重新开始下载。");
                        File.Delete(localPath2SaveFile);
                        fs = new FileStream(localPath2SaveFile, FileMode.Create);
                    }
                }
                else
                {
                    // Append places writes at the current end, so new bytes follow the partial
                    // content, and fs.Length then gives the resume offset.
                    fs = new FileStream(localPath2SaveFile, FileMode.Append, FileAccess.Write, FileShare.Write);
                }
            }
            else
            {
                // The path is split on the platform's separator. GetFullPath above has made it
                // absolute, so a separator is present.
                int last = localPath2SaveFile.LastIndexOf(Path.DirectorySeparatorChar);
                string dir = localPath2SaveFile.Substring(0, last);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                fs = new FileStream(localPath2SaveFile, FileMode.Create);
            }

            // The connection check comes after the file is opened. Returning false lets the
            // finally block close fs and lets DownWithRetry try again.
            bool isConnected = HWNetUtil.isConnected();
            if (!isConnected)
            {
                if (isLastTimes4Retry)
                {
                    log.Error("下载过程发生异常：网络错误，请检查你的网络！");
                }
                isFinishDown = false;
                return isFinishDown;
            }


            // This is the resume offset. For example, a 3000-byte partial file makes the request
            // ask for bytes from 3000 onward, and progress counts from 3000 rather than from zero.
            hasReceivedContentLength = fs.Length;
            var req = (HttpWebRequest)WebRequest.Create(fileBasicInfo.FileUrl);
			// Compressed responses are unpacked by the runtime, so the bytes written to disk are
			// the decoded content that the hash is checked against.
			req.Headers.Add("Accept-Encoding", "gzip, deflate");
			req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			req.Accept = "*/*";
			req.UserAgent = "hwclient";
            req.Timeout = timeout4Request;
            log.Info("****显示给Timeout赋值之后的值为：" + req.Timeout);
            log.Info("****未显示给ReadWriteTimeout赋值之前的值为：" + req.ReadWriteTimeout);
            // With Range off, a partial file still leaves hasReceivedContentLength above zero, so
            // the status check below rewrites the file from the start.
            if (disableRangeSetting)
            {
                log.Info("禁用断点下载支持（不设置range头）");
            }
            else if (hasReceivedContentLength > 0)
            {
                // Only the bytes missing from the partial file are asked for.
                req.AddRange(hasReceivedContentLength);
            }
            // GetResponse throws WebException for an error status or a timeout, and that exception
            // goes to the WebException catch.
            var response = req.GetResponse();
            if (hasReceivedContentLength > 0 && ((HttpWebResponse)response).StatusCode != HttpStatusCode.PartialContent)
            {
                // Without a range, or when the server ignores it, the whole file comes and replaces
                // the bytes on disk.
                fs.Close();
                fs = new FileStream(localPath2SaveFile, FileMode.Create);
                hasReceivedContentLength = 0;
            }
            var contentLength = response.ContentLength;
			log.Info(fileBasicInfo.Filename + "文件的下载响应的内容长度头的取值为：" + contentLength);
            stream = response.GetResponseStream();
            //从stream读取的Buffer大小 
            Byte[] buffer = new byte[1024 * 10];//本次读取的字节数
            int length;
            log.Debug("开始从服务器上接收文件数据...");
            // Reads 10 KiB at a time until Read returns 0 at the end of the body. Each chunk is
            // written to disk before the counter moves.
            while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                fs.Write(buffer, 0, length);
                hasReceivedContentLength += length;
				// Progress below FileSize is reported during the copy. The full-size report waits
				// for the hash check, so a listener never sees full size for a file that then
				// fails verification.
				if (hasReceivedContentLength < fileBasicInfo.FileSize) { 
                	fileDownResult.fileSize4HasDownloaded = hasReceivedContentLength;
                	if (progress != null)
                	{
                    	progress.Report(Snapshot(fileDownResult));
                	}
				}
                // Cancellation is checked only between chunks, after a chunk is written, so a
                // cancelled download leaves its partial file on disk for a later resume.
                cancel.ThrowIfCancellationRequested();
            }
            log.Debug("从服务器上接收文件数据完成。");

            // Both streams are closed before hashing so that QETag reads the complete, flushed
            // file.
            fs.Close();
            stream.Close();

            //服务器返回流数据之后--看下载回来的文件是不是正确
            //校验客户端下载回来的文件和存储在服务端的file在内容大小和内容上是否保持一致，能够说明--接收的文件是正确的。
            localFileFingerPrint = QETag.calcETag(localPath2SaveFile);
            log.Debug(fileBasicInfo.Filename + "文件下载完成，qetag为：" + localFileFingerPrint);
            // String equality is exact, so the expected FileHash must be in the same URL-safe
            // Base64 form that QETag produces.
            if (localFileFingerPrint.Equals(fileBasicInfo.FileHash))
            {
                //当服务器返回数据完成之后的进度汇报，表示下载进度了了
               fileDownResult.fileSize4HasDownloaded
                    = fileBasicInfo.FileSize;

                if (progress != null)
                {
                    progress.Report(Snapshot(fileDownResult));
                }
                isFinishDown = true;
                return isFinishDown;
            }
            else
            {
                log.Error(localPath2SaveFile + "下载结束，但是下载下来的文件指纹不对！程序自动进行重新下载。");
                // The bad file is deleted so that the next attempt starts fresh instead of
                // appending to it.
                File.Delete(localPath2SaveFile);
                fileDownResult.fileSize4HasDownloaded = 0;//当下载之前，显示下载进度为0

                if (progress != null)
                {
                    FileDownError fileDownError = new FileDownError();
                    fileDownError.message = "文件指纹错误";
					
                    var errorMessage = "下载下来的文件的指纹不对，删除文件，重置进度报告，进行下载重试。(有些运营商会因为http请求有range头而劫持请求导致下载失败，发现指纹错误后，下次重试会关闭range头设置，禁用断点下载，以便用户能正常使用我们的下载服务器。)";
					isRightFingerprint = false;
                    Exception exception = new Exception(errorMessage);
                    log.Warn(errorMessage);
                    fileDownError.exception = exception;	
		
                    fileDownResult.fileDownError = fileDownError;
                    progress.Report(Snapshot(fileDownResult));
                }
				isFinishDown = false;
                return isFinishDown;
            }
        }

        catch (OperationCanceledException)
        {
            fileDownResult.fileSize4HasDownloaded = 0;//当下载之前，显示下载进度为0

            if (progress != null)
            {
                FileDownError fileDownError = new FileDownError();
                fileDownError.message = "已取消下载";
                Exception exception = new Exception("用户取消了下载，结束下载程序。");
                fileDownError.exception = exception;
                fileDownResult.fileDownError = fileDownError;
                progress.Report(Snapshot(fileDownResult));
            }
            log.Info("您取消了下载！");
            // Returning true stops DownWithRetry from retrying after a cancel.
            isFinishDown = true;//用户手动停止下载
            return isFinishDown;
        }
        catch (WebException webException)
        {
            // Only the last attempt reports the error to progress. Earlier attempts stay silent
            // and return false so DownWithRetry tries again.
            if (stream != null)
            {
                stream.Close();
            }
            if (fs != null)
            {
                fs.Close();
            }
            log.Error(localPath2SaveFile + "下载过程发生异常：", webException);
            if (isLastTimes4Retry)
            {
                fileDownResult.fileSize4HasDownloaded = 0;//当下载之前，显示下载进度为0

                if (progress != null)
                {
                    FileDownError fileDownError = new FileDownError();
                    fileDownError.message = "下载失败";
                    fileDownError.exception = webException;
                    fileDownResult.fileDownError = fileDownError;
                    progress.Report(Snapshot(fileDownResult));
                }
            log.Error("重试结束，下载过程发生异常：", webException);
                // True on the last attempt ends the loop, so DownWithRetry returns true as well.
                // The failure then reaches the caller only through the reported FileDownError.
                isFinishDown = true;
                return isFinishDown;//重试次数用完了，但是还是不正常的下载过程
            }
            else
            {
                isFinishDown = false;
                return isFinishDown;
            }
        }
        // A connection dropped while the body is read surfaces as an IOException and is retried
        // like a socket error.
        catch (Exception socketException) when (socketException is SocketException || (socketException is IOException && stream != null))
        {
            // An IOException raised before the response stream exists, such as a failure opening
            // the local file, does not match this filter and falls to the general catch.
            if (stream != null)
            {
                stream.Close();
            }
            if (fs != null)
            {
                fs.Close();
            }
            log.Error(localPath2SaveFile + "下载过程发生异常:", socketException);

            if (isLastTimes4Retry)
            {
                fileDownResult.fileSize4HasDownloaded = 0;//当下载之前，显示下载进度为0

                if (progress != null)
                {
                    FileDownError fileDownError = new FileDownError();
                    fileDownError.message = "下载失败";
                    fileDownError.exception = socketException;
                    fileDownResult.fileDownError = fileDownError;
                    progress.Report(Snapshot(fileDownResult));
                }

                log.Error("下载过程发生异常:", socketException);
                isFinishDown = true;
                return isFinishDown;
            }
            else
            {
                isFinishDown = false;
                return isFinishDown;
            }
        }
        catch (Exception e)
        {
            // Any other exception is reported at once and returns true, so DownWithRetry does not
            // retry it.
            fileDownResult.fileSize4HasDownloaded = 0;//当下载之前，显示下载进度为0

            if (progress != null)
            {
                FileDownError fileDownError = new FileDownError();
                fileDownError.message = "下载失败";
                fileDownError.exception = e;
                fileDownResult.fileDownError = fileDownError;
                progress.Report(Snapshot(fileDownResult));
            }
            if (stream != null)
            {
                stream.Close();
            }
            if (fs != null)
            {
                fs.Close();
            }
            log.Error("下载过程发生异常：", e);
            return true;
        }
        finally
        {
            // Runs after every return above and closes whichever streams are still open; Close on
            // an already closed stream does nothing.
            if (stream != null)
            {
                stream.Close();
            }
            if (fs != null)
            {
                fs.Close();
            }
        }
    }
}
}
