using System;

namespace DeploymentCommon.Downloads
{
    /// <summary>
    /// Serializable so the exception can cross AppDomain boundaries.
    /// </summary>
    [Serializable]
    public class ExceededRangeRequestRetryLimitException : Exception
    {
        public ExceededRangeRequestRetryLimitException(string message)
            : base(message)
        {
        }
    }

}
