using System;
using System.IO;
using System.Net;
using Xunit;

namespace Tests
{
    public class PseudoStreamHandler2Tests
    {
        private readonly string _temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        [Fact]
        public void TranscodesIntoATemporaryFileAndServesIt()
        {
            using (Server server = new Server(_temp, "PseudoStreamHandler2"))
            {
                HttpWebResponse response = server.Get("/clip.mkv?offset=1&duration=2");
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                Assert.Equal("video/mp4", response.ContentType);
                string contentRange = response.Headers["Content-Range"];
                byte[] body = Server.Body(response);
                Assert.Equal(string.Format("bytes 0-{0}/{1}", body.Length - 1, body.Length), contentRange);
                Assert.Equal(2.0, double.Parse(Server.Probe(body, "format=duration")), 1);
                Assert.Equal(body, File.ReadAllBytes(Assert.Single(Directory.GetFiles(Path.Combine(_temp, "pseudostream")))));

                response = server.Get("/clip.avi");
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Empty(Server.Body(response));

                response = server.Get("/missing.mkv");
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                response.Close();
                response = server.Get("/clip.mkv?offset=abc");
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                response.Close();
            }
        }

        [Fact]
        public void RepeatsFromTheCacheAndDropsTheOldestOfThree()
        {
            using (Server server = new Server(_temp, "PseudoStreamHandler2"))
            {
                Server.Body(server.Get("/clip.mkv?duration=1"));
                string first = Assert.Single(Directory.GetFiles(Path.Combine(_temp, "pseudostream")));

                HttpWebResponse response = server.Get("/clip.mkv?duration=1", range: new[] { 0, 99 });
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                Assert.Equal(100, Server.Body(response).Length);
                Assert.Equal(1, server.Count("PseudoStreamHandler2.StartFFMpeg"));

                // its temporary file gone, the same query is transcoded again
                File.Delete(first);
                response = server.Get("/clip.mkv?duration=1");
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                response.Close();
                first = Assert.Single(Directory.GetFiles(Path.Combine(_temp, "pseudostream")));

                Server.Body(server.Get("/clip.mkv?duration=2"));
                Assert.Equal(2, Directory.GetFiles(Path.Combine(_temp, "pseudostream")).Length);
                Server.Body(server.Get("/clip.mkv?offset=1"));
                Assert.Equal(2, Directory.GetFiles(Path.Combine(_temp, "pseudostream")).Length);
                Assert.False(File.Exists(first));
            }
        }
    }
}
