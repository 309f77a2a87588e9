/*
 * Streams .mov and .mkv files found under the handler's directory to supported browsers by running
 * ffmpeg, which posts its output over HTTP to a local listener that this handler hosts. Process
 * starts the listener thread and then queues StartFFMpeg. StartFFMpeg waits on _waitPort,
 * registers a StreamContext under the request's key and builds that key into the ffmpeg target
 * path. When ffmpeg connects, DoGetContextCallback finds the browser request by that key and hands
 * it ffmpeg's request body as the response stream. Closing the browser response aborts the
 * encoder's connection and kills ffmpeg through context_Closed and RemoveContext.
 */
namespace WbemStreamHandler
{
    using System;
    using System.Net;
    using System.IO;
    using System.Web;
    using System.Text;
    using System.Threading;
    using System.Reflection;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Collections.Specialized;

    using Utils;
    using Utils.UAParser;

    //https://android.googlesource.com/platform/external/stagefright-plugins/+/refs/tags/android-n-preview-3/MPEG4Extractor.cpp
    //https://code.google.com/p/android/issues/detail?id=30413

    //keyword - THTTP
    //http://wiki.multimedia.cx/index.php?title=QuickTime_container

    //http://kb.roxio.com/hc-for-ios_androids/home-video/720p/support/answer/download-android-videos-from-your-computer
    //    http://developer.android.com/guide/appendix/media-formats.html
    // iOS settings: Audio Format = AAC-B; Frame Rate = 30 FPS; Max Bitrate = 4000 Kbps; Sample Rate = 48 KHz; Video Codec = H.264

    //https://code.google.com/p/android/issues/detail?id=138771

    public class StreamContext
    {
        /// <summary>
        /// The browser request waiting for the stream; the listener callback gives it ffmpeg's
        /// posted body as its output.
        /// </summary>
        public IHttpContext HttpContext = null;
        /// <summary>
        /// The encoder serving this request, killed and disposed by RemoveContext.
        /// </summary>
        public Process FFMpeg = null;
        /// <summary>
        /// The "format" query value as given, before StartFFMpeg checks it.
        /// </summary>
        public String StreamFormat = String.Empty;

        public StreamContext() { }
        public StreamContext(IHttpContext httpContext)
        { HttpContext = httpContext; }

        public StreamContext(IHttpContext httpContext, Process ffMpeg)
            : this(httpContext)
        { FFMpeg = ffMpeg; }

        public StreamContext(IHttpContext httpContext, Process ffMpeg, String format)
            : this(httpContext, ffMpeg)
        { StreamFormat = format; }
    }

    /// <summary>
    /// One instance can serve many requests at once, but the port and the two events are static, so
    /// every instance shares one listener port and one stop signal.
    /// </summary>
    public class WbemStreamHandler : IHandler, IDisposable
    {
        #region Fields
        /// <summary>
        /// Number of ports probed from _httpPort when looking for a free one.
        /// </summary>
        private const UInt32 _attempts = 10;
        /// <summary>
        /// Relative to the entry assembly's directory, not the working directory.
        /// </summary>
        private const String  _ffmpeg = @"ffmpeg\ffmpeg.exe";

        private IHandlerEnvironment _env = null;
        private Thread              _thread = null;
        /// <summary>
        /// Open streams keyed by the request's GetUniqueKeyPerPath value, which is also the path
        /// ffmpeg posts to. It is read from the listener callback and written from pool threads, so
        /// every access goes through _contextsSyncObj.
        /// </summary>
        private Dictionary<Int32, StreamContext> _contexts = new Dictionary<Int32, StreamContext>();
        private Object              _contextsSyncObj = new Object();

        /// <summary>
        /// Static and overwritten with whichever port was actually bound, or -1 when none could be,
        /// so StartFFMpeg must read it only after _waitPort is set.
        /// </summary>
        private static Int32             _httpPort = 8081;
        /// <summary>
        /// Set by the listener thread once it is accepting or has given up, and never reset.
        /// </summary>
        private static ManualResetEvent _waitPort = new ManualResetEvent(false);
        /// <summary>
        /// Reset when a listener thread starts and set by Stop or Dispose; the accept loop checks
        /// it after each wake.
        /// </summary>
        private static ManualResetEvent _stopServer = new ManualResetEvent(false);
        #endregion

        /// <summary>
        /// The finalizer only signals the shared stop event. That stops the listener for every
        /// instance, not just this one.
        /// </summary>
        ~WbemStreamHandler()
        { Dispose(); }

        public String Name
        { get { return this.GetType().Name; } }

        public void SetEnvironment(IHandlerEnvironment env)
        { _env = env; }

        /// <summary>
        /// Accepts a request only for a supported browser version, a .mov or .mkv extension and an
        /// existing file inside the handler directory. Any exception, such as a non-numeric
        /// version, is logged and gives false.
        /// </summary>
        public Boolean IsSupported(IHttpContext context)
        {
            try
            {
                // Checked first, so unsupported browsers are refused before any path work.
                if (!IsBrowserSupported(context.BrowserCapabilities))
                    return false;

                // URL slashes become Windows separators, so "/a/b.mkv" gives the extension ".mkv"
                // and the relative path "\a\b.mkv".
                String relativePath = context.URL.LocalPath.Replace("/", "\\");
                String extension = Path.GetExtension(relativePath).ToLower();
                String fileName = GetFileName(context);

                switch (extension)
                {
                    case ".mov": //https://confluence.atlassian.com/display/JIRA052/QuickTime+and+AVI+Preview+Thumbnails
                    case ".mkv":
                        return fileName != null && File.Exists(fileName);
                }
            }
            catch (Exception e)
            { context.OnLogging(EventLogEntryType.Error, e.Message); }
            return false;
        }

        /// <summary>
        /// Checks the same things as IsSupported. On success it returns without answering, because
        /// the browser response is completed later, either by the listener callback or by
        /// StartFFMpeg's error path.
        /// </summary>
        public void Process(IHttpContext httpContext)
        {
            String relativePath = httpContext.URL.LocalPath.Replace("/", "\\");
            String extension = Path.GetExtension(relativePath).ToLower();
            try
            {
                String fileName = GetFileName(httpContext);
                switch (extension)
                {
                    case ".mov": //https://confluence.atlassian.com/display/JIRA052/QuickTime+and+AVI+Preview+Thumbnails
                    case ".mkv":
                        if (fileName != null && File.Exists(fileName))
                        {
                            // The server is started first so that the listener thread exists
                            // before the encoder job waits on _waitPort.
                            StartServer(httpContext); StartFFMpeg(httpContext);
                            return;
                        }
                        break;
                }
                // Extensions other than .mov/.mkv, and a missing file, end in a 404 with an empty
                // body. Any other failure gives a 500.
                throw new NotSupportedException();
            }
            catch (NotSupportedException e)
            {
                SetHeader(httpContext, (int)HttpStatus.NotFound, Helpers.GetMimeType(extension));
                httpContext.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(""));
                httpContext.OnLogging(EventLogEntryType.Error, e.Message);
                httpContext.OnProcessed();
            }
            catch (Exception e)
            {
                SetHeader(httpContext, (int)HttpStatus.Error, Helpers.GetMimeType(extension));
                httpContext.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(""));
                httpContext.OnLogging(EventLogEntryType.Error, e.Message);
                httpContext.OnProcessed();
            }
        }

        /// <summary>
        /// Runs on a pool thread so the request thread returns at once. The context is passed both
        /// as the work item state and through the closure, and the error path answers through the
        /// closure copy.
        /// </summary>
        private void StartFFMpeg(IHttpContext context)
        {
            ThreadPool.QueueUserWorkItem(delegate(Object ctx)
            {
                // Blocks until the listener thread has posted its first accept, or has found that
                // it cannot listen, so the encoder never connects before anything is listening.
                // The event is never reset, so later requests pass straight through.
                _waitPort.WaitOne();
                // Tracks whether ffmpeg got as far as starting. Only a failure before that point
                // gets a 500 from here; after it, the listener side owns the response.
                Boolean started = false;
                try
                {
                    if (_httpPort == -1)
                    { throw new InvalidOperationException("the listener for the encoder could not start"); }
                    IHttpContext httpContext = (IHttpContext)ctx;
                    // Ends any encoder still registered under this request's key, so AddContext
                    // below can add the key again without a duplicate-key exception.
                    RemoveContext(httpContext);
                    String fileName = GetFileName(httpContext);
                    if (fileName == null)
                    { return; }
                    NameValueCollection nvc = System.Web.HttpUtility.ParseQueryString(httpContext.URL.Query);
                    String offset = Helpers.GetQueryParameter(nvc, "offset");
                    offset = String.IsNullOrEmpty(offset) ? "00:00:00" : Helpers.GetFormatedOffset(Convert.ToDouble(offset));
                    Boolean vTranscode = false;
                    String  vTranscodeStr = Helpers.GetQueryParameter(nvc, "vtranscode");
                    // A missing or unparsable "vtranscode" leaves vTranscode false, so the stream
                    // is copied rather than re-encoded.
                    Boolean.TryParse(vTranscodeStr, out vTranscode);
                    String fmt = Helpers.GetQueryParameter(nvc, "format");
                    Process ffmpeg = new Process();
                    // The arguments read as seek offset, input file, codec and format options,
                    // then the local listener at _httpPort with the context key as the path.
                    // AddContext runs while this string is built, so the entry exists before
                    // ffmpeg can connect.
                    ffmpeg.StartInfo = new ProcessStartInfo(
                            Path.Combine(new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName, _ffmpeg),
                            String.Format(
                                "-ss {1} -i \"{0}\" {2} http://localhost:{3}/{4}",
                                fileName,
                                offset,
                                GetBrowserSupportedFFMpegFormat(context.BrowserCapabilities, vTranscode, fmt),
                                _httpPort.ToString(),
                                AddContext(httpContext, ffmpeg, fmt)
                            )
                        );
                    ffmpeg.StartInfo.UseShellExecute = false;
                    ffmpeg.StartInfo.RedirectStandardOutput = true;
                    // Standard output is redirected but never read here; ffmpeg's real output goes
                    // to the HTTP target.
                    started = ffmpeg.Start();
                    ffmpeg.PriorityClass = ProcessPriorityClass.High;
                    httpContext.OnLogging(EventLogEntryType.SuccessAudit, "*************** WbemStreamHandler.StartFFMpeg ***************");
                }
                catch (Exception err)
                {
                    context.OnLogging(EventLogEntryType.Error, String.Format("WbemStreamHandler.StartFFMpeg, Exception: {0}", err.Message));
                    // An encoder that never started posts nothing, so the browser is answered here.
                    if (!started)
                    {
                        SetHeader(context, (int)HttpStatus.Error, Helpers.GetMimeType(""));
                        context.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(""));
                        context.OnProcessed();
                    }
                }
            }, context);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void StartServer(IHttpContext context)
        {
            // A thread is built only when none exists or the last one has ended. A running
            // listener is reused by later requests.
            if (_thread == null || !_thread.IsAlive)
            {
                _thread = new Thread(delegate(Object httpContext)
                {
                    // Clears a stop left over from an earlier Stop or Dispose, so a new listener
                    // is not told to stop at once.
                    _stopServer.Reset();
                    using (HttpListener httpListener = new HttpListener())
                    {
                        try
                        {
                            // Probes up to _attempts ports starting at the last port used. A
                            // result of -1 means none was free, and the thread exits without
                            // listening; the waiting encoders are released and answer 500.
                            _httpPort = Interop.Win32API.GetNextVacantPort(_httpPort, _attempts);
                            if (_httpPort == -1)
                            {
                                _waitPort.Set();
                                return;
                            }
                            // A "+" host prefix on the chosen port accepts any host name on it,
                            // including the localhost that ffmpeg uses.
                            httpListener.Prefixes.Add("http://+:" + _httpPort.ToString() + "/");
                            // Failed writes to a client, such as a dropped encoder, are ignored
                            // rather than thrown.
                            httpListener.IgnoreWriteExceptions = true;
                            httpListener.Start();
                        }
                        catch (Exception)
                        { _httpPort = -1; _waitPort.Set(); } // a listener that cannot start counts as no free port
                        List<WaitHandle> handles = new List<WaitHandle>();
                        handles.Add(_stopServer);
                        // A listener that failed to start is not listening, so the loop is skipped
                        // and the thread ends. A stopped listener ends the loop the same way.
                        while (httpListener.IsListening)
                        {
                            try
                            {
                                // Each pass posts one accept and releases _waitPort. Encoders
                                // queued before the first accept therefore start only once
                                // something is listening.
                                IAsyncResult asyncResult = httpListener.BeginGetContext(new AsyncCallback(DoGetContextCallback), httpListener);
                                _waitPort.Set();
                                handles.Add(asyncResult.AsyncWaitHandle);
                                // Wakes on either a connection or a stop request. The accept
                                // handle is then removed, so the list holds only _stopServer
                                // between passes.
                                WaitHandle.WaitAny(handles.ToArray());
                                handles.Remove(asyncResult.AsyncWaitHandle);
                                asyncResult.AsyncWaitHandle.Close();
                                // Polls the stop event without blocking, because WaitAny does not
                                // say which handle woke it.
                                if (_stopServer.WaitOne(0, true))
                                {
                                    httpListener.Stop();
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                // Any failure inside the loop stops the listener. IsListening is
                                // then false and the thread exits; the next request starts a new
                                // thread.
                                if (httpListener != null)
                                { httpListener.Stop(); }
                            }
                        }
                    }
                });
            }
            // The listener thread is created again once it has ended, and started only when it
            // isn't already running; the method is synchronized, so two first requests start one.
            if (!_thread.IsAlive)
            { _thread.Start(context); }
        }

        /// <summary>
        /// Sets the same static stop event that Dispose sets.
        /// </summary>
        private void Stop()
        {
            _stopServer.Set();
        }

        /// <summary>
        /// Called for each encoder connection, and also when the listener stops. In that case
        /// EndGetContext throws, context stays null and nothing is answered.
        /// </summary>
        private void DoGetContextCallback(IAsyncResult ar)
        {
            StreamContext context = null;
            HttpListener httpListener = (HttpListener)ar.AsyncState;

            try
            {
                HttpListenerContext ctx = httpListener.EndGetContext(ar);
                // The encoder connects to "/{key}", so the path minus slashes is the context key.
                // A path that isn't a known key is answered 404, which ends the encoder.
                Int32 key;
                context = Int32.TryParse(ctx.Request.Url.LocalPath.Replace("/",""), out key) ? GetContext(key) : null;
                if (context == null)
                { ctx.Response.StatusCode = (int)HttpStatus.NotFound; ctx.Response.Close(); return; }
                // Stores the listener context on the browser request, so context_Closed can later
                // close its streams.
                context.HttpContext.SetHandlerContext(ctx);
                // When the browser side closes, context_Closed tears down both the encoder
                // connection and the process.
                context.HttpContext.Closed += new EventHandler<HandlerEventArgs>(context_Closed);
                SetHeader(context.HttpContext, (int)HttpStatus.OK, Helpers.GetMimeType(GetBrowserSupportedExt(context)));
                // ffmpeg's POST body becomes the browser's response body, so the data flows
                // through without buffering here.
                context.HttpContext.OutStream = ctx.Request.InputStream;
                context.HttpContext.OnProcessed();
            }
            catch (Exception e)
            {
                if (context != null)
                {
                    SetHeader(context.HttpContext, (int)HttpStatus.Error, Helpers.GetMimeType(""));
                    context.HttpContext.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(""));
                    context.HttpContext.OnLogging(EventLogEntryType.Error, e.Message);
                    context.HttpContext.OnProcessed();
                }
            }
        }

        /// <summary>
        /// Returns the absolute file path, or null when it resolves outside the handler directory.
        /// </summary>
        private String GetFileName(IHttpContext context)
        {
            String relativePath = context.URL.LocalPath.Replace("/", "\\");
            String baseDir = Path.GetFullPath(String.Format(@"{0}\", _env.Directory).Replace(@"\\", @"\"));
            // The trailing separator keeps a sibling folder such as "C:\media2" from passing the
            // prefix check for "C:\media".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            { baseDir += Path.DirectorySeparatorChar; }
            // With directory "C:\media" and URL "/a/b.mkv", the formatted path "C:\media\\a\b.mkv"
            // collapses to "C:\media\a\b.mkv" and passes the check. "/../x.mkv" resolves to
            // "C:\x.mkv" and gives null.
            String fileName = Path.GetFullPath(String.Format(@"{0}\{1}", _env.Directory, relativePath).Replace(@"\\", @"\"));
            // The comparison ignores case, as Windows paths do.
            return fileName.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? fileName : null;
        }

        /// <summary>
        /// A null context is skipped silently. Headers are added, not replaced, so a second call on
        /// the same context adds a second Content-Type.
        /// </summary>
        private void SetHeader(IHttpContext context, Int32 code, String contenttype)
        {
            if (context != null)
            {
                context.StatusCode = code;
                context.ResponseHeaders.Add("Content-Type", contenttype);
            }
        }

        //=============================================================================================================================
        private Int64 AddContext(IHttpContext context, Process process, String format)
        {
            // Registration and lookup run on different threads, so the dictionary is only touched
            // under this lock.
            lock (_contextsSyncObj)
            {
                Int32 key = context.GetUniqueKeyPerPath;
                // Throws if the key is already present. StartFFMpeg removes the key first, and a
                // throw here lands in its catch and gives a 500.
                _contexts.Add(key, new StreamContext(context, process, format));
                return key;
            }
        }

        /// <summary>
        /// Kills and disposes the encoder under the context's key and drops the entry. A key with
        /// no entry is ignored.
        /// </summary>
        private void RemoveContext(IHttpContext context)
        {
            lock (_contextsSyncObj)
            {
                Int32 key = context.GetUniqueKeyPerPath;
                if (_contexts.ContainsKey(key))
                {
                    // Kill throws if the process has already exited. That is ignored so the process
                    // is still disposed and the entry removed.
                    try { _contexts[key].FFMpeg.Kill(); } catch { }
                    _contexts[key].FFMpeg.Dispose();
                    _contexts.Remove(key);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown key, which the listener callback answers with 404.
        /// </summary>
        private StreamContext GetContext(Int32 key)
        {
            lock (_contextsSyncObj)
            {
                if (_contexts.ContainsKey(key))
                {
                    return _contexts[key];
                }
                return null;
            }
        }

        /// <summary>
        /// Picks the extension whose MIME type labels the streamed response: webm for Chrome,
        /// Firefox and Opera, and mp4 for IE and any other family.
        /// </summary>
        private static String GetBrowserSupportedExt(StreamContext context)
        {
            //http://useragentstring.com/pages/Chrome/
            ClientInfo      info = context.HttpContext.BrowserCapabilities;
            switch (info.UA.Family)
            {
                case "Chrome" : return ".webm";
                case "Firefox": return ".webm";
                case "Opera"  : return ".webm";
                case "IE"     : break;
            }
            return ".mp4";
        }

        /// <summary>
        /// Builds ffmpeg's codec and container options. Only the copy branch for non-IE browsers
        /// uses the caller's format.
        /// </summary>
        private static String GetBrowserSupportedFFMpegFormat(ClientInfo info, Boolean needToTranscode, String format)
        {
            //http://lists.bandicam.com/pipermail/ffmpeg-cvslog/2014-February/066360.html <- set faststart for preview srteam without full stream receiving
            //http://stackoverflow.com/questions/10354131/what-does-threads-do-in-ffmpeg
            //http://superuser.com/questions/359731/how-to-use-ffmpeg-to-stream-a-video-file-in-multicast
            //https://developer.mozilla.org/en-US/Apps/CSS/Transcoding_assets_for_Firefox_OS
            switch (info.UA.Family)
            {
                // These labels fall into default, so Chrome, Firefox, Opera and any unlisted
                // family share the webm branch.
                case "Chrome" :
                case "Firefox":
                case "Opera"  :
                default       : if (needToTranscode)
                                { return "-vcodec libvpx -acodec libvorbis -b:a 96k -deadline realtime -speed 4 -f webm"; }
                                else
                                {
                                    // A format such as "matroska" is used as given. "webm -y" has
                                    // a space, fails IsSafeFormat and becomes "webm", so the query
                                    // value can add only one token to the command line.
                                    format = String.IsNullOrEmpty(format) || !IsSafeFormat(format) ? "webm" : format;
                                    return "-vcodec copy -preset ultrafast -acodec libvorbis -b:a 96k -movflags frag_keyframe -f " + format;
                                }
                // IE gets H.264 or a copied video stream with AAC audio, in fragmented MP4.
                case "IE"     : if (needToTranscode)
                                {
                                    return "-vcodec libx264 -preset ultrafast -acodec aac -strict -2 -b:a 96k -threads 4 -movflags frag_keyframe -f mp4";
                                }
                                else
                                { return "-vcodec copy -preset ultrafast -acodec aac -strict -2 -b:a 96k -movflags frag_keyframe -f mp4"; } //http://forums.fedoraforum.org/showthread.php?v=2.0&s=2e97478c3c7497130971c0715182e5a4&p=1070361#post1070361 strict -2
                                //https://trac.ffmpeg.org/wiki/Encode/H.264
            }
        }

        /// <summary>
        /// True only if every character is a letter, digit or underscore. The empty string passes,
        /// so callers check emptiness separately.
        /// </summary>
        private static Boolean IsSafeFormat(String format)
        {
            foreach (Char c in format)
            {
                if (!Char.IsLetterOrDigit(c) && c != '_')
                { return false; }
            }
            return true;
        }

        /// <summary>
        /// The numbers are the minimum accepted major versions. Int32.Parse throws on a non-numeric
        /// version, which IsSupported logs as refusal.
        /// </summary>
        private static Boolean IsBrowserSupported(ClientInfo info)
        {
            String ver;
            switch (info.UA.Family)
            {
                case "Chrome" : if (Int32.Parse(info.UA.Major) < 48) { return false; } return true;
                case "Firefox": if (Int32.Parse(info.UA.Major) < 43) { return false; } return true;
                case "Opera"  : if (Int32.Parse(info.UA.Major) < 35) { return false; } return true;
                // IE is judged by the OS version. Without an OS major, a family of "Windows 10"
                // gives "10", which passes. A non-numeric remainder throws.
                case "IE"     : ver = info.OS.Major ?? info.OS.Family.ToLower().Replace("windows", "").Trim();
                                if (Int32.Parse(ver) < 8) { return false; } return true;
            }
            // Any family not listed is refused.
            return false;
        }
        //=============================================================================================================================

        private void context_Closed(Object sender, HandlerEventArgs e)
        {
            ((IHttpContext)sender).Closed -= new EventHandler<HandlerEventArgs>(context_Closed);
            // Closing the encoder's request body and aborting its response drops ffmpeg's HTTP
            // connection. Errors are ignored, because either side may already be gone.
            try
            {
                // The listener context set by DoGetContextCallback.
                HttpListenerContext httpContext = (HttpListenerContext)e.HandlerContext;
                if (httpContext != null)
                {
                    httpContext.Request.InputStream.Close();
                    //https://msdn.microsoft.com/en-us/library/system.net.httplistenerresponse.abort.aspx
                    httpContext.Response.Abort();
                }
            }
            catch {}
            // Runs even if the abort failed, so the process is still killed and its entry removed.
            try
            { RemoveContext((IHttpContext)sender); } catch {}
        }

        /// <summary>
        /// Only signals the stop event. The listener thread stops after its current wait returns;
        /// the event and the entries are left as they are.
        /// </summary>
        public void Dispose()
        { _stopServer.Set(); }
    }
}
