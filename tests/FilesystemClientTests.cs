using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Fsws;
using ni.auth.client;
using Xunit;

namespace NationalInstruments.Web.Tests
{
    /// <summary>
    /// Runs each job of FilesystemClient against the stand-in service, started on a free loopback
    /// port over a fresh temporary folder.
    /// </summary>
    public class FilesystemClientTests : IDisposable
    {
        private const string Http = "http://";
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly string _host;
        private readonly FswsServer _server;
        private readonly FilesystemClient _client = new FilesystemClient(null);

        public FilesystemClientTests()
        {
            int port = FreePort();
            _host = "127.0.0.1:" + port;
            _server = new FswsServer(_root, port);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_root, true);
        }

        private class Reply
        {
            public int Code;
            public string Error;
            public byte[] Body;
            public Object State;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string Local(string remotePath)
        {
            return Path.Combine(_root, remotePath.TrimStart('/'));
        }

        /// <summary>
        /// Starts a job with a callback that only records its arguments, waits for it, and checks
        /// that the state object came back.
        /// </summary>
        private static Reply Call(Action<FilesystemClient.Callback, Object> job)
        {
            Reply reply = new Reply();
            Object state = new Object();
            ManualResetEventSlim done = new ManualResetEventSlim();
            job(delegate(int responseCode, string errorString, Stream response, Object callbackState)
            {
                reply.Code = responseCode;
                reply.Error = errorString;
                if (response != null)
                {
                    MemoryStream copy = new MemoryStream();
                    response.CopyTo(copy);
                    reply.Body = copy.ToArray();
                }
                reply.State = callbackState;
                done.Set();
            }, state);
            Assert.True(done.Wait(5000));
            Assert.Same(state, reply.State);
            return reply;
        }

        private class FailingStream : MemoryStream
        {
            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new IOException("The disk is gone.");
            }
        }

        [Fact]
        public void UploadPutsTheLocalFileIntoTheRemoteDirectory()
        {
            Directory.CreateDirectory(Local("/up"));
            FileInfo file = new FileInfo(Local("/data.bin"));
            byte[] bytes = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(file.FullName, bytes);

            Assert.Equal(0, Call((done, state) => _client.UploadFileAsync(file, Http, _host, "/up", false, done, state)).Code);
            Assert.Equal(bytes, File.ReadAllBytes(Local("/up/data.bin")));

            Reply again = Call((done, state) => _client.UploadFileAsync(file, Http, _host, "/up", false, done, state));
            Assert.Equal(-1, again.Code);
            Assert.Equal("The file exists: /up/data.bin", again.Error);

            File.WriteAllText(file.FullName, "new");
            Assert.Equal(0, Call((done, state) => _client.UploadFileAsync(file, Http, _host, "/up", true, done, state)).Code);
            Assert.Equal("new", File.ReadAllText(Local("/up/data.bin")));
        }

        [Fact]
        public void DownloadHandsTheFileBytesToTheCallback()
        {
            byte[] bytes = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Local("/d.bin"), bytes);

            Reply reply = Call((done, state) => _client.DownloadFileAsync(Http, _host, "/d.bin", done, state));
            Assert.Equal(0, reply.Code);
            Assert.Equal(bytes, reply.Body);
        }

        [Fact]
        public void DirectoryListNamesTheEntriesInEachFormatAndFollowsTheFlags()
        {
            Directory.CreateDirectory(Local("/l/sub/deep"));
            File.WriteAllText(Local("/l/a.txt"), "abc");
            File.WriteAllText(Local("/l/.hidden"), string.Empty);
            File.WriteAllText(Local("/l/sub/deep/c.txt"), string.Empty);
            Func<FilesystemClient.ListFormat, bool, bool, bool, ushort, string> list = delegate(FilesystemClient.ListFormat format, bool showSizes, bool directoriesOnly, bool recursive, ushort levels)
            {
                Reply reply = Call((done, state) => _client.DirectoryListAsync(Http, _host, "/l", format, false, showSizes, directoriesOnly, false, recursive, levels, done, state));
                Assert.Equal(0, reply.Code);
                return Encoding.UTF8.GetString(reply.Body);
            };

            Assert.Equal("a.txt\t3\nsub/\n", list(FilesystemClient.ListFormat.Text, true, false, false, 0));
            foreach (FilesystemClient.ListFormat format in new[] { FilesystemClient.ListFormat.Html, FilesystemClient.ListFormat.Xml, FilesystemClient.ListFormat.Json })
            {
                string text = list(format, false, false, false, 0);
                Assert.Contains("a.txt", text);
                Assert.Contains("sub", text);
                Assert.DoesNotContain("hidden", text);
            }
            Assert.Equal("sub/\nsub/deep/\n", list(FilesystemClient.ListFormat.Text, false, true, true, 0));
            Assert.Equal("a.txt\nsub/\nsub/deep/\n", list(FilesystemClient.ListFormat.Text, false, false, true, 1));
        }

        [Fact]
        public void DeleteFileRemovesOneFileAndDeleteFilesSeveral()
        {
            foreach (string name in new[] { "/a", "/b", "/c" })
                File.WriteAllText(Local(name), name);

            Assert.Equal(0, Call((done, state) => _client.DeleteFileAsync(Http, _host, "/a", false, done, state)).Code);
            Assert.False(File.Exists(Local("/a")));
            Assert.Equal(0, Call((done, state) => _client.DeleteFilesAsync(Http, _host, new[] { "/b", "/c" }, false, done, state)).Code);
            Assert.Empty(Directory.GetFileSystemEntries(_root));
        }

        [Fact]
        public void CreateDirMakesTheDirectoryButNotOneWithoutItsParent()
        {
            Assert.Equal(0, Call((done, state) => _client.CreateDirAsync(Http, _host, "/new", done, state)).Code);
            Assert.True(Directory.Exists(Local("/new")));

            Reply orphan = Call((done, state) => _client.CreateDirAsync(Http, _host, "/missing/new", done, state));
            Assert.Equal(-1, orphan.Code);
            Assert.Equal("The parent directory does not exist: /missing/new", orphan.Error);
            Assert.False(Directory.Exists(Local("/missing")));
        }

        [Fact]
        public void DeleteDirRemovesAFullDirectoryOnlyRecursivelyAndDeleteDirsSeveral()
        {
            foreach (string name in new[] { "/full/sub", "/x", "/y" })
                Directory.CreateDirectory(Local(name));

            Assert.Equal(-1, Call((done, state) => _client.DeleteDirAsync(Http, _host, "/full", false, false, done, state)).Code);
            Assert.True(Directory.Exists(Local("/full/sub")));
            Assert.Equal(0, Call((done, state) => _client.DeleteDirAsync(Http, _host, "/full", true, false, done, state)).Code);
            Assert.Equal(0, Call((done, state) => _client.DeleteDirsAsync(Http, _host, new[] { "/x", "/y" }, false, false, done, state)).Code);
            Assert.Empty(Directory.GetFileSystemEntries(_root));
        }

        [Fact]
        public void MoveFileAndMoveFilesMoveButKeepAnExistingDestination()
        {
            foreach (string name in new[] { "/a", "/b", "/c" })
                File.WriteAllText(Local(name), name);

            Assert.Equal(0, Call((done, state) => _client.MoveFileAsync(Http, _host, "/a", "/a2", false, done, state)).Code);
            Assert.Equal(0, Call((done, state) => _client.MoveFilesAsync(Http, _host, new[] { "/b", "/c" }, new[] { "/b2", "/c2" }, false, done, state)).Code);
            Assert.Equal(new[] { "/a", "/b", "/c" }, new[] { "/a2", "/b2", "/c2" }.Select(name => File.ReadAllText(Local(name))));
            Assert.False(File.Exists(Local("/a")) || File.Exists(Local("/b")) || File.Exists(Local("/c")));

            Assert.Equal(-1, Call((done, state) => _client.MoveFileAsync(Http, _host, "/a2", "/b2", false, done, state)).Code);
            Assert.Equal("/b", File.ReadAllText(Local("/b2")));
        }

        [Fact]
        public void CopyFileAndCopyFilesCopyADirectoryWithItsContents()
        {
            Directory.CreateDirectory(Local("/dir/sub"));
            foreach (string name in new[] { "/dir/sub/f", "/a", "/b" })
                File.WriteAllText(Local(name), name);

            Assert.Equal(0, Call((done, state) => _client.CopyFileAsync(Http, _host, "/dir", "/dir2", false, done, state)).Code);
            Assert.Equal("/dir/sub/f", File.ReadAllText(Local("/dir2/sub/f")));
            Assert.Equal(0, Call((done, state) => _client.CopyFilesAsync(Http, _host, new[] { "/a", "/b" }, new[] { "/a2", "/b2" }, false, done, state)).Code);
            Assert.Equal(new[] { "/dir/sub/f", "/a", "/b", "/a", "/b" }, new[] { "/dir/sub/f", "/a", "/b", "/a2", "/b2" }.Select(name => File.ReadAllText(Local(name))));
        }

        [Fact]
        public void TouchFileSetsATimestampOrTheTimesOfATimeFile()
        {
            File.WriteAllText(Local("/t"), string.Empty);
            File.WriteAllText(Local("/ref"), string.Empty);

            Assert.Equal(0, Call((done, state) => _client.TouchFileAsync(Http, _host, "/t", false, true, false, null, true, "1000000000", done, state)).Code);
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1000000000).UtcDateTime, File.GetLastWriteTimeUtc(Local("/t")));

            DateTime then = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(Local("/ref"), then);
            File.SetLastAccessTimeUtc(Local("/ref"), then.AddHours(1));
            Assert.Equal(0, Call((done, state) => _client.TouchFileAsync(Http, _host, "/t", false, false, true, "/ref", false, null, done, state)).Code);
            Assert.Equal(then, File.GetLastWriteTimeUtc(Local("/t")));
            Assert.Equal(then.AddHours(1), File.GetLastAccessTimeUtc(Local("/t")));
        }

        [Fact]
        public void TheFactorysRequestIsUsedAndADownloadTurnsChunkingOff()
        {
            NIAuthHttpWebRequest made = null;
            FilesystemClient client = new FilesystemClient(delegate(Uri uri)
            {
                made = new NIAuthHttpWebRequest(uri);
                return made;
            });
            File.WriteAllText(Local("/f.txt"), "content");

            Reply reply = Call((done, state) => client.DownloadFileAsync(Http, _host, "/f.txt", done, state));
            Assert.Equal(0, reply.Code);
            Assert.Equal("content", Encoding.UTF8.GetString(reply.Body));
            Assert.Equal("off", made.Headers["X-Appweb-Chunk-Transfer"]);
        }

        [Fact]
        public void APortWhereNothingListensReachesTheCallbackAsAnException()
        {
            string nowhere = "127.0.0.1:" + FreePort();

            Reply reply = Call((done, state) => _client.CreateDirAsync(Http, nowhere, "/d", done, state));
            Assert.Equal((int)FilesystemClient.ErrorCode.GenericException, reply.Code);
            Assert.StartsWith("An exception occurred", reply.Error);
            Assert.Null(reply.Body);
        }

        [Fact]
        public void AnUploadWhoseStreamFailsClosesTheStream()
        {
            // The callback is not asserted: .NET's HttpWebRequest.Abort throws before a response
            // is requested, so the failure never reaches the dispatcher (see README).
            FailingStream stream = new FailingStream();

            _client.UploadFileAsync(stream, Http, _host, "/f", false, delegate { });
            Assert.True(SpinWait.SpinUntil(() => !stream.CanRead, 5000));
            Assert.False(File.Exists(Local("/f")));
        }

        [Fact]
        public void AListFormatOutsideTheEnumThrowsOnTheCallingThread()
        {
            Assert.Throws<InvalidOperationException>(() => _client.DirectoryListAsync(Http, _host, "/", (FilesystemClient.ListFormat)4, string.Empty, delegate { }));
        }
    }
}
