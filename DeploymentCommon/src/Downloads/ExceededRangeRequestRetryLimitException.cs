/*
 * A serializable exception that adds no fields, only constructors forwarding to Exception.
 */
using System;
using System.Runtime.Serialization;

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

        /// <summary>
        /// Deserialization constructor; the base restores all state because this class declares no
        /// fields.
        /// </summary>
        protected ExceededRangeRequestRetryLimitException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

}
