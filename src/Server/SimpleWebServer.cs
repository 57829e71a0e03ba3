/*
 * Serves files from one directory over HttpListener on localhost. Start launches a host thread
 * that opens the listener and queues one asynchronous accept. Each HandleRequest callback answers
 * its request and then queues the next accept, so requests are handled one after another in a
 * chain. The static flag s_KeepHosting, checked under s_ThreadLock when queueing, tells the host
 * thread to stop the listener. Stop waits for that thread to finish before clearing it, so Start
 * may be called again afterwards.
 */
namespace Unity.Automation.Players.WebGL
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;

    public class SimpleWebServer
    {
        /// <summary>
        /// Carries the directory and port to the host thread, which fills in the listener before
        /// passing a copy to each accept callback as its async state.
        /// </summary>
        private struct ServerStateData
        {
            public string sourceDir;
            public int port;
            public HttpListener listener;
        }

        public static void Start(string sourceDir, int port)
        {
            lock (s_ThreadLock)
            {
                if (s_HostThread != null)
                    throw new Exception("Couldn't start the web server; it's already running.");

                s_KeepHosting = true;
                s_HostThread = new Thread(new ParameterizedThreadStart(RunServer));
                s_HostThread.Start(new ServerStateData { sourceDir = sourceDir, port = port });
            }
        }

        public static void Stop()
        {
            lock (s_ThreadLock)
            {
                if (s_HostThread == null)
                    return;
                s_KeepHosting = false;
                // Join runs while holding s_ThreadLock, which HandleRequest also takes before
                // queueing the next accept. The host thread never takes the lock, so it can still
                // see the cleared flag, stop the listener and finish.
                s_HostThread.Join();
                s_HostThread = null;
            }
        }

        static void RunServer(object parameters)
        {
            var state = (ServerStateData)parameters;
            var port = state.port;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            Console.WriteLine("Starting web server at http://localhost:" + port + "/");
            listener.Start();
            // ServerStateData is a struct, so the listener must be stored here, before the copy is
            // handed to BeginGetContext. Otherwise callbacks would receive a copy with a null
            // listener.
            state.listener = listener;

            listener.BeginGetContext(HandleRequest, state);

            // Stop the server if requested.
            while (s_KeepHosting)
                Thread.Sleep(100);

            // Reached only after Stop clears s_KeepHosting; because the loop polls every 100 ms,
            // the listener may stop up to that long later.
            listener.Stop();
        }

        private static void HandleRequest(IAsyncResult asyncResult)
        {
            var state = (ServerStateData)asyncResult.AsyncState;
            var sourceDir = state.sourceDir;
            var listener = state.listener;

            try
            {
                var context = listener.EndGetContext(asyncResult);
                var response = context.Response;

                // Every response, including the 403 and 404 pages, disables browser caching.
                response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
                response.Headers["Pragma"] = "no-cache";
                response.Headers["Expires"] = "0";

                // The path is percent-decoded, so a request for /a%20b.js maps to the file "a
                // b.js" under sourceDir.
                var uriString = Uri.UnescapeDataString(context.Request.Url.LocalPath);
                WriteLog("Handling request: " + uriString);

                if (uriString == "/")
                    uriString = "/index.html";

                // Path.GetExtension("x.js.gz") is ".gz", so EndsWith is needed to give
                // precompressed scripts the same cross-origin isolation headers as plain .js
                // files.
                if (Path.GetExtension(uriString) == ".html" || uriString.EndsWith(".js") || uriString.EndsWith(".js.gz") || uriString.EndsWith(".js.br"))
                {
                    response.Headers["Cross-Origin-Opener-Policy"] = "same-origin";
                    response.Headers["Cross-Origin-Embedder-Policy"] = "require-corp";
                    response.Headers["Cross-Origin-Resource-Policy"] = "cross-origin";
                }

                // Content-Encoding follows the last extension only, so "game.wasm.br" is sent as
                // Brotli-encoded while its content type, set below, stays application/wasm.
                if (Path.GetExtension(uriString) == ".gz")
                {
                    response.AddHeader("Content-Encoding", "gzip");
                }
                else if (Path.GetExtension(uriString) == ".br")
                {
                    response.AddHeader("Content-Encoding", "br");
                }

                if (context.Request.Headers.Get("Range") != null)
                {
                    // Only advertised when the request carries a Range header; the whole file is
                    // still written below.
                    response.AddHeader("Accept-Ranges", "bytes");
                }

                if (uriString.EndsWith(".wasm") || uriString.EndsWith(".wasm.gz") || uriString.EndsWith(".wasm.br"))
                {
                    response.ContentType = "application/wasm";
                }
                else if (uriString.EndsWith(".js") || uriString.EndsWith(".js.gz") || uriString.EndsWith(".js.br"))
                {
                    response.ContentType = "application/javascript";
                }
                else if (uriString.EndsWith(".data.gz"))
                {
                    // A .data.gz file gets application/gzip, but .data.br gets octet-stream; files
                    // matching none of these branches get no ContentType here.
                    response.ContentType = "application/gzip";
                }
                else if (uriString.EndsWith(".data") || uriString.EndsWith(".data.br"))
                {
                    response.ContentType = "application/octet-stream";
                }

                // uriString starts with "/", so "site" plus "/index.html" gives "site/index.html".
                string filePath = sourceDir + uriString;
                string responseText = null;

                // Send a forbidden response if this request didn't arrive locally.
                if (!context.Request.IsLocal)
                {
                    WriteLog("Forbidden.");
                    responseText = "<HTML><BODY>403 Forbidden.</BODY></HTML>";
                    response.StatusCode = (int)HttpStatusCode.Forbidden;
                }
                // Otherwise, attempt to read the file and write it back to the response stream.
                // If the file doesn't exist for some reason, return a 404.
                else if (!IsWithinSourceDir(sourceDir, filePath) || !System.IO.File.Exists(filePath))
                {
                    // A path that resolves outside sourceDir, such as "/../other.txt", gets the
                    // same 404 as a missing file.
                    WriteLog("Not found.");
                    responseText = "<HTML><BODY>404 Not found.</BODY></HTML>";
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                }
                else
                {
                    var fileStream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var binaryReader = new BinaryReader(fileStream);

                    // Number of bytes to read at a time.
                    const int bufferLength = 4096;

                    try
                    {
                        // The length is set from the file size before any body bytes are written,
                        // because HttpListener sends headers with the first write.
                        response.ContentLength64 = fileStream.Length;

                        var buffer = binaryReader.ReadBytes(bufferLength);
                        // ReadBytes returns a short array near the end and an empty one at end of
                        // file, which ends the loop. A 10,000-byte file goes out as 4096, 4096 and
                        // 1808 bytes.
                        while (buffer.Length != 0)
                        {
                            // Write the next bytes back to the response.
                            response.OutputStream.Write(buffer, 0, buffer.Length);
                            buffer = binaryReader.ReadBytes(bufferLength);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure mid-transfer is only logged. The reader is still closed, and
                        // the response is closed below with whatever was already sent.
                        WriteLog("Caught Exception sending file: " + ex);
                    }

                    // Closing the BinaryReader also closes fileStream.
                    binaryReader.Close();
                }

                if (responseText != null)
                {
                    var buffer = Encoding.UTF8.GetBytes(responseText);
                    // Uses the UTF-8 byte count, not the character count.
                    response.ContentLength64 = buffer.Length;
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                }

                response.Close();
            }
            catch (Exception ex)
            {
                WriteLog("Caught Exception handling request: " + ex);
            }

            // Checking the flag and queueing under the lock stops Stop from clearing s_KeepHosting
            // between the check and the call.
            lock (s_ThreadLock)
            {
                if (s_KeepHosting)
                {
                    try
                    {
                        listener.BeginGetContext(HandleRequest, state);
                    }
                    catch (System.InvalidOperationException e)
                    {
                        // An InvalidOperationException with this message, raised when the listener
                        // is no longer started, is ignored; any other is rethrown.
                        if (!e.Message.Contains("Please call the Start() method before calling this method"))
                        {
                            throw e;
                        }
                    }
                }
            }
        }

        private static bool s_KeepHosting = false;
        private static Thread s_HostThread;
        private static object s_ThreadLock = new object(); // To synchronize on the start/stop hosting methods.

        private static void WriteLog(string msg)
        {
            Console.WriteLine(msg);
        }

        private static bool IsWithinSourceDir(string sourceDir, string filePath)
        {
            try
            {
                // Forcing a trailing separator makes the prefix test match whole directory names,
                // so "C:\site" does not match "C:\site2\x".
                string basePath = Path.GetFullPath(sourceDir + "/");
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(filePath);
                // Case is ignored. If GetFullPath throws for a malformed path, the method returns
                // false and the request gets a 404.
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
