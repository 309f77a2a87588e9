using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PseudoStreamHandler;
using Xunit;

namespace Tests
{
    public class PseudoStreamHandlerTests
    {
        [Fact]
        public void TranscodesThroughTheFtpServerAndServesFromMemory()
        {
            using (Server server = new Server(Path.GetTempPath(), "PseudoStreamHandler"))
            {
                HttpWebResponse response = server.Get("/clip.mkv");
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                Assert.Equal("video/mp4", response.ContentType);
                Assert.Equal(3.0, double.Parse(Server.Probe(Server.Body(response), "format=duration")), 1);
                Assert.Contains("FtpClient: STOR", server.Log);

                byte[] part = Server.Body(server.Get("/clip.mkv?offset=1&duration=2"));
                Assert.Equal(2.0, double.Parse(Server.Probe(part, "format=duration")), 1);

                response = server.Get("/clip.mkv?offset=1&duration=2", range: new[] { 0, 99 });
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                Assert.Equal("bytes 0-99/" + part.Length, response.Headers["Content-Range"]);
                Assert.Equal(100, Server.Body(response).Length);
                Assert.Equal(2, server.Count("PseudoStreamHandler.StartFFMpeg"));

                response = server.Get("/clip.txt");
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Empty(Server.Body(response));
            }
        }

        [Fact]
        public void FtpClientAnswersItsCommands()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient control = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                TcpClient served = listener.AcceptTcpClient();
                ManualResetEvent processed = new ManualResetEvent(false);
                FtpClient ftp = new FtpClient(root);
                ftp.Processed += (sender, e) => processed.Set();
                new Thread(() => ftp.HandleClient(served)).Start();
                StreamReader reader = new StreamReader(control.GetStream(), Encoding.ASCII);
                Func<string, string> send = command =>
                {
                    byte[] line = Encoding.ASCII.GetBytes(command + "\r\n");
                    control.GetStream().Write(line, 0, line.Length);
                    return reader.ReadLine();
                };

                Assert.StartsWith("220 ", reader.ReadLine());
                Assert.StartsWith("530 ", send("PWD"));
                Assert.StartsWith("331 ", send("USER me"));
                Assert.StartsWith("230 ", send("PASS secret"));
                Assert.Equal("257 \"/\" is current directory.", send("PWD"));
                Assert.StartsWith("250 ", send("CWD sub"));
                Assert.Equal("257 \"/sub\" is current directory.", send("PWD"));
                Assert.StartsWith("504 ", send("TYPE X"));
                Assert.StartsWith("504 ", send("STRU R"));
                Assert.StartsWith("200 ", send("MODE S"));
                Assert.StartsWith("504 ", send("MODE B"));
                Assert.StartsWith("502 ", send("XYZ"));
                send("SIZE 7");
                send("SIZE 7");
                Assert.StartsWith("221 ", send("QUIT"));
                // a session that asked for a size ends with Processed, with no transfer too
                Assert.True(processed.WaitOne(10000));
            }
            listener.Stop();
        }
    }
}
