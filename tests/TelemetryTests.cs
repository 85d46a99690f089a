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
        /// The event the events server received with this value, waiting for it up to 10 seconds.
        /// </summary>
        private static Hashtable ReceivedEvent(string value)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                if (File.Exists(TestCdn.Server.EventsFilePath))
                {
                    var received = File.ReadAllLines(TestCdn.Server.EventsFilePath)
                        .SelectMany(line => ((ArrayList)JSON.JsonDecode(line)).Cast<Hashtable>())
                        .FirstOrDefault(e => value.Equals(e["value"]));
                    if (received != null)
                    {
                        return received;
                    }
                }
            }
            return null;
        }

        [Fact]
        public void PersistentEventsReachTheEventsServer()
        {
            LoggerTests.ReadLog();
            string syncValue = Guid.NewGuid().ToString(), asyncValue = Guid.NewGuid().ToString();

            Logger.LogPersistentEvents(new[] { "Install" }, new[] { syncValue }, false);
            Logger.LogPersistentEvents(new[] { "Download" }, new[] { asyncValue }, true);

            var received = ReceivedEvent(syncValue);
            Assert.Equal(Utils.LogIdentifier, received["log_id"]);
            Assert.Equal("DeploymentCommonTests", received["application"]);
            Assert.Equal("Install", received["name"]);
            Assert.Equal("Download", ReceivedEvent(asyncValue)["name"]);
        }

        [Fact]
        public void LogRequestHeadersLogsTheCdnIds()
        {
            string url = TestCdn.Publish("headers.txt", new byte[] { 1 });
            string cfId, requestId;

            using (var response = WebRequest.Create(url).GetResponse())
            {
                Logger.LogRequestHeaders("Fetched headers.txt", response, out cfId, out requestId);
            }

            Assert.False(string.IsNullOrEmpty(cfId));
            Assert.False(string.IsNullOrEmpty(requestId));
            Assert.Contains(string.Format("Fetched headers.txt, Request ID {0}, CF ID {1}", requestId, cfId), LoggerTests.ReadLog());
        }
    }
}
