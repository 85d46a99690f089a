/*
 * Writes timestamped log lines to a per-application file in the temp directory and, when a
 * category is given, also posts the same text as JSON events to a remote endpoint.
 * SetApplicationName must run first: until it succeeds the file writer stays null, so LogLine only
 * echoes to the console under a debugger, and events carry a null application name. Event uploads
 * go through WebClient, asynchronously by default, and failures are reported back through LogLine;
 * because LogLine passes no category, a failed upload never starts another upload.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace DeploymentCommon
{
    public static class Logger
    {
        /// <summary>
        /// Serializes file writes so lines from different threads do not interleave in the shared
        /// writer.
        /// </summary>
        private static readonly object sWriterLock = new object();
        /// <summary>
        /// Null until SetApplicationName opens the file, and set back to null if opening fails;
        /// every file write checks it first.
        /// </summary>
        private static StreamWriter sOutputStream = null;
        private static string sLogFilePath = null;
        private static string sApplicationName = null;

        /// <summary>
        /// Null or empty names are ignored, leaving any earlier writer in place; each non-empty
        /// call replaces the name, path and writer fields.
        /// </summary>
        public static void SetApplicationName(string applicationName)
        {
            if (!string.IsNullOrEmpty(applicationName))
            {
                // Slashes are stripped so the name cannot add directories, e.g. "my/app" becomes
                // "myapp.log" under the temp directory; the file is truncated, and auto-flush puts
                // each line on disk as soon as it is written.
                try
                {
                    // Eliminate any possible slashes
                    applicationName = applicationName.Replace("/", "").Replace("\\", "");

                    // Save application name
                    sApplicationName = applicationName;

                    // Use this as the log file directory
                    string logDir = System.IO.Path.GetTempPath();

                    // Validate
                    if (!System.IO.Directory.Exists(logDir))
                    {
                        Console.Out.WriteLine("Could not find system temp directory, using desktop as fallback:");
                        logDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    }

                    // Compute path to log file
                    sLogFilePath = Path.Combine(logDir, applicationName + ".log");

                    // Open file, overwriting any previous log
                    sOutputStream = new StreamWriter(sLogFilePath, false);

                    // Enable auto-flush
                    sOutputStream.AutoFlush = true;

                    // Log initialized message
                    LogLine(string.Format("Initializing log file for {0}", applicationName));

                    // Log related identifier
                    LogLine(String.Format("Log Identifier: {0}", Utils.LogIdentifier));
                }
                catch (Exception exc)
                {
                    // With no file to hold it, the failure is also sent as a persistent event, and
                    // the writer is nulled so later lines skip file output.
                    Console.WriteLine("An error occurred while trying to initialize the logger: {0}", exc.Message);
                    LogPersistentEvent("Logger", string.Format("An error occurred while trying to initialize the logger: {0}", exc.Message));
                    sOutputStream = null;
                }
            }
        }

        /// <summary>
        /// A null category means only the file and debugger console receive the message; nothing is
        /// uploaded.
        /// </summary>
        public static void LogLine(string logMessage)
        {
            LogLineAndPersistentEvent(null, logMessage);
        }

        /// <summary>
        /// Sends one message to up to three places: the file (under the lock, with thread ID and
        /// name), the console when a debugger is attached, and a remote event when the category is
        /// non-empty. The async flag only affects the upload, and timestamps are UTC.
        /// </summary>
        public static void LogLineAndPersistentEvent(string category, string logMessage, bool async)
        {
            if (sOutputStream != null)
            {
                lock (sWriterLock)
                {
                    sOutputStream.WriteLine(
                        "(TID:{2}/{3}) {0} UTC - {1}",
                        DateTime.Now.ToUniversalTime(),
                        logMessage,
                        System.Threading.Thread.CurrentThread.ManagedThreadId,
                        System.Threading.Thread.CurrentThread.Name
                    );
                }
            }
            // If debugged, write to console directly
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Console.Out.WriteLine(
                    "{0} UTC - {1}",
                    DateTime.Now.ToUniversalTime(),
                    logMessage
                );   
            }

            // If event is not empty
            if (!String.IsNullOrEmpty(category))
            {
                LogPersistentEvents(new string[] {category}, new string[] {logMessage}, async);
            }
        }

        /// <summary>
        /// Uploads asynchronously by default.
        /// </summary>
        public static void LogLineAndPersistentEvent(string category, string logMessage)
        {
            LogLineAndPersistentEvent(category, logMessage, true);
        }

        /// <summary>
        /// Uploads a single event without writing to the file, asynchronously by default.
        /// </summary>
        public static void LogPersistentEvent(string category, string persistentMessage)
        {
            LogPersistentEvents(new string[] {category}, new string[] {persistentMessage});
        }

        /// <summary>
        /// Pairs categories[i] with persistentMessages[i] into a JSON array of objects that also
        /// carry the log identifier and application name, and posts them all in one request. Arrays
        /// of different lengths are logged and dropped, empty arrays do nothing, and nothing is
        /// sent while a debugger is attached.
        /// </summary>
        public static void LogPersistentEvents(string[] categories, string[] persistentMessages, bool async)
        {
            if (categories.Length != persistentMessages.Length)
            {
                Logger.LogLine("Got a mismatch between categories and messages length");
                return;
            }

            if (categories.Length == 0)
            {
                return;
            }

            // If debugged, do not log
            if (System.Diagnostics.Debugger.IsAttached)
            {
                return;   
            }

            // Declared outside the try so the catch can include the payload in its message.
            string jsonData = String.Empty;
            try
            {
                System.Collections.ArrayList eventArray = new System.Collections.ArrayList();
                for (int i = 0; i < categories.Length; i++)
                {
                    System.Collections.Hashtable eventEntry = new System.Collections.Hashtable
                    {
                        { "log_id", Utils.LogIdentifier },
                        { "application", sApplicationName },
                        { "name", categories[i] },
                        { "value", persistentMessages[i] }
                    };
                    eventArray.Add(eventEntry);
                }
                jsonData = JSON.JsonEncode(eventArray);

                using (var wc = new WebClient())
                {
                    wc.UploadStringCompleted += WcOnUploadStringCompleted;

                    if (async)
                    {
                        // The payload doubles as the user state so the completion handler can log
                        // which events failed.
                        wc.UploadStringAsync(new Uri("http://telemetry.example/api/v1/events"), "POST", jsonData, jsonData);
                    }
                    else
                    {
                        // The synchronous upload throws on failure, which lands in the catch
                        // below; the completion handler only reports asynchronous errors.
                        wc.UploadString(new Uri("http://telemetry.example/api/v1/events"), "POST", jsonData);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogLine(String.Format("Failed to submit log event \"{0}\" due to: {1}", jsonData, exc.Message));                
            }
        }

        public static void LogPersistentEvents(string[] categories, string[] persistentMessages)
        {
            LogPersistentEvents(categories, persistentMessages, true);
        }

        /// <summary>
        /// Runs when an asynchronous upload finishes; successful responses are ignored, and errors
        /// are logged together with the payload taken from UserState.
        /// </summary>
        private static void WcOnUploadStringCompleted(object sender, UploadStringCompletedEventArgs uploadStringCompletedEventArgs)
        {
            if (uploadStringCompletedEventArgs.Error != null)
            {
                Logger.LogLine(String.Format("Failed to submit log event \"{0}\" due to: {1}", uploadStringCompletedEventArgs.UserState, uploadStringCompletedEventArgs.Error.Message));                
            }
        }        

        /// <summary>
        /// Helper function to extract full exception information.
        /// </summary>
        /// <param name="exc">The exception instance.</param>
        /// <param name="includeStackTraces">True to include the exception stack traces, false otherwise.</param>
        /// <returns>A string with all exception details.</returns>
        public static string GetExceptionInfo(Exception exc, bool includeStackTraces)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(exc.Message);
            builder.Append("\n");
            if (includeStackTraces)
            {
                builder.Append(exc.StackTrace);
                builder.Append("\n");
            }

            // Follows the InnerException chain to its end, adding each message under an "Inner
            // Exception:" header; a wrapper with one inner exception yields two message blocks.
            while (exc.InnerException != null)
            {
                exc = exc.InnerException;

                builder.Append("\nInner Exception:\n");
                builder.Append(exc.Message);
                builder.Append("\n");
                if (includeStackTraces)
                {
                    builder.Append(exc.StackTrace);
                    builder.Append("\n");
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Logs locally only; no persistent event is sent.
        /// </summary>
        public static void LogRequestHeaders(string prependedLogText, WebResponse response, out string cfId, out string requestId)
        {
            LogRequestHeaders(prependedLogText, response, false, null, out cfId, out requestId);
        }

        /// <summary>
        /// Reads the two response headers into the out parameters (null when a header is absent)
        /// and logs them; only when submitToMelmetia is true is the same text also sent as a
        /// persistent event under eventCategory.
        /// </summary>
        public static void LogRequestHeaders(string prependedLogText, WebResponse response, bool submitToMelmetia, string eventCategory, out string cfId, out string requestId)
        {
            requestId = response.Headers.Get("x-edge-request-id");
            cfId = response.Headers.Get("x-amz-cf-id");

            string message;
            if (!String.IsNullOrEmpty(prependedLogText))
            {
                message = String.Format("{0}, Request ID {1}, CF ID {2}", prependedLogText, requestId, cfId);
            }
            else
            {
                message = String.Format("Request ID {0}, CF ID {1}", requestId, cfId);
            }

            LogLine(message);

            if (submitToMelmetia)
            {
                LogPersistentEvent(eventCategory, message);
            }
        }
    }
}
