/*
 * Runs the two stream handlers end to end through a Server over the temp folder, checking status
 * codes, content types and the bytes of each body. Each test builds its own Server in a using
 * block, so it is disposed even when an assertion fails. The tests pass the handler names in
 * different orders.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tests
{
    public class WbemStreamHandlerTests
    {
        [Fact]
        public void RelaysTheEncoderToTheBrowser()
        {
            using (Server server = new Server(Path.GetTempPath(), "Mp4StreamHandler", "WbemStreamHandler"))
            {
                HttpWebResponse response = server.Get("/clip.mkv", Server.Chrome120);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("video/webm", response.ContentType);
                // ffprobe reports format_name "matroska,webm" for both Matroska and WebM, so this
                // checks the container, not the exact document type.
                Assert.Equal("matroska,webm", Server.Probe(Server.Body(response), "format=format_name"));
            }
        }

        [Fact]
        public void ChoosesByBrowserAndRefusesAnUnsafeFormat()
        {
            using (Server server = new Server(Path.GetTempPath(), "Mp4StreamHandler", "WbemStreamHandler"))
            {
                // too old: not supported, so the first handler named answers
                HttpWebResponse response = server.Get("/clip.mkv", "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/47.0.2526.106 Safari/537.36");
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                response.Close();

                // An Internet Explorer 11 User-Agent is expected to get MP4 rather than WebM.
                response = server.Get("/clip.mov", "Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; rv:11.0) like Gecko");
                Assert.Equal("video/mp4", response.ContentType);
                // A "moof" box means the MP4 is fragmented.
                Assert.Contains("moof", Encoding.ASCII.GetString(Server.Body(response)));

                // the EBML header names its document type: webm, not the matroska asked for
                response = server.Get("/clip.mkv?format=matroska%20-y", Server.Chrome120);
                Assert.Equal("video/webm", response.ContentType);
                // The document type string sits in the EBML header near the start of the file, so
                // only the first 40 bytes are searched.
                Assert.Contains("webm", Encoding.ASCII.GetString(Server.Body(response), 0, 40));
            }
        }

        [Fact]
        public void AnswersAMissingFileAndAnEncoderWithNoPort()
        {
            using (Server server = new Server(Path.GetTempPath(), "WbemStreamHandler", "Mp4StreamHandler"))
            {
                // A path with no file behind it gives 404.
                HttpWebResponse response = server.Get("/missing.mkv", Server.Chrome120);
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                response.Close();

                // none of the ten ports from 8081 is free for the encoder's listener
                List<TcpListener> busy = new List<TcpListener>();
                for (int port = 8081; port < 8091; port++)
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    // ReuseAddress is set before Start so a port still in TIME_WAIT from an
                    // earlier run can be bound.
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start();
                    busy.Add(listener);
                }
                response = server.Get("/clip.mkv", Server.Chrome120);
                // The listeners are freed before the assertion, so a failing assert cannot leave
                // the ports held.
                busy.ForEach(listener => listener.Stop());
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                response.Close();
            }
        }
    }
}
