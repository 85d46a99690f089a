// The library's example: what a launcher does with it. Downloads a bundle in parts, checks it
// against its expected MD5, decompresses it and posts one event.
// Usage: Example.exe BUNDLE_URL EXPECTED_MD5
using System;
using System.IO;
using DeploymentCommon;
using DeploymentCommon.Downloads;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Logger.SetApplicationName("Example");

            // A random file name in the temp folder keeps separate runs from writing to the same
            // bundle path.
            string bundlePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".7z");
            // Arguments follow the usage line, with the URL first and the expected MD5 second;
            // running with fewer than two arguments throws here.
            var downloader = new ThreadedFileDownloader(args[0], bundlePath, args[1], null);
            // The progress callback prints only the URL, the byte counts and the status override,
            // ignoring the speed and the indeterminate flag.
            downloader.DoFileDownload((url, totalFileSize, bytesDownloaded, kbPerSecond, statusMessageOverride, isIndeterminate) =>
                Console.WriteLine("{0}: {1} of {2} bytes {3}", url, bytesDownloaded, totalFileSize, statusMessageOverride));

            string md5 = FileHelper.GetMd5Hash(bundlePath);
            // The comparison ignores case, so expected hex digits match in upper or lower case.
            if (!md5.Equals(args[1], StringComparison.InvariantCultureIgnoreCase))
            {
                Console.WriteLine("The bundle's MD5 is {0}, not {1}", md5, args[1]);
                return 1;
            }

            string installDir = FileHelper.DecompressFile(bundlePath);
            // Directory.GetFiles lists only top-level files, so files in subfolders are not
            // printed.
            foreach (var file in Directory.GetFiles(installDir))
            {
                Console.WriteLine("Installed {0} ({1} bytes)", file, new FileInfo(file).Length);
            }

            Logger.LogPersistentEvents(new[] { "Install" }, new[] { "Installed " + args[0] }, false);
            Console.WriteLine("Log file: {0}", Path.Combine(Path.GetTempPath(), "Example.log"));
            return 0;
        }
    }
}
