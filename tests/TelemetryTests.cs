/*
 * Checks that Logger's persistent events reach the events server and that CDN request ids are
 * logged. The events server is the test CdnServer, reached through the proxy TestCdn installs. It
 * appends each posted body as a line, and ReceivedEvent decodes each line as a JSON array of event
 * objects. Every test uses new GUID values, so events left by other tests are never matched.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DeploymentCommon;
using Xunit;

namespace Tests
{
    public class TelemetryTests
    {
        /// <summary>
        /// The event the events server has received with this value, or null.
        /// </summary>
        private static Hashtable ReceivedEvent(string value)
        {
            // value.Equals is called on the argument, so an event without a value field gives
            // false instead of throwing.
            return File.ReadAllLines(TestCdn.Server.EventsFilePath)
                .SelectMany(line => ((ArrayList)JSON.JsonDecode(line)).Cast<Hashtable>())
                .FirstOrDefault(e => value.Equals(e["value"]));
        }

        [Fact]
        public void PersistentEventsReachTheEventsServer()
        {
            // The log is started and the events server is up before anything is posted.
            LoggerTests.ReadLog();
            Assert.NotNull(TestCdn.Server);
            string syncValue = Guid.NewGuid().ToString(), lineValue = Guid.NewGuid().ToString(), asyncValue = Guid.NewGuid().ToString();

            // Synchronous posts have arrived when the call returns.
            Logger.LogLineAndPersistentEvent("Launcher", lineValue, false);
            Assert.Equal("Launcher", ReceivedEvent(lineValue)["name"]);
            Logger.LogPersistentEvents(new[] { "Install" }, new[] { syncValue }, false);

            var received = ReceivedEvent(syncValue);
            Assert.Equal(Utils.LogIdentifier, received["log_id"]);
            Assert.Equal("DeploymentCommonTests", received["application"]);
            Assert.Equal("Install", received["name"]);
            Assert.Contains(lineValue, LoggerTests.ReadLog());

            // Passing true makes the post asynchronous, so the test polls for the event for up to
            // 10 seconds.
            Logger.LogPersistentEvents(new[] { "Download" }, new[] { asyncValue }, true);
            for (int i = 0; i < 100 && ReceivedEvent(asyncValue) == null; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("Download", ReceivedEvent(asyncValue)["name"]);
        }

        [Fact]
        public void LogRequestHeadersLogsTheCdnIds()
        {
            string url = TestCdn.Publish("headers.txt", new byte[] { 1 });
            string cfId, requestId;

            using (var response = WebRequest.Create(url).GetResponse())
            {
                // CdnServer adds x-edge-request-id and x-amz-cf-id headers holding fresh GUIDs, so
                // both ids must come out non-empty and appear in the logged line.
                Logger.LogRequestHeaders("Fetched headers.txt", response, out cfId, out requestId);
            }

            Assert.False(string.IsNullOrEmpty(cfId));
            Assert.False(string.IsNullOrEmpty(requestId));
            Assert.Contains(string.Format("Fetched headers.txt, Request ID {0}, CF ID {1}", requestId, cfId), LoggerTests.ReadLog());
        }
    }
}
