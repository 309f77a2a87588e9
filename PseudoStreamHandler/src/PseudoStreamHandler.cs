using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Utils;

namespace PseudoStreamHandler
{
    // ffmpeg transcodes into the embedded FTP server, which keeps the result in memory; then it is served
    public class PseudoStreamHandler : IHandler
    {
        private const string _ffmpeg = "ffmpeg\\ffmpeg.exe";
        private const uint _attempts = 10;
        /// <summary>
        /// Requests waiting for a transcode, keyed by request key. The dictionary is shared by all
        /// instances and guarded by locking on itself.
        /// </summary>
        private static Dictionary<long, IHttpContext> _contexts = new Dictionary<long, IHttpContext>();

        private IHandlerEnvironment _env = null;
        private TcpListener _ftpListener = null;

        public static IHttpContext GetContext(long key)
        {
            lock (_contexts)
            {
                IHttpContext context;
                return _contexts.TryGetValue(key, out context) ? context : null;
            }
        }

        public string Name
        {
            get { return this.GetType().Name; }
        }

        public void SetEnvironment(IHandlerEnvironment env)
        {
            _env = env;
        }

        public bool IsSupported(IHttpContext context)
        {
            string relativePath = context.URL.LocalPath.Replace("/", "\\");
            string ext = Path.GetExtension(relativePath).ToLower();
            // Joining can double a separator when the directory ends in one, so "\\" is collapsed.
            return (ext == ".mov" || ext == ".mkv") && File.Exists(string.Format("{0}\\{1}", _env.Directory, relativePath).Replace("\\\\", "\\"));
        }

        public void Process(IHttpContext httpContext)
        {
            string relativePath = httpContext.URL.LocalPath.Replace("/", "\\");

            string ext = Path.GetExtension(relativePath).ToLower();
            try
            {
                // GetFullPath resolves ".." segments before the prefix check. The trailing "\"
                // keeps a sibling such as "media2" from matching "media".
                string fPath = Path.GetFullPath(string.Format("{0}\\{1}", _env.Directory, relativePath).Replace("\\\\", "\\"));
                // a path that leaves the media folder is not served
                if (!fPath.StartsWith(Path.GetFullPath(_env.Directory + "\\"), StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException();
                }
                switch (ext)
                {
                    case ".mov":
                    case ".mkv":
                        if (File.Exists(fPath))
                        {
                            // A result cached for this exact path and query is served directly.
                            // Otherwise a transcode is started.
                            if (!ProcessMemorizedData(httpContext))
                            {
                                // start new job
                                StartServer();
                                StartFFMpeg(httpContext, fPath);
                            }
                            return;
                        }
                        break;
                }

                // Other extensions or a missing file end here and get a 404. Other exceptions give
                // a 500.
                throw new NotSupportedException();
            }
            catch (NotSupportedException nEx)
            {
                SetHeader(httpContext, (int)HttpStatus.NotFound, Helpers.GetMimeType(ext));
                httpContext.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(""));
                httpContext.OnLogging(EventLogEntryType.Error, string.Format("PseudoStreamHandler.Process, NotSupportedException: {0}", nEx.Message));
                httpContext.OnProcessed();
            }
            catch (Exception ex)
            {
                SetHeader(httpContext, (int)HttpStatus.Error, Helpers.GetMimeType(ext));
                httpContext.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(""));
                httpContext.OnLogging(EventLogEntryType.Error, string.Format("PseudoStreamHandler.Process, Exception: {0}", ex.Message));
                httpContext.OnProcessed();
            }
        }

        private void StartServer()
        {
            lock (this)
            {
                if (_ftpListener != null)
                {
                    return;
                }
                // Loopback only, so just local processes such as ffmpeg can reach it.
                TcpListener listener = new TcpListener(IPAddress.Loopback, Interop.Win32API.GetNextVacantPort(2121, _attempts));
                listener.Start();
                _ftpListener = listener;
            }

            // The accept loop never ends. It runs as a background thread so it does not keep the
            // process alive.
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = _ftpListener.AcceptTcpClient();
                    FtpClient ftpClient = new FtpClient(_env.Directory);
                    ftpClient.Processed += ftpClient_Processed;
                    ftpClient.Logging += (sender, entry) => Console.WriteLine("FtpClient: {0}", entry.Msg);
                    new Thread(() => ftpClient.HandleClient(client)).Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void StartFFMpeg(IHttpContext context, string fPath)
        {
            // The context is registered before ffmpeg starts, and the key is the FTP file name.
            // The finished upload therefore parses back to this key.
            long key = context.GetUniqueKeyPerRequest;
            lock (_contexts)
            {
                _contexts[key] = context;
            }

            NameValueCollection qparams = System.Web.HttpUtility.ParseQueryString(context.URL.Query);
            string offset = Helpers.GetQueryParameter(qparams, "offset");
            string duration = Helpers.GetQueryParameter(qparams, "duration");
            // the FTP output cannot seek, so the mp4 is written in fragments
            ProcessStartInfo psi = new ProcessStartInfo(
                Path.Combine(new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName, _ffmpeg),
                string.Format("-ss {1} -threads 1 -i \"{0}\" -vcodec libx264 -preset ultrafast -acodec aac -b:a 96k -movflags frag_keyframe+empty_moov{2} -f mp4 ftp://127.0.0.1:{3}/{4}",
                    fPath,
                    string.IsNullOrEmpty(offset) ? "00:00:00" : Helpers.GetFormatedOffset(Convert.ToDouble(offset)),
                    string.IsNullOrEmpty(duration) ? "" : " -t " + Helpers.GetFormatedOffset(Convert.ToDouble(duration)),
                    ((IPEndPoint)_ftpListener.LocalEndpoint).Port,
                    key));
            psi.UseShellExecute = false;
            Process p = System.Diagnostics.Process.Start(psi);
            context.OnLogging(EventLogEntryType.SuccessAudit, "*************** PseudoStreamHandler.StartFFMpeg ***************");

            // a failed ffmpeg may never reach the FTP server
            ThreadPool.QueueUserWorkItem(state =>
            {
                p.WaitForExit();
                // Either this path or the FTP Processed event takes the context, whichever comes
                // first. TakeContext hands it out once, so the later one gets null and sends
                // nothing.
                if (p.ExitCode != 0)
                {
                    ProcessData(TakeContext(key));
                }
            });
        }

        private void ftpClient_Processed(object sender, FtpEventArgs e)
        {
            // long.Parse throws on a name that is not a request key.
            ProcessData(TakeContext(long.Parse(e.Pathname)));
        }

        private static IHttpContext TakeContext(long key)
        {
            lock (_contexts)
            {
                // Monitor locks are reentrant, so GetContext's inner lock does not block. The
                // lookup and the remove stay atomic.
                IHttpContext context = GetContext(key);
                _contexts.Remove(key);
                return context;
            }
        }

        private void ProcessData(IHttpContext context)
        {
            // A null context means the request was already answered.
            if (context != null && !ProcessMemorizedData(context))
            {
                SetHeader(context, (int)HttpStatus.Error, Helpers.GetMimeType(".mp4"));
                context.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(""));
                context.OnLogging(EventLogEntryType.Error, "PseudoStreamHandler.ProcessData: nothing was stored");
                context.OnProcessed();
            }
        }

        private bool ProcessMemorizedData(IHttpContext context)
        {
            MemoryStream stream;
            lock (StreamCache.SyncObject)
            {
                StreamData sdata = StreamCache.Instance[context.URL.LocalPath.Replace("/", "\\")];
                // Entries are keyed by file, then by path and query, so each offset or duration is
                // cached separately.
                stream = sdata != null ? sdata[context.URL.PathAndQuery] : null;
            }
            if (stream == null)
            {
                return false;
            }

            // The status is always 206, even when there is no Range header.
            SetHeader(context, 206, Helpers.GetMimeType(".mp4"));
            lock (stream)
            {
                // a stream of its own for each response
                context.OutStream = new MemoryStream(stream.GetBuffer(), 0, (int)stream.Length, false);
            }
            SetRange(context);
            context.OutStream.Seek(context.Range.Left, SeekOrigin.Begin);
            SetHeaderRange(context);
            context.OnProcessed();
            return true;
        }

        private void SetHeader(IHttpContext context, int code, string contenttype)
        {
            context.StatusCode = code;
            context.ResponseHeaders.Add("Content-Type", contenttype);
        }

        private void SetHeaderRange(IHttpContext context)
        {
            context.ResponseHeaders.Add("Accept-Ranges", "bytes");
            context.ResponseHeaders.Add("Content-Range", string.Format("bytes {0}-{1}/{2}", context.Range.Left, context.Range.Right, context.OutStream.Length));
            context.ResponseHeaders.Add("Connection", "Keep-Alive");
        }

        private void SetRange(IHttpContext context)
        {
            // With no Range header, parts is [""], Left keeps its current value, and Right is the
            // last byte.
            context.Range.Right = context.OutStream.Length - 1;
            string[] parts = (context.RequestHeaders.Get("Range") ?? "").ToLower().Replace("bytes=", "").Split('-');
            long range = 0;
            if (long.TryParse(parts[0], out range))
            {
                context.Range.Left = range;
            }
            // "-N" asks for the last N bytes; an end past the stream stops at its last byte
            if (parts.Length > 1 && long.TryParse(parts[1], out range))
            {
                if (parts[0].Length == 0)
                {
                    // With a length of 1000, "bytes=-300" gives 700-999, and "bytes=200-5000"
                    // gives 200-999.
                    context.Range.Left = Math.Max(0, context.OutStream.Length - range);
                }
                else
                {
                    context.Range.Right = Math.Min(range, context.OutStream.Length - 1);
                }
            }
        }
    }
}
