/*
 * Static helpers for hashing files, saving temp executables, naming cached build files,
 * downloading files or text, probing content length, and compressing or extracting archives with
 * the SevenZip library. Whole-file downloads go through a FileDownloader, while the length probe,
 * string download and async download use WebRequest or WebClient directly. Extraction runs through
 * the three-argument DecompressFilesLzma, which turns extractor events into
 * ExtractionProgressUpdateEventArgs. The temp-folder and async extraction helpers are thin
 * wrappers over that method.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DeploymentCommon.Downloads;
using SevenZip;

namespace DeploymentCommon
{
    public static class FileHelper
    {
        public delegate void DownloadProgressUpdated(string downloadUrl, long totalFileSize, long bytesDownloaded, double kbPerSecond, string statusMessageOverride, bool isIndeterminate);
        public delegate void ExtractionProgressUpdate(ExtractionProgressUpdateEventArgs args);

        /// <summary>
        /// Reads the whole file as text, using StreamReader's default UTF-8 unless a byte order
        /// mark selects another encoding.
        /// </summary>
        public static string ReadFully(string filePath)
        {
            using (var reader = new StreamReader(filePath))
            {
                return reader.ReadToEnd();
            }
        }

        [Serializable]
        public class UnexpectedContentLengthException : Exception
        {
            public UnexpectedContentLengthException(String message)
                :
                base(message)
            {
            }

            protected UnexpectedContentLengthException(SerializationInfo info, StreamingContext context)
                :
                base(info, context)
            {
            }
        }

        /// <summary>
        /// Returns 32 lowercase hex characters, two per hash byte from the "x2" format. A missing
        /// file or a read error is logged and thrown, never returned as an empty result.
        /// </summary>
        public static string GetMd5Hash(string filePath)
        {
            if (File.Exists(filePath))
            {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] hash = md5.ComputeHash(fs);

                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < hash.Length; i++)
                        {
                            sb.Append(hash[i].ToString("x2"));
                        }

                        return sb.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogLine(string.Format("Encountered an error while generating the MD5 for the file \"{0}\" - {1}", filePath, ex.Message));
                    // This only adds a log hint for this message text; the exception is rethrown
                    // either way.
                    if (ex.Message.ToLowerInvariant().Contains("(cyclic redundancy check)"))
                    {
                        Logger.LogLine("Likely file system corruption was found.  Please run \"chkdsk /f\" as an administrator to verify");
                    }
                    throw;
                }
                finally
                {
                    // Clears the hash object on success and on failure alike.
                    md5.Clear();
                }
            }
            else
            {
                Logger.LogLine(string.Format("Requested an MD5 for file that doesn't exist - {0}", filePath));
                throw new Exception(string.Format("Requested an MD5 for file that doesn't exist - {0}", filePath));
            }
        }

        public static string SaveExecutable(byte[] exeData)
        {
            // GetTempFileName creates an empty .tmp file. The data is written under the same name
            // with .exe, then the empty .tmp is deleted, so only the .exe remains.
            string tempPath = Path.GetTempFileName();
            tempPath = Path.ChangeExtension(tempPath, ".exe");
            using (FileStream fs = File.Create(tempPath))
            {
                fs.Write(exeData, 0, exeData.Length);
            }
            File.Delete(Path.ChangeExtension(tempPath, ".tmp"));
            return tempPath;
        }

        // Generates a build specific file name that can potentially be re-used when decompressing
        //  downloads that are in the file cache
        public static string GenerateBuildSpecificFileName(string baseFileName, string extension, BuildInformation buildInformation)
        {
            // Slashes and spaces become underscores and dots are removed from the extension, e.g.
            // "bin/game data" with ".7z", product P, build 12 and patch 3 gives
            // "bin_game_data_P_12_3.7z".
            baseFileName = baseFileName.Replace('/', '_').Replace('\\', '_').Replace(' ', '_');
            extension = extension.Replace(".", "");

            return string.Format("{0}_{1}_{2}_{3}.{4}", baseFileName, BuildInformation.ProductIdentifier, buildInformation.BuildIdentifier, buildInformation.PatchLevel, extension);
        }

        public static string DownloadSingleFile(string fileUrl)
        {
            // The temp file already exists when it is handed to the downloader, and resuming is
            // turned off.
            string tempPath = Path.GetTempFileName();

            var downloader = new FileDownloader();
            return downloader.DownloadSingleFile(fileUrl, tempPath, false, null);
        }

        public static string DownloadSingleFile(string fileUrl, string downloadedFilePath, bool allowResuming, DownloadProgressUpdated progressUpdated)
        {
            var downloader = new FileDownloader();
            return downloader.DownloadSingleFile(fileUrl, downloadedFilePath, allowResuming, progressUpdated);
        }

        public static long GetExpectedContentLength(string fileUrl)
        {
            try
            {
                var wr = WebRequest.Create(fileUrl);
                // UserAgent exists only on the HTTP request type; other schemes keep their
                // default.
                if (wr is HttpWebRequest)
                {
                    (wr as HttpWebRequest).UserAgent = string.Format("Firefall DL Stream Check ({0})", Environment.OSVersion);
                }
                wr.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);
                // HEAD fetches headers only; for HTTP, ContentLength is -1 when the server sends
                // no length.
                wr.Method = "HEAD";
                using (var resp = wr.GetResponse())
                {
                    Logger.LogLine(string.Format("Expected content length for {0} is {1}", fileUrl, resp.ContentLength));
                    return resp.ContentLength;
                }
            }
            catch(Exception e)
            {
                Logger.LogLine("Caught an exception while checking content length: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// DownloadFileAsync returns at once, so the path comes back before any data is written;
        /// completion and errors arrive only through the given handlers.
        /// </summary>
        public static string DownloadSingleFileAsync(string fileUrl, DownloadProgressChangedEventHandler downloadProgressChangedEventHandler, AsyncCompletedEventHandler downloadDataCompletedEventHandler)
        {
            string tempPath = Path.GetTempFileName();

            using (WebClient client = new WebClient())
            {
                client.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.BypassCache);
                client.DownloadProgressChanged += downloadProgressChangedEventHandler;
                client.DownloadFileCompleted += downloadDataCompletedEventHandler;
                client.DownloadFileAsync(new Uri(fileUrl), tempPath);
            }

            return tempPath;
        }

        public static string DownloadFileAsString(string fileUrl)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(new Uri(fileUrl));
            }
        }

        public static object DownloadJsonObject(string jsonUrl)
        {
            string jsonText = DownloadFileAsString(jsonUrl);
            return JSON.JsonDecode(jsonText);
        }

        /// <summary>
        /// Compares ordinally and case-sensitively; trimming drops leading and trailing whitespace,
        /// such as a final newline.
        /// </summary>
        public static bool FileStringContentsEqual(string firstFilePath, string secondFilePath, bool trimContents)
        {
            string firstContents = ReadFully(firstFilePath);
            string secondContents = ReadFully(secondFilePath);

            if (trimContents)
            {
                firstContents = firstContents.Trim();
                secondContents = secondContents.Trim();
            }

            return firstContents.Equals(secondContents);
        }

        public static string DecompressFileAndReturnExe(string compressedFilePath, out string extractedTempDir)
        {
            extractedTempDir = DecompressFile(compressedFilePath);

            var files = Directory.GetFiles(extractedTempDir);

            foreach (var f in files)
            {
                string ext = Path.GetExtension(f);

                // Returns the first top-level file whose extension ends in "exe" in any case, in
                // Directory.GetFiles order, or null if there is none; the extraction folder stays
                // on disk for the caller through extractedTempDir.
                if (ext != null && ext.ToLowerInvariant().EndsWith("exe"))
                {
                    return f;
                }
            }

            return null;
        }

        public static string DecompressFile(string compressedFilePath)
        {
            // Uses a random folder name under the temp path; if that folder already exists,
            // extraction is refused instead of writing into existing files.
            string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }
            else
            {
                throw new Exception(string.Format("Extraction temp directory already exists: {0}", tempPath));
            }

            // This two-argument overload writes its progress to the console.
            DecompressFilesLzma(compressedFilePath, tempPath);

            return tempPath;
        }

        public static string DecompressSingleFile(string compressedFilePath)
        {
            string tempPath = Path.GetTempFileName();

            using (var extractor = new SevenZipExtractor(compressedFilePath))
            {
                // Archives with more than one entry are rejected; entry 0 is written into the
                // fresh temp file.
                if (extractor.FilesCount > 1)
                {
                    throw new Exception("More files found in archive than expected.");
                }

                using (FileStream fs = File.Create(tempPath))
                {
                    extractor.ExtractFile(0, fs);
                }
            }

            return tempPath;
        }

        public static void DecompressFilesLzmaAsync(string compressedFilePath, string outputBaseDir, ExtractionProgressUpdate extractionProgressUpdate)
        {
            // Runs on its own MTA thread and returns at once. If extraction throws, the error is
            // logged on that thread and no ExtractionComplete update is sent.
            var t = new Thread(DoDecompressFilesLzma);
            t.SetApartmentState(ApartmentState.MTA);
            t.Name = "7Zip decompression";
            t.Start(new LzmaAsyncArgs { CompressedFilePath = compressedFilePath, OutputBaseDir = outputBaseDir, UpdateProgress = extractionProgressUpdate });
        }

        private class LzmaAsyncArgs
        {
            public string CompressedFilePath
            {
                get;
                set;
            }

            public string OutputBaseDir
            {
                get;
                set;
            }

            public ExtractionProgressUpdate UpdateProgress
            {
                get;
                set;
            }
        }

        private static void DoDecompressFilesLzma(object args)
        {
            // An argument of the wrong type makes the thread end silently.
            var asyncArgs = args as LzmaAsyncArgs;

            if (asyncArgs == null)
            {
                return;
            }

            try
            {
                DecompressFilesLzma(asyncArgs.CompressedFilePath, asyncArgs.OutputBaseDir, asyncArgs.UpdateProgress);
            }
            catch (Exception ex)
            {
                Logger.LogLine(string.Format("Encountered an error while decompressing the file \"{0}\" - {1}", asyncArgs.CompressedFilePath, ex.Message));
            }
        }

        public static void DecompressFilesLzma(string compressedFilePath, string outputBaseDir)
        {
            DecompressFilesLzma(compressedFilePath, outputBaseDir, args =>
            {
                Console.WriteLine(args.ToString());
            });
        }

        public class ExtractionProgressUpdateEventArgs
        {
            public string CurrentFileName
            {
                get;
                set;
            }

            public uint PercentDone
            {
                get;
                set;
            }

            public bool FileExtractionStarted
            {
                get;
                set;
            }

            public bool FileExtractionCompleted
            {
                get;
                set;
            }

            public bool ExtractionComplete
            {
                get;
                set;
            }

            /// <summary>
            /// The format indexes are out of argument order, so the text reads PercentDone,
            /// FileExtractionStarted, FileExtractionCompleted, ExtractionComplete, then
            /// CurrentFileName.
            /// </summary>
            public override string ToString()
            {
                return string.Format("PercentDone: {1}, FileExtractionStarted: {3}, FileExtractionComplete: {4}, ExtractionComplete: {2}, CurrentFileName: {0}",
                    this.CurrentFileName,
                    this.PercentDone,
                    this.ExtractionComplete,
                    this.FileExtractionStarted,
                    this.FileExtractionCompleted);
            }
        }

        /// <summary>
        /// Extracting events pass on only PercentDone, and ExtractionFinished sends 100 with
        /// ExtractionComplete; CurrentFileName and the per-file flags are never filled in here.
        /// Returns the archive's entry count.
        /// </summary>
        public static uint DecompressFilesLzma(string compressedFilePath, string outputBaseDir, ExtractionProgressUpdate extractionProgressUpdate)
        {
            using (var extractor = new SevenZipExtractor(compressedFilePath))
            {
                extractor.Extracting += (sender, args) =>
                {
                    extractionProgressUpdate(new ExtractionProgressUpdateEventArgs { PercentDone = args.PercentDone });
                };

                extractor.ExtractionFinished += (sender, args) =>
                {
                    extractionProgressUpdate(new ExtractionProgressUpdateEventArgs { PercentDone = 100, ExtractionComplete = true });
                };

                extractor.ExtractArchive(outputBaseDir);

                return extractor.FilesCount;
            }
        }

        public static void CompressSingleFileLzma(string fileToCompress, string outputFile)
        {
            // Creates or overwrites outputFile and compresses the one file into it with the
            // compressor's default settings.
            using (FileStream fs = File.Create(outputFile))
            {
                SevenZipCompressor compressor = new SevenZipCompressor();
                compressor.CompressFiles(fs, fileToCompress);
            }
        }

        /// <summary>
        /// Equal strings, ignoring case, match at once. Otherwise childPath's ancestors are walked
        /// up to the root and compared as folder URIs with a trailing separator, so C:\A\B\c.txt is
        /// under C:\A but C:\AB\c is not.
        /// </summary>
        public static bool IsSameOrSubfolder(String parentPath, String childPath)
        {
            if (parentPath.Equals(childPath, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            Uri parent = new Uri(parentPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);


            DirectoryInfo child = new DirectoryInfo(childPath).Parent;
            while (child != null)
            {
                if (new Uri(child.FullName.TrimEnd('\\', '/') + Path.DirectorySeparatorChar) == parent)
                {
                    return true;
                }
                else
                {
                    child = child.Parent;
                }
            }
            return false;
        }
    }
}
