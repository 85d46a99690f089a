/*
 * Round-trips files through FileHelper's 7z helpers. Each test builds its own temp files,
 * compresses them with CompressSingleFileLzma, and checks the bytes, paths and progress that the
 * decompression calls give back. CompressedSetup packs a single setup.exe into bundle.7z for the
 * tests that expect an executable inside. The asynchronous tests finish on another thread, so they
 * wait on a ManualResetEvent or poll the shared log.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DeploymentCommon;
using Xunit;

namespace Tests
{
    public class ArchiveTests
    {
        private static string CompressedSetup()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string setup = Path.Combine(folder, "setup.exe");
            File.WriteAllText(setup, "installer bytes");
            string archive = Path.Combine(folder, "bundle.7z");
            FileHelper.CompressSingleFileLzma(setup, archive);
            return archive;
        }

        [Fact]
        public void CompressedFileDecompressesToTheSameBytes()
        {
            string source = Path.GetTempFileName(), archive = Path.GetTempFileName();
            var bytes = new byte[100000];
            // A fixed seed makes the 100000 bytes the same on every run, so a failure can be
            // repeated.
            new System.Random(1).NextBytes(bytes);
            File.WriteAllBytes(source, bytes);

            FileHelper.CompressSingleFileLzma(source, archive);

            Assert.Equal(bytes, File.ReadAllBytes(FileHelper.DecompressSingleFile(archive)));
        }

        [Fact]
        public void DecompressFileAndReturnExeFindsTheExecutable()
        {
            string extractedDir;
            string exe = FileHelper.DecompressFileAndReturnExe(CompressedSetup(), out extractedDir);

            Assert.Equal(Path.Combine(extractedDir, "setup.exe"), exe);
            Assert.Equal("installer bytes", File.ReadAllText(exe));
        }

        [Fact]
        public void DecompressFilesLzmaReportsProgressUntilComplete()
        {
            string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var updates = new List<FileHelper.ExtractionProgressUpdateEventArgs>();

            // The return value is the archive's file count. CompressedSetup stores only setup.exe,
            // so it must be 1, and the last progress update must both mark completion and read 100
            // percent.
            Assert.Equal(1u, FileHelper.DecompressFilesLzma(CompressedSetup(), output, updates.Add));

            Assert.True(File.Exists(Path.Combine(output, "setup.exe")));
            Assert.True(updates[updates.Count - 1].ExtractionComplete);
            Assert.Equal(100u, updates[updates.Count - 1].PercentDone);
        }

        [Fact]
        public void DecompressFilesLzmaAsyncExtractsOnAnotherThread()
        {
            string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var complete = new ManualResetEvent(false);

            FileHelper.DecompressFilesLzmaAsync(CompressedSetup(), output, args =>
            {
                if (args.ExtractionComplete)
                {
                    complete.Set();
                }
            });

            // Waits at most 10 seconds for the completion callback; on timeout WaitOne returns
            // false and the test fails instead of hanging.
            Assert.True(complete.WaitOne(10000));
            Assert.Equal("installer bytes", File.ReadAllText(Path.Combine(output, "setup.exe")));
        }

        [Fact]
        public void DecompressFilesLzmaAsyncLogsACorruptArchive()
        {
            string archive = Path.GetTempFileName();
            File.WriteAllText(archive, "not an archive");
            LoggerTests.ReadLog(); // starts the log file before the thread writes to it

            FileHelper.DecompressFilesLzmaAsync(archive, Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), args => { });

            // The callback ignores its arguments, so the failure shows only in the log. The test
            // polls up to 100 times, 100 ms apart (10 seconds in all), until the archive path
            // appears there.
            for (int i = 0; i < 100 && !LoggerTests.ReadLog().Contains(archive); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(archive, LoggerTests.ReadLog());
        }
    }
}
