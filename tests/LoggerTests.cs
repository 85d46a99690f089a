/*
 * Checks the log file Logger writes and the text it builds for an exception. ReadLog opens the log
 * with FileShare.ReadWrite, so reading doesn't clash with a logger that has it open for writing.
 * Other test classes call it to make sure the static constructor has started the log. Parallel
 * tests are turned off for the assembly because all tests share the log file and static settings.
 */
using System;
using System.IO;
using DeploymentCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LoggerTests
    {
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "DeploymentCommonTests.log");

        /// <summary>
        /// The log file is started once for the process, as a launcher does.
        /// </summary>
        static LoggerTests()
        {
            Logger.SetApplicationName("DeploymentCommon/Tests");
        }

        public static string ReadLog()
        {
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void LogLineWritesTheLogFileUnderTheApplicationName()
        {
            Logger.LogLine("a line for the log");

            string log = ReadLog();
            // The name is set as DeploymentCommon/Tests, but the log must show
            // DeploymentCommonTests, with the slash removed.
            Assert.Contains("Initializing log file for DeploymentCommonTests", log);
            Assert.Contains("Log Identifier: " + Utils.LogIdentifier, log);
            Assert.Contains(" UTC - a line for the log", log);
        }

        [Fact]
        public void GetExceptionInfoReportsTheInnerException()
        {
            var exception = new Exception("outer", new InvalidOperationException("inner"));

            Assert.Equal("outer\n\nInner Exception:\ninner\n", Logger.GetExceptionInfo(exception, false));
        }
    }
}
