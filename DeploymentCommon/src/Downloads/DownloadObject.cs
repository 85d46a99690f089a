/*
 * Downloads one inclusive byte range of a remote file into its own local part file, reusing or
 * resuming whatever an earlier run left on disk. DoDownload first checks any existing part file. A
 * full-length copy whose MD5 matches, or that has no MD5 to check, is kept. An oversized or nearly
 * full copy is deleted, and a shorter one is resumed by moving StartOffset forward. DoDownload
 * then loops over HTTP range requests, streams each response into the file, reports every read
 * through the constructor's callback and BytesDownloaded, and checks the MD5 when one was given.
 * Each property raises PropertyChanged when it changes, and DownloadComplete plus an optional
 * ManualResetEvent mark the end, whether or not the download succeeded.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using DeploymentCommon;

namespace DeploymentCommon.Downloads
{
    internal class DownloadObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Callback given the byte count of each single read as it is written, not a running total,
        /// so listeners must add the counts up themselves; DoDownload skips it when it is null.
        /// </summary>
        private UpdateDownloadedBytes mUpdateDownloadedBytes;

        private uint mPartNumber = 0;
        /// <summary>
        /// Every setter in this class stores the value and raises PropertyChanged only when the
        /// value differs, so assigning the same value again sends no notification.
        /// </summary>
        public uint PartNumber
        {
            get { return this.mPartNumber; }
            set 
            {
                if (this.mPartNumber != value)
                {
                    this.mPartNumber = value;
                    RaisePropertyChangedEvent("PartNumber");
                }
            }
        }

        private string mPartMd5 = "";
        /// <summary>
        /// Expected hex MD5 of the whole part, compared case-insensitively; an empty value turns
        /// off verification, and then any full-length existing file is reused as is.
        /// </summary>
        public string PartMd5
        {
            get { return this.mPartMd5; }
            set 
            {
                if (this.mPartMd5 != value)
                {
                    this.mPartMd5 = value;
                    RaisePropertyChangedEvent("PartMd5");
                }
            }
        }

        private Int64 mStartOffset = 0;
        /// <summary>
        /// First byte of the range. DoDownload moves it forward when resuming a partial file and
        /// back again before a full restart, so it does not always hold the value passed to the
        /// constructor.
        /// </summary>
        public Int64 StartOffset
        {
            get { return this.mStartOffset; }
            set 
            {
                if (this.mStartOffset != value)
                {
                    this.mStartOffset = value;
                    RaisePropertyChangedEvent("StartOffset");
                }
            }
        }

        private Int64 mEndOffset = 0;
        /// <summary>
        /// Last byte of the range, inclusive as in an HTTP Range header, so the part holds
        /// EndOffset - StartOffset + 1 bytes.
        /// </summary>
        public Int64 EndOffset
        {
            get { return this.mEndOffset; }
            set 
            {
                if (this.mEndOffset != value)
                {
                    this.mEndOffset = value;
                    RaisePropertyChangedEvent("EndOffset");
                }
            }
        }

        private string mLocalChunkPath = "";
        public string LocalChunkPath
        {
            get { return this.mLocalChunkPath; }
            set 
            {
                if (this.mLocalChunkPath != value)
                {
                    this.mLocalChunkPath = value;
                    RaisePropertyChangedEvent("LocalChunkPath");
                }
            }
        }

        private string mRemoteFilePath = "";
        public string RemoteFilePath
        {
            get { return this.mRemoteFilePath; }
            set 
            {
                if (this.mRemoteFilePath != value)
                {
                    this.mRemoteFilePath = value;
                    RaisePropertyChangedEvent("RemoteFilePath");
                }
            }
        }

        private Int64 mBytesDownloaded = 0;
        /// <summary>
        /// Bytes this part holds, including cached or resumed bytes; it is reset to the resume
        /// point at the start of every attempt.
        /// </summary>
        public Int64 BytesDownloaded
        {
            get { return this.mBytesDownloaded; }
            set 
            {
                if (this.mBytesDownloaded != value)
                {
                    this.mBytesDownloaded = value;
                    RaisePropertyChangedEvent("BytesDownloaded");
                }
            }
        }

        private Double mDownloadSpeedKbps = 0;
        public Double DownloadSpeedKbps
        {
            get { return this.mDownloadSpeedKbps; }
            set 
            {
                if (this.mDownloadSpeedKbps != value)
                {
                    this.mDownloadSpeedKbps = value;
                    RaisePropertyChangedEvent("DownloadSpeedKbps");
                }
            }
        }

        private Boolean mDownloadComplete = false;
        public Boolean DownloadComplete
        {
            get { return this.mDownloadComplete; }
            set 
            {
                if (this.mDownloadComplete != value)
                {
                    this.mDownloadComplete = value;
                    RaisePropertyChangedEvent("DownloadComplete");
                }
            }
        }

        private uint mRecoverableErrorCount = 0;
        public uint RecoverableErrorCount
        {
            get { return this.mRecoverableErrorCount; }
            set 
            {
                if (this.mRecoverableErrorCount != value)
                {
                    this.mRecoverableErrorCount = value;
                    RaisePropertyChangedEvent("RecoverableErrorCount");
                }
            }
        }

        private Exception mLastRecoverableException = null;
        public Exception LastRecoverableException
        {
            get { return this.mLastRecoverableException; }
            set 
            {
                if (this.mLastRecoverableException != value)
                {
                    this.mLastRecoverableException = value;
                    RaisePropertyChangedEvent("LastRecoverableException");
                }
            }
        }

        /// <summary>
        /// The part path is the prefix plus ".part" and the number, e.g. prefix "game.bin" and part
        /// 3 give "game.bin.part3". The property setters raise events here, before any handler can
        /// be attached.
        /// </summary>
        public DownloadObject(Int64 startOffset, Int64 endOffset, string localFilePathPrefix, uint partNumber, string remoteFilePath, string partMd5, UpdateDownloadedBytes updateDownloadedBytes)
        {
            this.StartOffset = startOffset;
            this.EndOffset = endOffset;
            this.LocalChunkPath = localFilePathPrefix + ".part" + partNumber;
            this.RemoteFilePath = remoteFilePath;
            this.PartNumber = partNumber;
            this.PartMd5 = partMd5;

            this.mUpdateDownloadedBytes = updateDownloadedBytes;
        }

        /// <summary>
        /// Receives only the bytes added by one read, never a total.
        /// </summary>
        public delegate void UpdateDownloadedBytes(long bytes);
        /// <summary>
        /// Has the single-object signature of a WaitCallback. When state is a ManualResetEvent it
        /// is set in the outer finally, so a waiting thread is released even if this method throws,
        /// and the exception still reaches the caller.
        /// </summary>
        public void DoDownload(object state)
        {
            try
            {
                bool filePartExists = false;
                long existingFileSize = 0;

                if (File.Exists(this.LocalChunkPath))
                {
                    // The range is inclusive: offsets 0 and 1048575 give 1048576 bytes.
                    long expectedFileLength = this.EndOffset - this.StartOffset + 1;

                    FileInfo fi = new FileInfo(this.LocalChunkPath);
                    if (fi.Length == expectedFileLength)
                    {
                        string localFileMd5 = FileHelper.GetMd5Hash(this.LocalChunkPath);
                        // A full-length file is kept without hashing checks when no MD5 is known;
                        // otherwise its hash must match, ignoring case.
                        if (!string.IsNullOrEmpty(this.PartMd5) && !localFileMd5.Equals(this.PartMd5, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // MD5 didn't match, wipe out the file and start the download again
                            Logger.LogLine(string.Format("Found an existing corrupt part file for chunk {2}.  Expected MD5 of {0}, but got {1}.  Removing it and restarting that part.", this.PartMd5, localFileMd5, this.PartNumber));

                            File.Delete(this.LocalChunkPath);
                        }
                        else
                        {
                            // This part file exists, is the expected length, and has the expected MD5
                            this.BytesDownloaded = expectedFileLength;

                            // We have a valid cached copy of this part file, so just return!
                            Logger.LogLine(string.Format("Found a valid cached copy of chunk {0}, skipping download.  MD5 was {1}", this.PartNumber, this.PartMd5));
                            // Returns before the request loop, but the outer finally still marks
                            // the part complete and signals the event.
                            return;
                        }
                    }
                    else if (fi.Length > expectedFileLength)
                    {
                        // More data was downloaded than possible.  Wipe out the file and start over again!
                        File.Delete(this.LocalChunkPath);
                    }
                    // Special case where the file is exactly equal to the range size already.
                    else if (this.StartOffset + fi.Length == this.EndOffset)
                    {
                        // Reached when the file is one byte short of the range. With StartOffset 0
                        // and EndOffset 99, 100 bytes are expected, and a 99-byte file satisfies 0
                        // + 99 == 99, so it is removed and the part starts over instead of
                        // resuming.
                        File.Delete(this.LocalChunkPath);
                    }
                    else
                    {
                        // Resume case: StartOffset 1000, EndOffset 1999 and a 400-byte file move
                        // StartOffset to 1400, so the request asks for bytes=1400-1999 and writing
                        // continues at file offset 400.
                        existingFileSize = fi.Length;
                        this.StartOffset = this.StartOffset + existingFileSize;
                        filePartExists = true;

                        this.BytesDownloaded = existingFileSize;
                    }
                }

                // Baseline copied back into BytesDownloaded at the top of each attempt, so bytes
                // counted by a failed attempt are dropped.
                long bytesDownloadedFromDownloadObject = this.BytesDownloaded;
                // Shared by the 200-status retries and the MD5 retries; the eleventh failure of
                // either kind throws.
                int retryCount = 0; // After 10 tries, give up on this chunk

                // In case our file part data isn't the same as the remote data, we want to loop around and retry a couple times
                while (true)
                {
                    this.BytesDownloaded = bytesDownloadedFromDownloadObject;
                    // OpenWrite keeps the existing content and starts at position 0 without
                    // truncating, which is why the resume case seeks below.
                    FileStream fs = (File.Exists(this.LocalChunkPath) ? File.OpenWrite(this.LocalChunkPath) : File.Create(this.LocalChunkPath));
                    try
                    {
                        HttpWebRequest wreq = (HttpWebRequest)WebRequest.Create(this.RemoteFilePath);
                        wreq.UserAgent = string.Format("Firefall DL Stream ({0})", Environment.OSVersion);
                        // BypassCache sends the request to the server instead of letting a cache
                        // answer it.
                        wreq.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);

                        // Seek to the end of the file if we are requesting an offset from a chunk
                        if (filePartExists)
                        {
                            fs.Seek(existingFileSize, SeekOrigin.Begin);
                        }

                        // This works around HttpWebRequest's inability to set the range header to a pretty readable syntax.  And it just works!
                        MethodInfo mi = typeof(System.Net.WebHeaderCollection).GetMethod("AddWithoutValidate", BindingFlags.Instance | BindingFlags.NonPublic);
                        string rangeElementContents = string.Format("bytes={0}-{1}", this.StartOffset, this.EndOffset);
                        mi.Invoke(wreq.Headers, new Object[] { "Range", rangeElementContents });

                        Logger.LogLine("Sending request for chunk " + this.PartNumber);
                        // The response is disposed when this block exits, including through the
                        // continue below, and the file stream is then closed in the finally.
                        using (HttpWebResponse wresp = (HttpWebResponse)wreq.GetResponse())
                        {
                            string cfId;
                            string requestId;
                            Logger.LogRequestHeaders(string.Format("Starting chunk {0} from {1}", this.PartNumber, this.RemoteFilePath), wresp, out cfId, out requestId);

                            // A 206 status means the server honored the range. A 200 means the
                            // whole file is coming, so the attempt is dropped after a 1.5-second
                            // pause and retried. Any other status is only logged, and its body is
                            // still written.
                            if (wresp.StatusCode != HttpStatusCode.PartialContent)
                            {
                                Logger.LogLine(string.Format("Got an unexpected response code from range request with offset of {0}-{3} for chunk {2}: {1}", this.StartOffset, wresp.StatusCode, this.PartNumber, this.EndOffset));
                                if (wresp.StatusCode == HttpStatusCode.OK)
                                {
                                    Thread.Sleep(1500);

                                    ++retryCount;
                                    if (retryCount > 10)
                                    {
                                        Logger.LogLine(string.Format("Exceeded max number of retries (10), starting download over again for chunk {0}", this.PartNumber));

                                        // Leaves DoDownload; the outer finally still sets
                                        // DownloadComplete.
                                        throw new ExceededRangeRequestRetryLimitException(string.Format("Exceeded the maximum number of retry attempts for range request on chunk {0}.", this.PartNumber));
                                    }
                                    else
                                    {
                                        Logger.LogLine("Trying download again");
                                        continue;
                                    }
                                }
                            }

                            Logger.LogLine("Getting response stream for chunk " + this.PartNumber);
                            using (Stream rs = wresp.GetResponseStream())
                            {
                                if (rs == null)
                                {
                                    throw new Exception("Unexpected null response stream.");
                                }

                                // Reads in 64 KB blocks; each block is written, passed to the
                                // callback, then added to BytesDownloaded, in that order.
                                byte[] buffer = new byte[65536];
                                int bytesRead;

                                Logger.LogLine(string.Format("Reading data from stream for chunk {0}...", this.PartNumber));
                                while ((bytesRead = rs.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    fs.Write(buffer, 0, bytesRead);

                                    if (this.mUpdateDownloadedBytes != null)
                                    {
                                        this.mUpdateDownloadedBytes(bytesRead);
                                    }

                                    this.BytesDownloaded += bytesRead;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Closing flushes the data before the hash below opens the file, and the
                        // handle is released even if the request threw.
                        fs.Close();
                    }

                    // If we have a part MD5, verify the downloaded part against it
                    if (!string.IsNullOrEmpty(this.PartMd5))
                    {
                        // Hashes the whole part file, including resumed bytes, so corruption in an
                        // earlier partial copy also fails here.
                        string localFileMd5 = FileHelper.GetMd5Hash(this.LocalChunkPath);
                        if (!this.PartMd5.Equals(localFileMd5, StringComparison.InvariantCultureIgnoreCase))
                        {
                            Logger.LogLine(string.Format("Downloaded file part {0}, but MD5 didn't match.  Expected {1} but got {2}.", this.LocalChunkPath, this.PartMd5, localFileMd5));

                            ++retryCount;

                            if (retryCount > 10)
                            {
                                Logger.LogLine(string.Format("Exceeded max number of retries (10), starting chunk download over again for chunk {0}", this.PartNumber));
                                throw new ExceededRangeRequestRetryLimitException(string.Format("Exceeded the maximum number of retry attempts (MD5 mismatch) for chunk {0}.", this.PartNumber));
                            }
                            else
                            {
                                Logger.LogLine("Trying again");

                                // Start the part over, as the bytes kept from a resumed download may be the corrupt ones
                                File.Delete(this.LocalChunkPath);
                                // Reverses the resume shift, e.g. 1400 back to 1000, so the next
                                // request covers the full original range and the recreated file is
                                // written from offset 0.
                                this.StartOffset -= existingFileSize;
                                existingFileSize = 0;
                                filePartExists = false;
                                bytesDownloadedFromDownloadObject = 0;
                                continue;
                            }
                        }
                        else
                        {
                            Logger.LogLine(string.Format("MD5 verified for chunk {0}: {1}", this.PartNumber, this.PartMd5));
                        }
                    }
                    else
                    {
                        Logger.LogLine(string.Format("Did not have an MD5 for chunk {0}", this.PartNumber));
                    }

                    // Reached only when the MD5 matched or there was none to check; this leaves
                    // the retry loop.
                    break;
                }
            }
            finally
            {
                // Set on every exit path, failures included, so it means the part has stopped
                // trying, not that it succeeded.
                this.DownloadComplete = true;

                if (state is ManualResetEvent)
                {
                    (state as ManualResetEvent).Set();
                }
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        public void RaisePropertyChangedEvent(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
