/*
 * Declares an empty downloader class that has only a parameterless constructor.
 */
using DeploymentCommon;

namespace DeploymentCommon.Downloads
{
    internal class ParallelFileDownloader
    {
        public ParallelFileDownloader()
        {
        }
    }
}
