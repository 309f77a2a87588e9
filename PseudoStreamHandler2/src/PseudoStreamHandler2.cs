/*
 * Serves .mov and .mkv files from the handler's media directory as MP4. It transcodes them with a
 * bundled ffmpeg into a temp folder and streams the result. Process checks the path, then either
 * replays an earlier transcode for the same path and query through ProcessMemorizedData, or hands
 * the request to a thread-pool job in StartFFMpeg that waits for ffmpeg and then calls
 * ProcessData. Finished files are recorded in the shared StreamCache under its SyncObject lock,
 * and the cache's Remove event deletes dropped files from disk. Each outcome ends the request with
 * OnProcessed, on the worker thread for new transcodes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using Utils;
using Utils.UAParser;
using System.Reflection;

namespace PseudoStreamHandler2
{
    public class PseudoStreamHandler2 : IHandler, IDisposable
    {
        private const string _ffmpeg = "ffmpeg\\ffmpeg.exe";
        private const string _tempDirectoryName = "pseudostream";
        /// <summary>
        /// Set once by the static constructor to the TEMP variable's folder, or to the Internet
        /// cache folder when TEMP is unset or empty, plus the pseudostream subfolder; every
        /// transcoded file is written here.
        /// </summary>
        private static string _tempDirectory = string.Empty;
        static PseudoStreamHandler2()
        {
            string dir = Environment.GetEnvironmentVariable("TEMP");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Helpers.GetKnownFolderPath(Interop.KnownFolder.InternetCache);
            }
            _tempDirectory = Path.Combine(dir, _tempDirectoryName);
        }

        private IHandlerEnvironment _env = null;

        /// <summary>
        /// Creates the temp folder if it is missing so ffmpeg has somewhere to write its output.
        /// </summary>
        public PseudoStreamHandler2()
        {
            if (!Directory.Exists(_tempDirectory))
            {
                Directory.CreateDirectory(_tempDirectory);
            }
        }
        ~PseudoStreamHandler2()
        {
            Dispose();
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
            // method is not in use at present time
            return false;
        }

        /// <summary>
        /// Resolves the URL to a file under the media directory and replays or starts a transcode;
        /// when a new transcode is started this returns before the response is ready, and the
        /// worker thread completes it.
        /// </summary>
        public void Process(IHttpContext httpContext)
        {
            string relativePath = httpContext.URL.LocalPath.Replace("/", "\\");

            string ext = Path.GetExtension(relativePath).ToLower();
            try
            {
                // LocalPath starts with a slash, so joining leaves a doubled separator that the
                // Replace collapses: directory C:\media and /a/b.mkv give C:\media\\a\b.mkv, then
                // C:\media\a\b.mkv.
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
                            if (!ProcessMemorizedData(httpContext))
                            {
                                // start new job
                                StartFFMpeg(httpContext);
                            }
                            return;
                        }
                        break;
                }

                // Other extensions and missing .mov or .mkv files end here and get a 404 with an
                // empty body from the catch below.
                throw new NotSupportedException();
            }
            catch (NotSupportedException nEx)
            {
                SetHeader(httpContext, (int)HttpStatus.NotFound, Helpers.GetMimeType(ext));
                httpContext.OutStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(""));
                httpContext.OnLogging(EventLogEntryType.Error, string.Format("PseudoStreamHandler2.Process, NotSupportedException: {0}", nEx.Message));
                httpContext.OnProcessed();
            }
            catch (Exception ex)
            {
                // Any other failure while resolving or dispatching becomes a 500 with an empty
                // body.
                SetHeader(httpContext, (int)HttpStatus.Error, Helpers.GetMimeType(ext));
                httpContext.OutStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(""));
                httpContext.OnLogging(EventLogEntryType.Error, string.Format("PseudoStreamHandler2.Process, Exception: {0}", ex.Message));
                httpContext.OnProcessed();
            }
        }

        /// <summary>
        /// Runs ffmpeg on a pool thread so Process can return at once; the context is passed as the
        /// work item state and cast back inside the lambda.
        /// </summary>
        private void StartFFMpeg(IHttpContext context)
        {
            ThreadPool.QueueUserWorkItem(ctx =>
            {
                try
                {
                    string relPath = (ctx as IHttpContext).URL.LocalPath.Replace("/", "\\");
                    string fPath = string.Format("{0}\\{1}", _env.Directory, relPath).Replace("\\\\", "\\");

                    System.Collections.Specialized.NameValueCollection qparams = System.Web.HttpUtility.ParseQueryString((ctx as IHttpContext).URL.Query);
                    string offset = "00:00:00";

                    string param = Helpers.GetQueryParameter(qparams, "offset");
                    if (!string.IsNullOrEmpty(param))
                    {
                        offset = Helpers.GetFormatedOffset(Convert.ToDouble(param));
                    }

                    string duration = "";
                    param = Helpers.GetQueryParameter(qparams, "duration");
                    if (!string.IsNullOrEmpty(param))
                    {
                        // When duration is absent no -t option is passed, and ffmpeg encodes to
                        // the end of the source.
                        duration = string.Format(" -t {0}", Helpers.GetFormatedOffset(Convert.ToDouble(param)));
                    }

                    // Naming the output after the per-request key keeps repeated or concurrent
                    // transcodes of one source from writing to the same file.
                    string fPathMp4 = Path.Combine(_tempDirectory, this.GetMarker(ctx as IHttpContext).ToString());
                    // Placing -ss before -i makes ffmpeg seek in the input before decoding. The
                    // -movflags faststart option puts the MP4 index at the front of the file. The
                    // ffmpeg executable is looked up in an ffmpeg folder beside the entry
                    // assembly.
                    ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(new FileInfo(Assembly.GetEntryAssembly().Location).Directory.FullName, _ffmpeg), string.Format("-ss {1} -threads 1 -i \"{0}\" -vcodec libx264 -preset ultrafast -acodec aac -strict -2 -b:a 96k -threads 4 -movflags faststart{2} -f mp4 \"{3}\"", fPath, offset, duration, fPathMp4));
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    Process p = new Process();
                    p.StartInfo = psi;
                    p.Start();
                    p.PriorityClass = ProcessPriorityClass.High;
                    (ctx as IHttpContext).OnLogging(EventLogEntryType.SuccessAudit, "*************** PseudoStreamHandler2.StartFFMpeg ***************");
                    // The worker blocks until ffmpeg exits so that ProcessData opens a finished
                    // file.
                    p.WaitForExit();
                    p.Dispose();

                    ProcessData(ctx as IHttpContext, fPathMp4);
                }
                catch (Exception exInner)
                {
                    SetHeader(context, (int)HttpStatus.Error, Helpers.GetMimeType(".mp4"));
                    context.OutStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(""));
                    context.OnLogging(EventLogEntryType.Error, string.Format("PseudoStreamHandler2.StartFFMpeg, Exception: {0}", exInner.Message));
                    context.OnProcessed();
                }
            }, context);
        }

        /// <summary>
        /// Records the new file in the cache and serves it; the finally block ends the request
        /// whether serving worked or not.
        /// </summary>
        private void ProcessData(IHttpContext context, string fpath)
        {
            try
            {
                lock (StreamCache.SyncObject)
                {
                    string relPath = context.URL.LocalPath.Replace("/", "\\");

                    StreamData sdata = StreamCache.Instance[relPath];
                    if (sdata == null)
                    {
                        sdata = StreamCache.Instance.Add(relPath);
                        // The handler is attached only when the entry is created, so each dropped
                        // path calls data_Remove once.
                        sdata.Remove += data_Remove;
                    }

                    // Adding may evict an older transcode of this source and delete its file
                    // through data_Remove.
                    sdata.Add(context.URL.PathAndQuery, fpath);

                    if (File.Exists(fpath))
                    {
                        //
                        // Request / Responce
                        // "Accept-Ranges: bytes"
                        // "Content-Range: bytes 954729635-1288244270/1288244271"
                        // "Connection: Keep-Alive"
                        //

                        SetHeader(context, 206, Helpers.GetMimeType(".mp4"));

                        FileShare share = FileShare.Read | FileShare.Delete; // the oldest of three may be deleted while it is still sent

                        context.OutStream = new FileStream(sdata[context.URL.PathAndQuery], FileMode.Open, FileAccess.Read, share, 32768, true);

                        // A fresh transcode is always sent from byte 0 to its end; the request's
                        // Range header is not read on this path.
                        SetBasicRange(context);
                        context.OutStream.Seek(context.Range.Left, SeekOrigin.Begin);
                        SetHeaderRange(context);
                    }
                    else
                    {
                        // ffmpeg exited without producing the file; the catch turns this into a
                        // 500.
                        throw new FileNotFoundException();
                    }
                }
            }
            catch (Exception ex)
            {
                SetHeader(context, (int)HttpStatus.Error, Helpers.GetMimeType(".mp4"));
                context.OutStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(""));
                context.OnLogging(EventLogEntryType.Error, string.Format("PseudoStreamHandler2.ProcessData, Exception: {0}", ex.Message));
            }
            finally
            {
                context.OnProcessed();
            }
        }

        /// <summary>
        /// Serves an earlier transcode when the same path and query was recorded before and its
        /// file is still on disk. It returns true only after ending the request. It returns false
        /// on a miss or any exception, and Process then starts a new transcode.
        /// </summary>
        private bool ProcessMemorizedData(IHttpContext context)
        {
            try
            {
                lock (StreamCache.SyncObject)
                {
                    string relPath = context.URL.LocalPath.Replace("/", "\\");

                    StreamData sdata = StreamCache.Instance[relPath];
                    if (sdata != null && sdata[context.URL.PathAndQuery] != null && File.Exists(sdata[context.URL.PathAndQuery]))
                    {
                        SetHeader(context, 206, Helpers.GetMimeType(".mp4"));

                        FileShare share = FileShare.Read | FileShare.Delete; // the oldest of three may be deleted while it is still sent

                        context.OutStream = new FileStream(sdata[context.URL.PathAndQuery], FileMode.Open, FileAccess.Read, share, 32768, true);

                        // Unlike ProcessData, a replay honours the client's Range header.
                        SetRange(context);
                        context.OutStream.Seek(context.Range.Left, SeekOrigin.Begin);
                        SetHeaderRange(context);
                        context.OnProcessed();
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        private void Stop()
        {
        }

        /// <summary>
        /// Does nothing for a null context; otherwise it sets the status and marks the response as
        /// not cacheable.
        /// </summary>
        private void SetHeader(IHttpContext context, int code, string contenttype)
        {
            if (context != null)
            {
                context.StatusCode = code;

                context.ResponseHeaders.Add("Content-Type", contenttype);
                context.ResponseHeaders.Add("Pragma", "no-cache");
                context.ResponseHeaders.Add("Cache-Control", "no-cache");
                context.ResponseHeaders.Add("Expires", "-1");
            }
        }

        private void SetHeaderRange(IHttpContext context)
        {
            context.ResponseHeaders.Add("Accept-Ranges", "bytes");
            // For a 1000-byte file and a range of 100 to 999 this gives bytes 100-999/1000.
            context.ResponseHeaders.Add("Content-Range", string.Format("bytes {0}-{1}/{2}", context.Range.Left, context.Range.Right, context.OutStream.Length));
            context.ResponseHeaders.Add("Connection", "Keep-Alive");
        }

        /// <summary>
        /// Right starts at the last byte, so an open-ended request runs to the end of the file.
        /// </summary>
        private void SetRange(IHttpContext context)
        {
            context.Range.Right = context.OutStream.Length - 1;
            string rStr = context.RequestHeaders.Get("Range");
            if (!string.IsNullOrEmpty(rStr))
            {
                rStr = rStr.ToLower();
                rStr = rStr.Replace("bytes=", "");
                // On a 1000-byte file, bytes=500- splits into 500 and an empty part, giving Left
                // 500 with Right staying 999. bytes=-200 gives Left 1000 - 200 = 800. bytes=0-5000
                // gives Right 999.
                string[] parts = rStr.Split('-');
                if (parts.Length > 0)
                {
                    long range = 0;
                    if (long.TryParse(parts[0], out range))
                    {
                        context.Range.Left = range;
                    }
                }

                // "-N" asks for the last N bytes; an end past the file stops at its last byte
                if (parts.Length > 1)
                {
                    long range = 0;
                    if (long.TryParse(parts[1], out range))
                    {
                        if (parts[0].Length == 0)
                        {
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

        private void SetBasicRange(IHttpContext context)
        {
            context.Range.Right = context.OutStream.Length - 1;
            context.Range.Left = 0;
        }

        /// <summary>
        /// The per-request key also serves as the temp file name for that request's transcode.
        /// </summary>
        private int GetMarker(IHttpContext context)
        {
            return context.GetUniqueKeyPerRequest;
        }

        /// <summary>
        /// Returns true for Chrome below 48, Firefox below 43, Opera below 35 and IE below 8, and
        /// false for any other family. A major version that int.Parse cannot read throws.
        /// </summary>
        private static bool IsBrowserSupported(ClientInfo info)
        {
            switch (info.UA.Family)
            {
                case "Chrome": if (int.Parse(info.UA.Major) < 48) return true; else return false;
                case "Firefox": if (int.Parse(info.UA.Major) >= 43) return false; else return true;
                case "Opera": if (int.Parse(info.UA.Major) >= 35) return false; else return true;
                // For IE the version comes from OS.Major, or else from the OS family with windows
                // removed, so Windows 7 gives 7.
                case "IE": string v = info.OS.Major != null ? info.OS.Major : info.OS.Family.ToLower().Replace("windows", "").Trim(); if (int.Parse(v) < 8) return true; else return false;
            }

            return false;
        }

        /// <summary>
        /// Deletes a transcoded file from disk when StreamData drops its path.
        /// </summary>
        private void data_Remove(object sender, StreamDataEventArgs arg)
        {
            if (File.Exists(arg.Path))
            {
                File.Delete(arg.Path);
            }
        }

        public void Dispose()
        {
        }
    }
}
