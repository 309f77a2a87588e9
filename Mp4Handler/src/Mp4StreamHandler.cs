/*
 * Serves .mp4 files from the environment's directory as byte-range responses. IsSupported checks
 * that a request maps to an existing .mp4 file. Process resolves the same path, opens the file as
 * the output stream, reads the Range header, seeks to its start and adds the range headers.
 * SetEnvironment must be called first, because both methods read _env.Directory. A
 * NotSupportedException ends as a NotFound response and any other exception as an Error response,
 * each with an empty body.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

using Utils;
using Utils.UAParser;

namespace Mp4Handler
{
	public class Mp4StreamHandler : IHandler, IDisposable
	{
		private IHandlerEnvironment _env = null;

		public Mp4StreamHandler()
		{ 
		}
		~Mp4StreamHandler()
		{ 
			Dispose();
		}

		#region IHandler member
		public string Name { get { return GetType().Name; } }

		public void SetEnvironment(IHandlerEnvironment env) { _env = env; }

		public bool IsSupported(IHttpContext context)
		{
			try
			{
				if (!IsBrowserSupported(context.BrowserCapabilities)) return false;

				string relpath = context.URL.LocalPath.Replace("/", "\\");
				// Joining can produce doubled backslashes, so they are collapsed: directory
				// "D:\media" and "/a.mp4" give "D:\media\\a.mp4", which becomes "D:\media\a.mp4".
				string path = string.Format("{0}\\{1}", _env.Directory, relpath).Replace("\\\\", "\\");
				string ext = Path.GetExtension(relpath).ToLower();

				switch (ext)
				{
					case ".mp4": return File.Exists(path);
				}
			}
			catch (Exception e)
			{
				// Any failure is logged and the request is reported as unsupported.
				context.OnLogging(EventLogEntryType.Error, e.Message);
			}

			return false;
		}

		public void Process(IHttpContext httpContext)
		{
			// uri параметрларни ажратамиз
			string relpath = httpContext.URL.LocalPath.Replace("/", "\\");
			string ext = Path.GetExtension(relpath).ToLower();
			try
			{
				string path = Path.GetFullPath(string.Format("{0}\\{1}", _env.Directory, relpath).Replace("\\\\", "\\"));
				// a path that leaves the media folder is not served
				if (!path.StartsWith(Path.GetFullPath(_env.Directory + "\\"), StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException();
				switch (ext)
				{
					case ".mp4":
						{
							if (File.Exists(path))
							{
								// Status 206 is set even when no Range header is sent; the range
								// then covers the whole file.
								SetHeader(httpContext, 206, Helpers.GetMimeType(ext));
								httpContext.OutStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 32768, true);
								// SetRange reads OutStream.Length, so the stream must be assigned
								// before this call, and the seek has to wait until Left is known.
								SetRange(httpContext);
								httpContext.OutStream.Seek(httpContext.Range.Left, SeekOrigin.Begin);
								SetHeaderRange(httpContext);
								httpContext.OnProcessed();
							}
							else throw new NotSupportedException();
						}
						break;
					default:
						throw new NotSupportedException();
				}
			}
			catch (NotSupportedException e)
			{
				SetHeader(httpContext, (int)HttpStatus.NotFound, Helpers.GetMimeType(ext));
				// The 404 response carries an empty body stream.
				httpContext.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(""));
				httpContext.OnLogging(EventLogEntryType.Error, e.Message);
				httpContext.OnProcessed();
			}
			catch(Exception e)
			{
				SetHeader(httpContext, (int)HttpStatus.Error, Helpers.GetMimeType(ext));
				httpContext.OutStream = new MemoryStream(Encoding.UTF8.GetBytes(""));
				httpContext.OnLogging(EventLogEntryType.Error, e.Message);
				httpContext.OnProcessed();
			}
				
		}
		#endregion

		#region Private member functions

		private void SetHeader(IHttpContext context, int code, string contenttype)
		{
			context.StatusCode = code;
			context.ResponseHeaders.Add("Content-Type", contenttype);
		}

		private void SetHeaderRange(IHttpContext context)
		{
			context.ResponseHeaders.Add("Accept-Ranges", "bytes");
			// The total after the slash is the file length, so a 1000-byte file read from byte 500
			// gives "bytes 500-999/1000".
			context.ResponseHeaders.Add("Content-Range", string.Format("bytes {0}-{1}/{2}", context.Range.Left, context.Range.Right, context.OutStream.Length));
			context.ResponseHeaders.Add("Connection", "Keep-Alive");
		}
		
		private void SetRange(IHttpContext context)
		{
			// By default the range ends at the last byte; the header can only narrow it.
			context.Range.Right = context.OutStream.Length - 1;

			string rangeString = context.RequestHeaders.Get("Range");

			if (!String.IsNullOrEmpty(rangeString))
			{
				rangeString = rangeString.ToLower();
				rangeString = rangeString.Replace("bytes=", "");
				// "bytes=500-999" splits into "500" and "999". "bytes=-200" on a 1000-byte file
				// splits into "" and "200", which sets Left to 800. "bytes=500-" leaves Right at
				// 999 because "" does not parse.
				string[] rangeNumbers = rangeString.Split(new char[] { '-' });

				if (rangeNumbers.Length > 0)
				{
					long res = 0;
					if (long.TryParse(rangeNumbers[0], out res)) context.Range.Left = res;
				}

				if (rangeNumbers.Length > 1)
				{
					long res = 0;
					// "-N" asks for the last N bytes; an end past the file stops at its last byte
					if (long.TryParse(rangeNumbers[1], out res))
					{
						if (rangeNumbers[0].Length == 0) context.Range.Left = Math.Max(0, context.OutStream.Length - res);
						else context.Range.Right = Math.Min(res, context.OutStream.Length - 1);
					}
				}
			}
		}

		private static bool IsBrowserSupported(ClientInfo info)
		{
			// Every client is accepted.
			return true;
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
	}
}
