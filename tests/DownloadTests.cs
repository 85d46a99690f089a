/*
 * Exercises FileHelper's single-file downloads and ThreadedFileDownloader's multi-part downloads
 * against files published to TestCdn. Results are checked either byte for byte or by comparing MD5
 * strings from FileHelper.GetMd5Hash, which Md5 reaches by first writing the bytes to a temp file.
 * ThreeParts and OnePart write the part-MD5 file that a threaded download checks its parts
 * against, one "index:md5" line per part. One test runs its own HttpListener so that the announced
 * length and the ranged body disagree.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DeploymentCommon;
using DeploymentCommon.Downloads;
using Xunit;

namespace Tests
{
    public class DownloadTests
    {
        private static string Md5(byte[] bytes)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            return FileHelper.GetMd5Hash(path);
        }

        [Fact]
        public void DownloadSingleFileFetchesTheFileWithProgress()
        {
            var contents = TestCdn.RandomBytes(100000);
            string url = TestCdn.Publish("single.bin", contents), path = Path.GetTempFileName();
            long lastReported = 0;

            // Each progress call overwrites lastReported with its downloaded count, so after the
            // call it holds the last count reported, which must equal the file length.
            FileHelper.DownloadSingleFile(url, path, false, (u, total, downloaded, speed, message, indeterminate) => lastReported = downloaded);

            Assert.Equal(contents, File.ReadAllBytes(path));
            Assert.Equal(contents.Length, lastReported);
        }

        [Fact]
        public void DownloadSingleFileResumesAPartialFile()
        {
            var contents = TestCdn.RandomBytes(100001);
            string url = TestCdn.Publish("resume.bin", contents), path = Path.GetTempFileName();
            // The local file holds the first 40000 of 100001 bytes, leaving 60001 to come; with
            // resume on, the MD5 of the result must match the whole published file.
            File.WriteAllBytes(path, contents.Take(40000).ToArray());

            FileHelper.DownloadSingleFile(url, path, true, null);

            Assert.Equal(Md5(contents), FileHelper.GetMd5Hash(path));
        }

        [Fact]
        public void DownloadSingleFileKeepsAFileAlreadyWhole()
        {
            string url = TestCdn.Publish("whole.bin", TestCdn.RandomBytes(1000)), path = Path.GetTempFileName();
            // The local file has the published length but all zero bytes; with resume on, the test
            // expects it left as it is even though its bytes differ from the CDN's.
            var local = new byte[1000];
            File.WriteAllBytes(path, local);

            FileHelper.DownloadSingleFile(url, path, true, null);

            Assert.Equal(local, File.ReadAllBytes(path));
        }

        [Fact]
        public void DownloadSingleFileDeletesAFileWhoseLengthDiffersFromTheHead()
        {
            // A CDN whose HEAD announces 100 bytes while the resumed range holds only 10 more.
            int port = TestCdn.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://*:{0}/", port));
            listener.Start();
            ThreadPool.QueueUserWorkItem(state =>
            {
                // The first request gets status 200, Content-Length 100 and no bytes; the second
                // gets 206 with 10 bytes. With 50 bytes already local, 50 plus 10 falls short of
                // 100, so the test expects the exception and the file deleted.
                for (int i = 0; i < 2; i++)
                {
                    var response = listener.GetContext().Response;
                    response.StatusCode = i == 0 ? 200 : 206;
                    response.ContentLength64 = i == 0 ? 100 : 10;
                    response.OutputStream.Write(new byte[10], 0, i == 0 ? 0 : 10);
                    response.Close();
                }
            });
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[50]);

            try
            {
                Assert.Throws<FileHelper.UnexpectedContentLengthException>(() => FileHelper.DownloadSingleFile(string.Format("http://127.0.0.1:{0}/changed.bin", port), path, true, null));
                Assert.False(File.Exists(path));
            }
            finally
            {
                listener.Close();
            }
        }

        /// <summary>
        /// A file of three parts and its part-MD5 file; part 2 gets the given MD5 instead of its own.
        /// </summary>
        private static ThreadedFileDownloader ThreeParts(string name, byte[] contents, string part2Md5)
        {
            // The MD5 lines assume parts split at 10 MiB: part 0 takes threshold+1 bytes, part 1
            // the next threshold bytes, and part 2 the rest. For a 21 MiB file that is 10485761,
            // 10485760 and 1048575 bytes.
            const int threshold = 10 * 1024 * 1024;
            string md5File = Path.GetTempFileName();
            File.WriteAllLines(md5File, new[]
            {
                "0:" + Md5(contents.Take(threshold + 1).ToArray()),
                "1:" + Md5(contents.Skip(threshold + 1).Take(threshold).ToArray()),
                "2:" + (part2Md5 ?? Md5(contents.Skip(2 * threshold + 1).ToArray()))
            });
            string local = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Each call gets a fresh random local path, so part files left by other tests are
            // never picked up.
            return new ThreadedFileDownloader(TestCdn.Publish(name, contents), local, Md5(contents), md5File);
        }

        [Fact]
        public void ThreadedDownloadJoinsItsParts()
        {
            var contents = TestCdn.RandomBytes(21 * 1024 * 1024);
            var downloader = ThreeParts("threaded.bin", contents, null);

            downloader.DoFileDownload(null);

            Assert.Equal(Md5(contents), FileHelper.GetMd5Hash(downloader.LocalFilePath));
            // The part files, named after the local file plus .partN, must all be gone once the
            // parts are joined.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(downloader.LocalFilePath) + ".part*"));
        }

        [Fact]
        public void ThreadedDownloadFetchesACorruptCachedPartAgain()
        {
            var contents = TestCdn.RandomBytes(21 * 1024 * 1024 + 1);
            var downloader = ThreeParts("cached.bin", contents, null);
            // This part-1 file has the right length, 10 MiB, but holds zero bytes, so it fails its
            // MD5. The joined MD5 can match only if that part is fetched again.
            File.WriteAllBytes(downloader.LocalFilePath + ".part1", new byte[10 * 1024 * 1024]);

            downloader.DoFileDownload(null);

            Assert.Equal(Md5(contents), FileHelper.GetMd5Hash(downloader.LocalFilePath));
        }

        [Fact]
        public void ThreadedDownloadGivesUpOnAPartThatNeverMatches()
        {
            // Part 2 is listed with an MD5 other than its own, so every fetch of it fails the
            // check. The test expects the retry limit exception, the local file removed and no
            // download thread still alive.
            var downloader = ThreeParts("corrupt.bin", TestCdn.RandomBytes(21 * 1024 * 1024 + 2), "00000000000000000000000000000000");

            Assert.Throws<ExceededRangeRequestRetryLimitException>(() => downloader.DoFileDownload(null));

            Assert.False(File.Exists(downloader.LocalFilePath));
            Assert.DoesNotContain(downloader.AllThreads, thread => thread.IsAlive);
        }

        private static ThreadedFileDownloader OnePart(string name, byte[] contents)
        {
            string md5File = Path.GetTempFileName();
            File.WriteAllText(md5File, "0:" + Md5(contents));
            return new ThreadedFileDownloader(TestCdn.Publish(name, contents), Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), Md5(contents), md5File);
        }

        [Fact]
        public void ThreadedDownloadKeepsAWholeLocalFile()
        {
            var contents = TestCdn.RandomBytes(100000);
            var downloader = OnePart("kept.bin", contents);
            File.WriteAllBytes(downloader.LocalFilePath, contents);

            downloader.DoFileDownload(null);

            // The local file already holds the whole content, so nothing may be fetched and
            // TotalDownloaded stays 0.
            Assert.Equal(0, downloader.TotalDownloaded);
            Assert.Equal(contents, File.ReadAllBytes(downloader.LocalFilePath));
        }

        [Fact]
        public void ThreadedDownloadStartsAResumedPartOverWhenItsMd5Fails()
        {
            var contents = TestCdn.RandomBytes(100000);
            var downloader = OnePart("resumed.bin", contents);
            // A 40000-byte part0 of zeros stands in for a partly downloaded part. The test expects
            // its MD5 to fail after resuming, the part to be fetched again, and TotalDownloaded to
            // equal the file length, 100000.
            File.WriteAllBytes(downloader.LocalFilePath + ".part0", new byte[40000]);

            downloader.DoFileDownload(null);

            Assert.Equal(contents, File.ReadAllBytes(downloader.LocalFilePath));
            Assert.Equal(contents.Length, downloader.TotalDownloaded);
        }

        [Fact]
        public void PlainDownloadsReadTheCdn()
        {
            string url = TestCdn.Publish("banners.json", System.Text.Encoding.UTF8.GetBytes(FileHelperTests.BannersJson));

            // The length is compared to the string's char count, which equals its UTF-8 byte count
            // because BannersJson is all ASCII.
            Assert.Equal(FileHelperTests.BannersJson.Length, FileHelper.GetExpectedContentLength(url));
            Assert.Equal(FileHelperTests.BannersJson, FileHelper.DownloadFileAsString(url));
            var promotions = ((ArrayList)FileHelper.DownloadJsonObject(url)).Cast<Hashtable>().Select(entry => new Promotion(entry));
            Assert.Equal("BIG EVENT", promotions.Single().Title);
        }

        [Fact]
        public void DownloadSingleFileAsyncCompletesWithTheFile()
        {
            var contents = TestCdn.RandomBytes(50000);
            var completed = new ManualResetEvent(false);

            // The call returns the path the file goes to; the test reads that path only after the
            // completion handler sets the event, waiting at most 10 seconds.
            string path = FileHelper.DownloadSingleFileAsync(TestCdn.Publish("async.bin", contents), null, (sender, args) => completed.Set());

            Assert.True(completed.WaitOne(10000));
            Assert.Equal(contents, File.ReadAllBytes(path));
        }
    }
}
