/*
 * Tests FileUploader's resumable upload: progress reports, then a finishing report whose stored
 * hash and key match the file, and how an empty token and a cancel end it.
 */
using HWHTTPClient.bean;
using HWHTTPClient.common;
using HWHTTPClient.core.upload;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class FileUploaderTests
    {
        private static string NewFile(int size)
        {
            string path = Path.Combine(Path.GetTempPath(), "up-" + Guid.NewGuid());
            byte[] data = new byte[size];
            // Seeding Random with the size gives each size the same content on every run.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void UploadReportsProgressThenItsFinishWithTheStoredHash()
        {
            string path = NewFile(9 * 1024 * 1024);
            string key = "up/" + Guid.NewGuid();
            List<float> progress = new List<float>();
            QiNiuFileUploadResult finish = null;

            // The asserts read the lists right after the call, so they rely on SyncProgress
            // handing over each report before the call returns.
            FileUploader.ResumablePutFile2QiNiu("token", key, path, new SyncProgress<QiNiuFileUploadResult>(r =>
            {
                if (r.isFinished) finish = r; else progress.Add(r.progress);
            }), CancellationToken.None);

            // The finishing report is kept apart, so exactly three progress reports must come
            // before it, the last at 1.
            Assert.Equal(3, progress.Count);
            Assert.Equal(1f, progress[2]);
            Assert.True(finish.callRet.OK);
            QiNiuFileUploadResponse stored = HWJsonUtil.Deserialize<QiNiuFileUploadResponse>(finish.callRet.Response);
            Assert.Equal(QETag.calcETag(path), stored.hash);
            Assert.Equal(key, stored.key);
        }

        [Fact]
        public void AnEmptyTokenFailsAndACancelThrows()
        {
            string path = NewFile(1000);
            QiNiuFileUploadResult last = null;

            // An empty token ends in a finishing report holding a failed call and its exception,
            // not in an exception from the call.
            FileUploader.ResumablePutFile2QiNiu("", "k", path, new SyncProgress<QiNiuFileUploadResult>(r => last = r), CancellationToken.None);

            Assert.True(last.isFinished);
            Assert.False(last.callRet.OK);
            Assert.NotNull(last.callRet.Exception);

            // An already cancelled token throws instead of being reported, so no progress object
            // is passed.
            Assert.Throws<OperationCanceledException>(() =>
                FileUploader.ResumablePutFile2QiNiu("token", "k", path, null, new CancellationToken(true)));
        }
    }
}
