using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Tests
{
    public class Mp4StreamHandlerTests
    {
        [Fact]
        public void ServesAnMp4FileWithByteRanges()
        {
            byte[] file = File.ReadAllBytes(Path.Combine(Server.Media, "clip.mp4"));
            using (Server server = new Server(Path.GetTempPath(), "Mp4StreamHandler", "WbemStreamHandler"))
            {
                HttpWebResponse response = server.Get("/clip.mp4", range: new[] { 10, 19 });
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                Assert.Equal("video/mp4", response.ContentType);
                Assert.Equal("bytes", response.Headers["Accept-Ranges"]);
                Assert.Equal("bytes 10-19/1000", response.Headers["Content-Range"]);
                Assert.Equal(file.Skip(10).Take(10), Server.Body(response));

                response = server.Get("/clip.mp4");
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                Assert.Equal(file, Server.Body(response));
            }
        }

        [Fact]
        public void AnswersAnotherExtensionAndAMissingFileWith404()
        {
            using (Server server = new Server(Path.GetTempPath(), "Mp4StreamHandler", "WbemStreamHandler"))
            {
                HttpWebResponse response = server.Get("/clip.avi");
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Empty(Server.Body(response));

                response = server.Get("/missing.mp4");
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                response.Close();
            }
        }
    }
}
