/*
 * Uploads a local file under a key with the Qiniu SDK's resumable put and passes its state to an
 * IProgress as copied QiNiuFileUploadResult values. It sets up the SDK settings and handlers
 * first. Progress events update the fraction and message, and the finish event records the call
 * result with a success or failure message. Before starting, it checks the network up to three
 * times; if all checks fail it reports a finished result carrying a network error and returns
 * without uploading. Otherwise PutFile runs the upload, during which the handlers fire.
 */
using System;
using HWHTTPClient.bean;
using HWHTTPClient.common;
using log4net;
using log4net.Config;
using Qiniu.RPC;
using Qiniu.IO.Resumable;
using System.Threading;
using System.Reflection;
using System.Net.Sockets;

namespace HWHTTPClient.core.upload
{
    /// <summary>
    /// Uploads a local file in resumable blocks through the Qiniu SDK and reports each moment
    /// through a QiNiuFileUploadResult of its own.
    /// </summary>
    class FileUploader
    {
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //日志管理器

        /// <summary>
        /// Number of network checks before giving up. With waits of 1, 2 and 3 seconds after each
        /// failed check, an offline machine is reported after about 6 seconds.
        /// </summary>
        public const int maxRetryTimes_request = 3;

        public static void ResumablePutFile2QiNiu(String upToken, String key, String fname, IProgress<QiNiuFileUploadResult> progress, CancellationToken cancel)
        {
            log.Debug("1ResumablePutFile2QiNiu程序开始运行，线程ID：" + Thread.CurrentThread.ManagedThreadId);
            // One mutable result is shared by both handlers and by the offline path below.
            QiNiuFileUploadResult fileUploadResult = new QiNiuFileUploadResult();
            fileUploadResult.filename = fname;
            fileUploadResult.key = key;
            fileUploadResult.isFinished = false;
            fileUploadResult.progress = 0;
            fileUploadResult.callRet = null;
            fileUploadResult.message = "准备上传...";


            Settings settings = new Settings(4 * 1024 * 1024, 3);
            settings.TryTimes = 3;//重试次数

            ResumablePutExtra putExtra = new ResumablePutExtra();
            putExtra.Notify += new EventHandler<PutNotifyEvent>(showNotify);
            putExtra.NotifyErr += new EventHandler<PutNotifyErrorEvent>(showNotifyErr);

            ResumablePut ru = new ResumablePut(settings, putExtra);
            ru.Progress += new Action<float>(p =>
                {
                    log.Debug("当前进度:" + p * 100 + "%");
                    // p is treated as a fraction, so 0.25 is shown as 25%.
                    fileUploadResult.progress = p;
                    fileUploadResult.message = "文件" + fname + "上传中...进度：" + p * 100 + "%";
                    if (progress != null)
                    {
                        progress.Report(Snapshot(fileUploadResult));
                    }
                    // The cancel check comes after the report and throws from inside the SDK's
                    // progress callback.
                    cancel.ThrowIfCancellationRequested();
                });
            ru.PutFinished += new EventHandler<CallRet>((o, ret) =>
                {
                    fileUploadResult.isFinished = true;
                    fileUploadResult.callRet = ret;
                    // ret.OK chooses the message, and a failure appends ret.Exception to it.
                    if (ret.OK)
                    {
                        log.Debug("上传成功,响应体为:" + ret.Response);
                        fileUploadResult.message = "文件" + fname + "上传完成";
                    }
                    else
                    {
                        log.Error("上传失败,响应体为:" + ret.Response);
                        log.Error("上传失败,异常为：" + ret.Exception);
                        fileUploadResult.message = "文件" + fname + "上传失败！" + ret.Exception;
                    }
                    if (progress != null)
                    {
                        progress.Report(Snapshot(fileUploadResult));
                    }
                });

            bool isConnected = false;
            // o runs from 1 to 3, and a failed check o sleeps o seconds, the third check included.
            for (int o = 1; o < (maxRetryTimes_request + 1); o++)
            {
                isConnected = HWNetUtil.isConnected();
                if (isConnected)
                {
                    log.Debug("第" + o + "次检查网络连接成功了，开始下载。");
                    break;
                }

                log.Error("第" + o + "次请求失败，休眠" + o + "秒后继续重试。");
                System.Threading.Thread.Sleep(o * 1000);
            }


            if (!isConnected)
            {
                log.Error("尝试了指定次数后还是不成功，提示用户网络错误！");
                // isFinished is set so that a listener treats this as the end of the upload even
                // though no CallRet exists.
                fileUploadResult.isFinished = true;
                fileUploadResult.message = "网络错误，请检查你的网络！";
                if (progress != null)
                {
                    progress.Report(Snapshot(fileUploadResult));
                }
                return;
            }

            // The upload starts only after the handlers are attached, so its progress and finish
            // events from the start are caught.
            ru.PutFile(upToken, fname, key);
        }
        /// <summary>
        /// A copy of the result's values now, for a handler that runs later (Progress&lt;T&gt;'s).
        /// </summary>
        private static QiNiuFileUploadResult Snapshot(QiNiuFileUploadResult r)
        {
            return new QiNiuFileUploadResult { callRet = r.callRet, progress = r.progress, key = r.key, filename = r.filename, isFinished = r.isFinished, message = r.message };
        }
        static void showNotifyErr(Object sender, PutNotifyErrorEvent e)
        {
            log.Error("上传发生异常*:" + e.Error);
        }
        static void showNotify(Object sender, PutNotifyEvent e)
        {
            log.Error("上传中*BlkIdx:" + e.BlkIdx);
        }
    }
}
