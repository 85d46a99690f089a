// Stand-in for the CDN and the telemetry events server, which can't be had here: serves the files
// of one folder over HTTP (GET and HEAD, one Range answered 206, the CDN's request id headers) and
// appends each body posted to /api/v1/events as a line to events.log in that folder.
// Usage: CdnServer.exe FOLDER PORT
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace CdnServer
{
    public class CdnServer
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly string mFolder;
        private readonly object mEventsLock = new object();

        public CdnServer(string folder, int port)
        {
            mFolder = folder;
            // A wildcard prefix, so that proxied requests for other hosts are taken too.
            mListener.Prefixes.Add(string.Format("http://*:{0}/", port));
        }

        public string EventsFilePath
        {
            get { return Path.Combine(mFolder, "events.log"); }
        }

        public void Start()
        {
            mListener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = mListener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            response.Headers.Add("x-edge-request-id", Guid.NewGuid().ToString("N"));
            response.Headers.Add("x-amz-cf-id", Guid.NewGuid().ToString("N"));
            try
            {
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/v1/events")
                {
                    string body = new StreamReader(request.InputStream).ReadToEnd();
                    lock (mEventsLock)
                    {
                        File.AppendAllText(EventsFilePath, body + "\n");
                    }
                    return;
                }

                string path = Path.Combine(mFolder, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                using (var file = File.OpenRead(path))
                {
                    long start = 0, end = file.Length - 1;
                    string range = request.Headers["Range"];
                    // Only one range of the form start-end or start- is read. HTTP servers answer
                    // a suffix range such as bytes=-500 with the file's last 500 bytes. Here the
                    // empty start fails in long.Parse, and the catch leaves the default status 200
                    // with no body.
                    if (range != null && range.StartsWith("bytes="))
                    {
                        string[] bounds = range.Substring(6).Split('-');
                        start = long.Parse(bounds[0]);
                        if (bounds[1].Length > 0)
                        {
                            end = Math.Min(end, long.Parse(bounds[1]));
                        }
                        if (start > end)
                        {
                            response.StatusCode = 416;
                            return;
                        }
                        response.StatusCode = 206;
                        response.Headers.Add("Content-Range", string.Format("bytes {0}-{1}/{2}", start, end, file.Length));
                    }

                    response.ContentLength64 = end - start + 1;
                    if (request.HttpMethod != "HEAD")
                    {
                        file.Seek(start, SeekOrigin.Begin);
                        var buffer = new byte[65536];
                        for (long left = end - start + 1; left > 0;)
                        {
                            int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                            response.OutputStream.Write(buffer, 0, read);
                            left -= read;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0} {1}: {2}", request.HttpMethod, request.Url, e.Message);
            }
            finally
            {
                response.Close();
            }
        }

        public static void Main(string[] args)
        {
            new CdnServer(args[0], int.Parse(args[1])).Start();
            Console.WriteLine("Serving {0} on port {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
