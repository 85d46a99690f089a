/*
 * Downloads one URL to a local path over a single HTTP request, and can resume a partial file with
 * a Range header. When resuming over an existing file, the expected total length is fetched first:
 * a longer file is deleted, and an equal one is returned at once. The loop then opens the file,
 * sends the request and streams the body to disk. It retries when a range request gets a plain 200
 * reply, then falls back to rewriting the file from scratch. A total-length mismatch deletes the
 * file and rethrows.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;

namespace DeploymentCommon.Downloads
{
    public class FileDownloader
    {
        /// <summary>
        /// Returns downloadedFilePath both after a download and when the existing file is already
        /// complete; progressUpdated may be null, and then no speed is computed.
        /// </summary>
        public string DownloadSingleFile(string fileUrl, string downloadedFilePath, bool allowResuming, FileHelper.DownloadProgressUpdated progressUpdated)
        {
            // Stays 0 unless resuming over an existing file, and 0 turns off the total-length
            // check once the response arrives.
            long expectedContentLength = 0;

            // if the file exists and we're allowed to resume, check if we have the entire file
            if (allowResuming && File.Exists(downloadedFilePath))
            {
                // single file download, get the expected length from the request
                expectedContentLength = FileHelper.GetExpectedContentLength(fileUrl);

                FileInfo fInfo = new FileInfo(downloadedFilePath);

                // if we have more bytes than expected, delete
                if (fInfo.Length > expectedContentLength)
                {
                    Console.Out.WriteLine("File length was larger than expected.  Got {0}, expected {1}, deleting.", fInfo.Length, expectedContentLength);
                    File.Delete(downloadedFilePath);
                }
                else if (fInfo.Length == expectedContentLength)
                {
                    // we already have the entire file and we're allowed to resume, so return
                    return downloadedFilePath;
                }
            }
            // Only UnexpectedContentLengthException is handled here; any other failure, such as a
            // WebException from GetResponse, propagates and leaves the partial file on disk for a
            // later resumed call.
            try
            {
                bool keepTrying = true;
                uint rangeRetryCount = 0;
                // Each pass reopens the file and sends a fresh request; the continue in the retry
                // branch disposes the response and file through the using blocks first.
                while (keepTrying)
                {
                    using (FileStream outFile = (allowResuming && File.Exists(downloadedFilePath)) ? File.OpenWrite(downloadedFilePath) : File.Create(downloadedFilePath))
                    {
                        long outLength = 0;
                        var request = (HttpWebRequest)WebRequest.Create(fileUrl);
                        request.UserAgent = string.Format("Firefall DL Stream ({0})", Environment.OSVersion);
                        request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.BypassCache);
                        if (allowResuming)
                        {
                            outLength = outFile.Length;
                            if (outLength != 0L)
                            {
                                // OpenWrite starts at position 0, so seeking outLength from
                                // Current lands at the end; with 4000 bytes on disk the header
                                // becomes "bytes=4000-".
                                outFile.Seek(outLength, SeekOrigin.Current);
                                // HttpWebRequest rejects Range through the public header Add
                                // method as a restricted header, so the non-public
                                // AddWithoutValidate is invoked by reflection instead.
                                var methodInfo = typeof(WebHeaderCollection).GetMethod("AddWithoutValidate", BindingFlags.NonPublic | BindingFlags.Instance);
                                var rangeBeginOffset = string.Format("bytes={0}-", outLength);
                                methodInfo.Invoke(request.Headers, new object[] { "Range", rangeBeginOffset });
                                Logger.LogLine("Resuming Download from " + outLength);
                                Logger.LogPersistentEvent("Download", string.Format("Resuming {0} from {1} with total file size of {2}", fileUrl, outLength, expectedContentLength));
                            }
                        }
                        Logger.LogLine("Sending web request...");
                        using (var response = (HttpWebResponse)request.GetResponse())
                        {
                            string cfId, requestId;
                            Logger.LogRequestHeaders(null, response, out cfId, out requestId);

                            if (outLength > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                            {
                                Logger.LogLine(string.Format("Got an unexpected response code from range request with offset of {0}: {1}", outLength, response.StatusCode));

                                // some hosts (like photobucket) don't support range requests, just let the file download normally
                                if (response.StatusCode == HttpStatusCode.OK)
                                {
                                    System.Threading.Thread.Sleep(1500);
                                    rangeRetryCount++;
                                    // Allows 10 retries, each 1.5 seconds apart; the 11th 200
                                    // reply is not retried and its full body is used instead.
                                    if (rangeRetryCount <= 10)
                                    {
                                        Logger.LogLine("Trying download again");
                                        continue;
                                    }
                                    Logger.LogLine("Exceeded max number of retries (10), starting file download over again");
                                    // we have a 200 code, and exceeded our retry count so just download the entire file over again
                                    outLength = 0;
                                    outFile.Seek(0, SeekOrigin.Begin);
                                    outFile.SetLength(0); // wipe out the existing file
                                }
                            }
                            keepTrying = false;

                            // A 206 reply carries only the remaining bytes, so the total adds what
                            // is already on disk: expecting 10000 with 4000 held, a ContentLength
                            // of 6000 gives 10000 and passes.
                            long totalFileSize = response.ContentLength + outLength;
                            if (expectedContentLength > 0 && expectedContentLength != totalFileSize)
                            {
                                throw new FileHelper.UnexpectedContentLengthException(string.Format("Unexpected content length, expected {0} and got {1} with CF ID {2}", expectedContentLength, totalFileSize, cfId));
                            }

                            Logger.LogLine("Getting response stream...");
                            using (var stream = response.GetResponseStream())
                            {
                                if (stream == null)
                                    throw new Exception("Unexpected null response stream.");
                                var buffer = new byte[32768];
                                int read;

                                var timeRecord = DateTime.Now;
                                uint bytesSinceRecord = 0;
                                double kbPerSecond = 0;

                                Logger.LogLine("Reading data from stream...");
                                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    bytesSinceRecord += (uint)read;
                                    outFile.Write(buffer, 0, read);

                                    if (progressUpdated != null)
                                    {
                                        var now = DateTime.Now;
                                        var timeSpan = now - timeRecord;
                                        // The rate is recomputed only when the span's seconds
                                        // component reaches 2; in between, the last kbPerSecond is
                                        // reported with every buffer written.
                                        if (timeSpan.Seconds >= 2)
                                        {
                                            kbPerSecond = bytesSinceRecord * 1024f / ((now - timeRecord).TotalMilliseconds * 1000);
                                            timeRecord = now;
                                            bytesSinceRecord = 0;
                                        }
                                        // outFile.Position includes bytes kept from a resumed
                                        // file, so progress starts at the resume offset.
                                        progressUpdated(fileUrl, totalFileSize, outFile.Position, kbPerSecond, null, false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (FileHelper.UnexpectedContentLengthException)
            {
                // delete the file that's messed up
                if (File.Exists(downloadedFilePath))
                    File.Delete(downloadedFilePath);

                // Deleting before rethrowing means a later resumed call starts a fresh file rather
                // than appending to mismatched data.
                throw;
            }

            return downloadedFilePath;
        }


    }
}
