// Stand-in for SevenZipSharp's SevenZipCompressor, which needs Windows' native 7z.dll: only the
// members FileHelper calls, writing a real LZMA .7z through SharpCompress.
using System.IO;
using SharpCompress.Common;
using SharpCompress.Writers;

namespace SevenZip
{
    public class SevenZipCompressor
    {
        /// <summary>
        /// Each file is stored under its own name, without its folders.
        /// </summary>
        public void CompressFiles(Stream archiveStream, params string[] fileFullNames)
        {
            using (var writer = WriterFactory.OpenWriter(archiveStream, ArchiveType.SevenZip, new WriterOptions(CompressionType.LZMA) { LeaveStreamOpen = true }))
            {
                foreach (var fileName in fileFullNames)
                {
                    using (var file = File.OpenRead(fileName))
                    {
                        writer.Write(Path.GetFileName(fileName), file, File.GetLastWriteTime(fileName));
                    }
                }
            }
        }
    }
}
