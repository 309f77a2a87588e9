using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Utils;
using Utils.UAParser;

namespace Host
{
    // one request, as the handlers see it
    public class HttpContext : IHttpContext
    {
        /// <summary>
        /// Masking clears the sign bit, so the start lies in 0..1073741823 and about a billion
        /// increments pass before keys turn negative.
        /// </summary>
        private static int _lastKey = Environment.TickCount & 0x3FFFFFFF; // differs between runs, so temporary files of a former run are not taken
        private readonly HttpListenerContext _context;
        /// <summary>
        /// Send blocks on this until the handler calls OnProcessed, so every handler path has to
        /// call it once its status, headers and OutStream are set.
        /// </summary>
        private readonly ManualResetEvent _processed = new ManualResetEvent(false);
        private object _handlerContext = null;

        public HttpContext(HttpListenerContext context)
        {
            _context = context;
            URL = context.Request.Url;
            BrowserCapabilities = new ClientInfo(context.Request.UserAgent);
            GetUniqueKeyPerRequest = Interlocked.Increment(ref _lastKey);
            ResponseHeaders = new NameValueCollection();
            Range = new Range();
        }

        public Uri URL { get; private set; }
        public NameValueCollection RequestHeaders { get { return _context.Request.Headers; } }
        public NameValueCollection ResponseHeaders { get; private set; }
        public int StatusCode { get; set; }
        public Stream OutStream { get; set; }
        public Range Range { get; private set; }
        public ClientInfo BrowserCapabilities { get; private set; }
        public int GetUniqueKeyPerRequest { get; private set; }
        /// <summary>
        /// The same path gives the same key within a run, but distinct paths can share a hash.
        /// </summary>
        public int GetUniqueKeyPerPath { get { return URL.LocalPath.GetHashCode(); } }
        public event EventHandler<HandlerEventArgs> Closed;

        public void OnLogging(EventLogEntryType type, string message)
        {
            Console.WriteLine("{0}: {1}", type, message);
        }

        public void OnProcessed()
        {
            _processed.Set();
        }

        public void SetHandlerContext(object handlerContext)
        {
            _handlerContext = handlerContext;
        }

        // waits for the handler, then sends status, headers and OutStream
        public void Send()
        {
            // Nothing from the handler is read before this wait, since the handler may still be
            // filling the fields.
            _processed.WaitOne();
            HttpListenerResponse response = _context.Response;
            try
            {
                response.StatusCode = StatusCode;
                foreach (string name in ResponseHeaders)
                {
                    switch (name)
                    {
                        case "Content-Type": response.ContentType = ResponseHeaders[name]; break;
                        // Only the exact value "Keep-Alive" turns keep-alive on; any other value
                        // turns it off.
                        case "Connection": response.KeepAlive = ResponseHeaders[name] == "Keep-Alive"; break;
                        default: response.Headers.Add(name, ResponseHeaders[name]); break;
                    }
                }

                // With a Content-Range the body ends at Range.Right inclusive: Right 999 and
                // Position 500 give 500 bytes. A non-seekable stream without it gives -1, which
                // means chunked.
                long count = ResponseHeaders["Content-Range"] != null ? Range.Right + 1 - OutStream.Position
                    : OutStream.CanSeek ? OutStream.Length - OutStream.Position : -1;
                if (count >= 0) response.ContentLength64 = count; else response.SendChunked = true;

                // Mono's chunked request stream, which WbemStreamHandler relays, reads 0 before its end when
                // a read brings only chunk framing; at its end every read gives 0 at once
                byte[] buffer = new byte[32768];
                int read, empty = 0;
                while (count != 0 && empty < 3)
                {
                    // Never asks for more than is left, so a range stops at Range.Right.
                    read = OutStream.Read(buffer, 0, count < 0 ? buffer.Length : (int)Math.Min(count, buffer.Length));
                    empty = read > 0 ? 0 : empty + 1;
                    if (read == 0) continue;
                    response.OutputStream.Write(buffer, 0, read);
                    if (count > 0) count -= read;
                }
                response.Close();
            }
            catch (Exception e)
            {
                OnLogging(EventLogEntryType.Warning, string.Format("{0}: {1}", URL, e.Message));
                response.Abort();
            }
            finally
            {
                if (OutStream != null) OutStream.Close();
                // Raised on success and failure alike, with the handler's context, after OutStream
                // is closed.
                if (Closed != null) Closed(this, new HandlerEventArgs(_handlerContext));
            }
        }
    }
}
