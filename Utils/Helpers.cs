/*
 * Static helpers for serving media: choosing a MIME type, reading request parameters, writing time
 * offsets for ffmpeg and finding a folder that always yields a usable path.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace Utils
{
    public static class Helpers
    {
        public static string GetMimeType(string extension)
        {
            // The match is exact and case-sensitive, so ".MP4" or null gets
            // application/octet-stream.
            switch (extension)
            {
                case ".mp4": return "video/mp4";
                case ".webm": return "video/webm";
            }
            return "application/octet-stream";
        }

        public static string GetQueryParameter(NameValueCollection parameters, string name)
        {
            // Gives null when the name is absent, and comma-joined values when it repeats.
            return parameters[name];
        }

        // the time form that ffmpeg takes after -ss and -t, e.g. 00:01:02.500
        public static string GetFormatedOffset(double seconds)
        {
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            // Example: 3725.5 seconds gives "01:02:05.500". TotalHours is cast instead of using
            // Hours, so 90000 seconds gives "25:00:00.000".
            return string.Format("{0:00}:{1:00}:{2:00}.{3:000}", (int)time.TotalHours, time.Minutes, time.Seconds, time.Milliseconds);
        }

        public static string GetKnownFolderPath(Interop.KnownFolder folder)
        {
            string path = Environment.GetFolderPath((Environment.SpecialFolder)folder);
            // Mono answers an empty string for InternetCache
            return string.IsNullOrEmpty(path) ? Path.GetTempPath() : path;
        }
    }
}
