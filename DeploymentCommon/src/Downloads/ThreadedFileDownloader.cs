/*
 * Downloads one remote file as parallel byte-range chunks and then concatenates the chunk files
 * into the local path. DoFileDownload reads the remote size and keeps an existing local file only
 * if its size and MD5 match. It splits the range into roughly 10 MB DownloadObjects, each queued
 * with a ManualResetEvent, and starts workers that pull from the shared queue under mLockObj.
 * Timed-out chunks are requeued up to a global limit; any other failure is stored in Exception,
 * other workers are aborted, queued events are set, and DoFileDownload rethrows it. A two-second
 * timer sums per-chunk byte counts and drains a shared counter to report speed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace DeploymentCommon.Downloads
{
    public sealed class ThreadedFileDownloader : INotifyPropertyChanged
    {
        // 10MB filesize threshold
        private const long FILE_SIZE_THRESHOLD = 10 * 1024 * 1024;

        /// <summary>
        /// Upper bound only; DoFileDownload also caps the thread count by
        /// ServicePointManager.DefaultConnectionLimit and by the number of chunks.
        /// </summary>
        private const int NUMBER_OF_WORKER_THREADS = 10;

        /// <summary>
        /// Limits retries of timed-out chunks across all parts combined, counted in
        /// mRecoverableErrorCount, not per chunk.
        /// </summary>
        private const int MAX_RETRY_COUNT = 10;
        private int mRecoverableErrorCount;
        private System.Threading.Timer mUpdateTimer;
        private FileHelper.DownloadProgressUpdated mProgressUpdated;
        /// <summary>
        /// Bytes reported by chunks since the last progress tick; workers add to it with
        /// Interlocked.Add and UpdateProgress swaps it back to 0, so no byte is counted in two
        /// ticks.
        /// </summary>
        private long mDownloadedBytesPerTick;
        private string mRemoteFilePath;
        private string mLocalFilePath;
        private string mExpectedMd5;
        private long mTotalFileSize;
        private long mTotalDownloaded;
        private double mDownloadSpeedInKbps;
        private Exception mException;
        /// <summary>
        /// Guards the download queue, the recoverable error count and the fatal-error handling in
        /// ThreadRunner; worker start-up also runs under it.
        /// </summary>
        private readonly object mLockObj = new object();
        /// <summary>
        /// Maps part index to expected chunk MD5, filled from the optional part MD5 file and handed
        /// to the matching DownloadObject.
        /// </summary>
        private readonly Dictionary<uint, string> mPartMd5s = new Dictionary<uint, string>();
        private Queue<KeyValuePair<DownloadObject, WaitHandle>> mDownloadQueue = new Queue<KeyValuePair<DownloadObject, WaitHandle>>();
        private List<DownloadObject> mAllDownloadObjects = new List<DownloadObject>();
        private List<Thread> mAllThreads = new List<Thread>();
        private DateTime mLastUpdateTime;
        private bool mIsRunning = true;

        /// <summary>
        /// Each line of the part MD5 file is split on ':' into an index and a hash, so
        /// "3:&lt;hash&gt;" maps part 3. An empty path or missing file leaves the table empty; a
        /// malformed line or duplicate index throws, which is only logged, keeping earlier entries
        /// and dropping the rest.
        /// </summary>
        public ThreadedFileDownloader(string remoteFilePath, string localFilePath, string expectedMd5, string partMd5FilePath)
        {
            RemoteFilePath = remoteFilePath;
            LocalFilePath = localFilePath;
            ExpectedMd5 = expectedMd5;

            try
            {
                if (!String.IsNullOrEmpty(partMd5FilePath) && File.Exists(partMd5FilePath))
                {
                    var lines = File.ReadAllLines(partMd5FilePath);
                    foreach (var line in lines)
                    {
                        var parts = line.Split(new[] { ':' });
                        mPartMd5s.Add(UInt32.Parse(parts[0]), parts[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogLine("There was an error while trying to parse the part MD5's: " + ex.Message);
            }
        }

        /// <summary>
        /// Like the other properties here, the setter raises PropertyChanged only when the value
        /// differs; for the lists, queue and exception that is a reference comparison, so changing
        /// their contents raises nothing.
        /// </summary>
        public string RemoteFilePath
        {
            get { return mRemoteFilePath; }
            set
            {
                if (mRemoteFilePath != value)
                {
                    mRemoteFilePath = value;
                    RaisePropertyChangedEvent("RemoteFilePath");
                }
            }
        }

        public string LocalFilePath
        {
            get { return mLocalFilePath; }
            set
            {
                if (mLocalFilePath != value)
                {
                    mLocalFilePath = value;
                    RaisePropertyChangedEvent("LocalFilePath");
                }
            }
        }

        public string ExpectedMd5
        {
            get { return mExpectedMd5; }
            set
            {
                if (mExpectedMd5 != value)
                {
                    mExpectedMd5 = value;
                    RaisePropertyChangedEvent("ExpectedMd5");
                }
            }
        }

        internal Queue<KeyValuePair<DownloadObject, WaitHandle>> DownloadQueue
        {
            get { return mDownloadQueue; }
            set
            {
                if (mDownloadQueue != value)
                {
                    mDownloadQueue = value; RaisePropertyChangedEvent("DownloadQueue");
                }
            }
        }

        internal List<DownloadObject> AllDownloadObjects
        {
            get { return mAllDownloadObjects; }
            set
            {
                if (mAllDownloadObjects != value)
                {
                    mAllDownloadObjects = value; RaisePropertyChangedEvent("AllDownloadObjects");
                }
            }
        }

        public long TotalFileSize
        {
            get { return mTotalFileSize; }
            set
            {
                if (mTotalFileSize != value)
                {
                    mTotalFileSize = value;
                    RaisePropertyChangedEvent("TotalFileSize");
                }
            }
        }

        public long TotalDownloaded
        {
            get { return mTotalDownloaded; }
            set
            {
                if (mTotalDownloaded != value)
                {
                    mTotalDownloaded = value;
                    RaisePropertyChangedEvent("TotalDownloaded");
                }
            }
        }

        public double DownloadSpeedInKbps
        {
            get { return mDownloadSpeedInKbps; }
            set
            {
                if (mDownloadSpeedInKbps != value)
                {
                    mDownloadSpeedInKbps = value;
                    RaisePropertyChangedEvent("DownloadSpeedInKbps");
                }
            }
        }

        public List<Thread> AllThreads
        {
            get { return mAllThreads; }
            set
            {
                if (mAllThreads != value)
                {
                    mAllThreads = value;
                    RaisePropertyChangedEvent("AllThreads");
                }
            }
        }

        public Exception Exception
        {
            get { return mException; }
            set
            {
                if (mException != value)
                {
                    mException = value;
                    RaisePropertyChangedEvent("Exception");
                }
            }
        }

        /// <summary>
        /// Blocks until every chunk finishes or one fails, then writes LocalFilePath;
        /// progressUpdated may be null and is kept for the timer's UpdateProgress calls.
        /// </summary>
        public void DoFileDownload(FileHelper.DownloadProgressUpdated progressUpdated)
        {
            mProgressUpdated = progressUpdated;

            TotalFileSize = FileHelper.GetExpectedContentLength(RemoteFilePath);

            // if we have the entire file already, then return
            if (File.Exists(LocalFilePath))
            {
                FileInfo fileInfo = new FileInfo(LocalFilePath);
                if (fileInfo.Length == TotalFileSize)
                {
                    // A null ExpectedMd5 accepts the file on size alone; otherwise hashes are
                    // compared after trimming and ignoring case.
                    if (ExpectedMd5 == null || FileHelper.GetMd5Hash(LocalFilePath).Trim().Equals(ExpectedMd5.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        Logger.LogLine(string.Format("Found {0} locally with correct MD5 of {1}.  Skipping download.", LocalFilePath, ExpectedMd5));
                        return;
                    }

                    // this file doesn't match the expected MD5 hash, so its corrupt and needs to be deleted
                    File.Delete(LocalFilePath);
                }
                else if (fileInfo.Length > TotalFileSize)
                {
                    // this file is malformed as it is larger than expected, so delete it
                    File.Delete(LocalFilePath);
                }

                // since we're here, the file does not exist locally, or it is malformed/corrupt, so try to delete it
                File.Delete(LocalFilePath);
            }

            // keep track of the start time so we can compare it to the end time and log the total download time
            var downloadStartTime = DateTime.Now;

            // define a range of bytes that we'll be taking (0 to 10485760), then (10485761 to 20971520)
            long fromBytes = 0;
            // For a 25,000,000-byte file the loop builds 0–10,485,760, then 10,485,761–20,971,520,
            // then 20,971,521–24,999,999; fromBytes then reaches 25,000,000 and the loop stops
            // with three parts. A zero size builds no parts, starts no threads and later writes an
            // empty file.
            long toBytes = Math.Min(TotalFileSize, fromBytes + FILE_SIZE_THRESHOLD);
            uint partIndex = 0;

            var allResetEvents = new List<WaitHandle>();

            while (fromBytes < TotalFileSize)
            {
                var downloadObject = new DownloadObject(fromBytes, toBytes, LocalFilePath, partIndex, RemoteFilePath,
                    (mPartMd5s.ContainsKey(partIndex)) ? mPartMd5s[partIndex] : null, UpdateDownloadedBytesPerTick);

                partIndex++;

                // Each chunk gets its own event, created unsignaled and passed to DoDownload;
                // DoFileDownload waits on all of them below.
                var resetEvent = new ManualResetEvent(false);
                DownloadQueue.Enqueue(new KeyValuePair<DownloadObject, WaitHandle>(downloadObject, resetEvent));
                allResetEvents.Add(resetEvent);
               
                AllDownloadObjects.Add(downloadObject);

                fromBytes = toBytes + 1;
                toBytes = Math.Min(TotalFileSize - 1, toBytes + FILE_SIZE_THRESHOLD);
            }

            // Workers start while the lock is held, and each takes the same lock before dequeuing,
            // so none dequeues until every thread exists.
            lock (mLockObj)
            {
                // For example, 3 chunks with the limit at 10 start 3 workers; a connection limit
                // of 2 would start only 2, which then share all chunks.
                var numThreads = Math.Min(NUMBER_OF_WORKER_THREADS, ServicePointManager.DefaultConnectionLimit);
                numThreads = Math.Min(DownloadQueue.Count, numThreads);
                Logger.LogLine(string.Format("Starting {0} workers to process {1} chunks...", numThreads, DownloadQueue.Count));

                for (int i = 0; i < numThreads; i++)
                {
                    var thread = new Thread(ThreadRunner) { IsBackground = true, Name = string.Format("HTTP download worker thread {0}", i) };
                    AllThreads.Add(thread);
                    thread.Start();
                }
            }

            // The first tick comes after 2 seconds and repeats every 2 seconds on a thread-pool
            // thread until the using block disposes the timer.
            mUpdateTimer = new Timer(UpdateProgress, null, 2000, 2000);
            using (mUpdateTimer)
            {

                // A requeued chunk has its event reset, so one pass over the events can finish
                // before that chunk is done; the outer loop repeats the waits while any worker
                // thread is alive.
                while (AllThreads.FindAll(thread => thread.IsAlive).Count > 0)
                {
                    foreach (var resetEvent in allResetEvents)
                    {
                        resetEvent.WaitOne();
                    }
                }
            }

            foreach (var resetEvent in allResetEvents)
                resetEvent.Close();

            // log whether there was an error while downloading
            if (Exception != null)
            {
                Logger.LogLine("An error occurred while using the multi-part downloader: " + Exception.Message);
                throw Exception;
            }

            Console.Out.WriteLine("Complete TotalDownloaded = {0}", TotalDownloaded);

            Console.Out.WriteLine("Total download time for multi-part: {0}", DateTime.Now - downloadStartTime);
            Logger.LogPersistentEvent("Install", string.Format("Download time for \"{0}\": {1}", RemoteFilePath, DateTime.Now - downloadStartTime));

            // A last update after the workers stop makes TotalDownloaded cover every chunk before
            // the final callback, which passes true with the assembling message.
            UpdateProgress(null);

            if (mProgressUpdated != null)
                mProgressUpdated(RemoteFilePath, TotalFileSize, TotalDownloaded, DownloadSpeedInKbps, "Assembling installer bundle...", true);

            downloadStartTime = DateTime.Now;
            Logger.LogLine(string.Format("Assembling file from {0} parts...", AllDownloadObjects.Count));
            // File.Create truncates the target, and parts are appended in AllDownloadObjects
            // order, which is byte order; each chunk file is read whole into memory and deleted
            // once written. A missing chunk file is only logged, and the assembled file then lacks
            // that part.
            using (var bundledFileStream = File.Create(LocalFilePath))
            {
                foreach (var downloadObject in AllDownloadObjects)
                {
                    if (File.Exists(downloadObject.LocalChunkPath))
                    {
                        var bytes = File.ReadAllBytes(downloadObject.LocalChunkPath);
                        Logger.LogLine("Adding part to bundle: " + downloadObject.LocalChunkPath + ", with size of: " + bytes.Length);
                        bundledFileStream.Write(bytes, 0, bytes.Length);
                        File.Delete(downloadObject.LocalChunkPath);
                    }
                    else
                    {
                        Logger.LogLine("Could not find local file for part " + downloadObject.LocalChunkPath);
                    }
                }
            }
            Console.Out.WriteLine("File reassembled in: {0}", DateTime.Now - downloadStartTime);
            Logger.LogPersistentEvent("Install", string.Format("Reassembled file \"{0}\" in: {1}", RemoteFilePath, DateTime.Now - downloadStartTime));
        }

        /// <summary>
        /// Takes one queued chunk at a time under the lock and downloads it outside the lock, so
        /// chunks run in parallel; the thread ends when the queue is empty or mIsRunning is false.
        /// </summary>
        private void ThreadRunner(object state)
        {
            while (mIsRunning)
            {
                KeyValuePair<DownloadObject, WaitHandle> nextDownload;
                lock (mLockObj)
                {
                    if (DownloadQueue.Count == 0)
                        return;

                    nextDownload = DownloadQueue.Dequeue();
                }

                try
                {
                    nextDownload.Key.DoDownload(nextDownload.Value);
                }
                catch (Exception e)
                {
                    lock (mLockObj)
                    {
                        // if this is a WebException, set it as the mException and try again
                        if (e is WebException)
                        {
                            var we = e as WebException;
                            if(mRecoverableErrorCount < MAX_RETRY_COUNT)
                            {
                                // A timeout is treated as recoverable: the chunk goes to the back
                                // of the queue and both its own and the global counters grow, so
                                // once 10 timeouts have been retried in total, the next one is
                                // fatal.
                                if (we.Status == WebExceptionStatus.Timeout || we.Message == "test")// for some reason I can't get the server to generate a 404 response, so using a fake message to simulate a recoverable exception
                                {
                                    nextDownload.Key.LastRecoverableException = we;
                                    nextDownload.Key.RecoverableErrorCount++;
                                    Logger.LogLine(string.Format("Part {0} has encountered {1} total potentially recoverable errors.  {2}.  Status {3}.  Global recoverable error count {4}/{5}  Trying again.", nextDownload.Key.PartNumber, nextDownload.Key.RecoverableErrorCount, we.Message, we.Status, mRecoverableErrorCount, MAX_RETRY_COUNT));
                                    mRecoverableErrorCount++;
                                    // Resetting keeps DoFileDownload waiting on this chunk until
                                    // the retry completes.
                                    if (nextDownload.Value is ManualResetEvent)
                                        (nextDownload.Value as ManualResetEvent).Reset();
                                    // Monitor locks are re-entrant, so taking mLockObj again on
                                    // this thread does not block.
                                    lock (mLockObj)
                                    {
                                        DownloadQueue.Enqueue(nextDownload);
                                    }
                                    continue;
                                }
                            }
                        }

                        // If another worker already recorded a failure, this worker leaves its
                        // loop without overwriting it.
                        if (Exception != null)
                            break;

                        // The first fatal failure stops the run: only it is stored, the other
                        // workers are aborted, and every event still queued is set so
                        // DoFileDownload's waits return.
                        mIsRunning = false;
                        Exception = e;

                        // kill all threads, we've got an exception
                        foreach (var thread in AllThreads)
                        {
                            if (Thread.CurrentThread != thread)
                                thread.Abort();
                        }

                        // Chunks drained here are never downloaded; their events are signaled only
                        // so the waits end.
                        while (DownloadQueue.Count > 0)
                        {
                            var download = DownloadQueue.Dequeue();
                            if (download.Value is ManualResetEvent)
                                (download.Value as ManualResetEvent).Set();
                        }
                    }

                    if (e is ThreadAbortException)
                        continue;

                    Logger.LogLine(string.Format("Caught an exception while downloading part number {0}: {1}", nextDownload.Key.PartNumber, e.Message));
                    if (e is WebException)
                    {
                        var we = e as WebException;
                        Logger.LogLine("A WebException occurred: " + e.Message);
                        if (e.InnerException != null) Logger.LogLine("Inner Exception: " + e.InnerException.Message);
                        Logger.LogLine("Status: " + we.Status);

                        var response = we.Response;

                        if (response != null)
                        {
                            Logger.LogLine("Response URI: " + response.ResponseUri);
                            Logger.LogLine("Content Type: " + response.ContentType);
                            Logger.LogLine("Content Length: " + response.ContentLength);
                            Logger.LogLine("IsFromCache:  " + response.IsFromCache);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the timer thread every 2 seconds and once more from DoFileDownload after the
        /// workers stop; the total is recomputed from each chunk's BytesDownloaded rather than
        /// accumulated.
        /// </summary>
        private void UpdateProgress(object state)
        {
            long currentlyDownloaded = 0;

            foreach (var downloadObject in AllDownloadObjects)
            {
                currentlyDownloaded += downloadObject.BytesDownloaded;
            }

            var now = DateTime.Now;
            // Takes and resets the bytes reported since the last tick. On the first tick
            // mLastUpdateTime is still default, so the elapsed time is huge and the rate is near 0.
            DownloadSpeedInKbps = Interlocked.Exchange(ref mDownloadedBytesPerTick, 0) * 1024.0f / ((now - mLastUpdateTime).TotalMilliseconds * 1000.0);
            mLastUpdateTime = now;

            TotalDownloaded = currentlyDownloaded;

            if (Debugger.IsAttached)
            {
                Console.Out.WriteLine("DownloadSpeedInKbps = {0:###,###,###,###,###.##} kbps",
                           DownloadSpeedInKbps);
                Console.Out.WriteLine("TotalDownloaded = {0:###,###,###,###,###.##} MB",
                           TotalDownloaded / 1024.0f / 1024.0f);
            }

            if (mProgressUpdated != null)
                mProgressUpdated(RemoteFilePath, TotalFileSize, TotalDownloaded, DownloadSpeedInKbps, null, false);
        }

        /// <summary>
        /// Passed to every DownloadObject as its byte callback and called from worker threads,
        /// hence the atomic add.
        /// </summary>
        private void UpdateDownloadedBytesPerTick(long bytes)
        {
            Interlocked.Add(ref mDownloadedBytesPerTick, bytes);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Handlers run on whichever thread set the property, which for TotalDownloaded and
        /// DownloadSpeedInKbps is usually the timer thread.
        /// </summary>
        public void RaisePropertyChangedEvent(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public delegate void DownloadProgressUpdated(string downloadUrl, long totalFileSize, long bytesDownloaded, double kbPerSecond);
    }
}
