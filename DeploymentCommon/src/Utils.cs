using System;

namespace DeploymentCommon
{
    public static class Utils
    {
        /// <summary>
        /// One identifier for the process, shared by its log file and every telemetry event.
        /// </summary>
        public static readonly string LogIdentifier = Guid.NewGuid().ToString();
    }
}
