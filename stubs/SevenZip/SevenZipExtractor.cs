// Stand-in for SevenZipSharp's SevenZipExtractor, which needs Windows' native 7z.dll: only the
// members FileHelper calls, with the reading handed on to SharpCompress.
using System;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;

namespace SevenZip
{
    public class ProgressEventArgs : EventArgs
    {
        public uint PercentDone { get; set; }
    }

    public class SevenZipExtractor : IDisposable
    {
        private readonly IArchive mArchive;
        private readonly IArchiveEntry[] mEntries;

        public event EventHandler<ProgressEventArgs> Extracting;
        public event EventHandler<EventArgs> ExtractionFinished;

        public SevenZipExtractor(string archiveFullName)
        {
            mArchive = SevenZipArchive.OpenArchive(archiveFullName, null);
            mEntries = mArchive.Entries.ToArray();
        }

        public uint FilesCount
        {
            get { return (uint)mEntries.Length; }
        }

        public void ExtractFile(int index, Stream stream)
        {
            mEntries[index].WriteTo(stream, null);
        }

        public void ExtractArchive(string directory)
        {
            Directory.CreateDirectory(directory);
            for (int i = 0; i < mEntries.Length; i++)
            {
                if (mEntries[i].IsDirectory)
                {
                    Directory.CreateDirectory(Path.Combine(directory, mEntries[i].Key));
                }
                else
                {
                    mEntries[i].WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                }

                if (Extracting != null)
                {
                    // Percent here counts entries done, not bytes as in SevenZipSharp; one entry
                    // of three gives 33.
                    Extracting(this, new ProgressEventArgs { PercentDone = (uint)((i + 1) * 100 / mEntries.Length) });
                }
            }

            if (ExtractionFinished != null)
            {
                ExtractionFinished(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            mArchive.Dispose();
        }
    }
}
