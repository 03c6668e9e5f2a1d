/*
 * Exercises FileDownloader end to end against a local TestServer, with each test saving into its
 * own temp folder. Outcomes are checked through the events collected from the static onComplete
 * and onProgress, the saved bytes, and the request paths the server recorded. The constructor
 * subscribes the two collecting handlers and Dispose removes them, so each test sees only the
 * events raised during its own run. Because the server holds a.bin half sent until Release, a test
 * can act while that download is still running, then poll with WaitUntil. FrameContext lets two
 * tests keep the WebClient's posted callbacks and run them at a moment they choose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

// The events are static, so tests running side by side would see each other's events.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LargeFileDownloader.Tests
{
    public sealed class FileDownloaderTests : IDisposable
    {
        private readonly TestServer server = new TestServer();
        /// <summary>
        /// Each test instance gets a fresh folder, which Dispose deletes with everything saved into
        /// it.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("lfd").FullName;
        /// <summary>
        /// Both queues are filled from whatever thread raises the events, so they must be
        /// concurrent.
        /// </summary>
        private readonly ConcurrentQueue<DownloadEvent> completed = new ConcurrentQueue<DownloadEvent>();
        private readonly ConcurrentQueue<DownloadEvent> progress = new ConcurrentQueue<DownloadEvent>();

        public FileDownloaderTests()
        {
            // The seeds and lengths differ, so a byte compare catches a file saved under the wrong
            // name.
            server.Files["/a.bin"] = Bytes(100000, 1);
            server.Files["/b.bin"] = Bytes(3000, 7);
            server.Files["/c.bin"] = Bytes(5000, 11);
            // Holding a.bin keeps its download running, and the downloader busy, until the test
            // calls Release.
            server.Held = "/a.bin";
            FileDownloader.onComplete += OnComplete;
            FileDownloader.onProgress += OnProgress;
        }

        public void Dispose()
        {
            FileDownloader.onComplete -= OnComplete;
            FileDownloader.onProgress -= OnProgress;
            server.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DownloadSavesToThePathAndRefusesASecondWhileBusy()
        {
            var downloader = new FileDownloader();
            // A malformed URL throws at once and raises no event, which is why completed holds
            // only one event afterwards.
            Assert.Throws<UriFormatException>(() => downloader.Download("not a url", Save("x.bin")));
            downloader.Download(Url("a.bin"), Save("a.bin"));
            // A second Download while busy is not queued: the test expects a FAILED event to be in
            // completed already by the time Download returns.
            downloader.Download(Url("b.bin"), Save("b.bin"));
            DownloadEvent busy = Assert.Single(completed);
            Assert.Equal((DownloadStatus.FAILED, Url("b.bin"), "Downloader is busy, wait or use DownloadInQueue."), (busy.status, busy.fileURL, busy.error));
            // The running a.bin counts as one item, and the refused b.bin adds nothing.
            Assert.Equal(1, downloader.ItemsInQueue);

            server.Release();
            WaitUntil(() => completed.Count == 2);
            DownloadEvent done = completed.Last();
            Assert.Equal((DownloadStatus.COMPLETED, Url("a.bin"), Save("a.bin"), 100000L, 100000L), (done.status, done.fileURL, done.savePath, done.downloadedBytes, done.totalBytes));
            Assert.Equal(server.Files["/a.bin"], File.ReadAllBytes(Save("a.bin")));
            // No a.tmp may remain beside the saved file once the download completes.
            Assert.False(File.Exists(Save("a.tmp")));
            Assert.NotEmpty(progress);
            // Only one request reached the server, so the refused b.bin was never fetched.
            Assert.Equal(new[] { "/a.bin" }, server.Paths);
        }

        [Fact]
        public void DownloadWithoutAPathSavesToPersistentDataPath()
        {
            // "%26" is sent as it is, not decoded to "&".
            string name = Guid.NewGuid() + "%26.bin";
            // With no save path, the file is named after the URL's last segment as it stands,
            // including "%26". The folder is shared, so the Guid keeps the name unique and finally
            // deletes the file.
            string path = Path.Combine(UnityEngine.Application.persistentDataPath, name);
            server.Files["/" + name] = server.Files["/b.bin"];
            try
            {
                new FileDownloader().Download(Url(name));
                WaitUntil(() => completed.Count == 1);
                Assert.Equal((DownloadStatus.COMPLETED, path), (completed.Single().status, completed.Single().savePath));
                Assert.Equal(server.Files["/b.bin"], File.ReadAllBytes(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DownloadInQueueRunsItemsInOrderAndReportsAMissingOne()
        {
            // "%26" is sent as it is, not decoded to "&".
            string name = Guid.NewGuid() + "%26.bin";
            string last = Path.Combine(UnityEngine.Application.persistentDataPath, name);
            server.Files["/" + name] = server.Files["/b.bin"];
            var downloader = new FileDownloader();
            try
            {
                // The malformed URL throws instead of being queued, so three items are counted
                // below.
                Assert.Throws<UriFormatException>(() => downloader.DownloadInQueue("not a url", Save("x.bin")));
                downloader.DownloadInQueue(Url("a.bin"), Save("a.bin"));
                downloader.DownloadInQueue(Url("missing.bin"), Save("missing.bin"));
                downloader.DownloadInQueue(Url(name));
                Assert.Equal(3, downloader.ItemsInQueue);
                // IsInQueue ignores spaces around the URL it is given.
                Assert.True(downloader.IsInQueue("  " + Url("missing.bin") + " "));
                Assert.False(downloader.IsInQueue(Url("b.bin")));

                server.Release();
                // Also waits for the queue to empty and the downloader to go idle, not only for
                // the three events.
                WaitUntil(() => completed.Count == 3 && downloader.ItemsInQueue == 0 && !downloader.IsBusy);
                Assert.Equal(new[] { DownloadStatus.COMPLETED, DownloadStatus.FAILED, DownloadStatus.COMPLETED }, completed.Select(e => e.status));
                Assert.Equal(new[] { Url("a.bin"), Url("missing.bin"), Url(name) }, completed.Select(e => e.fileURL));
                // A 404 fails only its own item, and the queue still goes on to the next one.
                Assert.Contains("(404) Not Found", completed.ElementAt(1).error);
                // A failed item leaves neither its target file nor its .tmp behind.
                Assert.False(File.Exists(Save("missing.bin")) || File.Exists(Save("missing.tmp")));
                Assert.Equal(server.Files["/b.bin"], File.ReadAllBytes(last));
            }
            finally
            {
                File.Delete(last);
            }
        }

        [Fact]
        public void CancelStopsTheRunningDownloadAndStartsTheNext()
        {
            var downloader = new FileDownloader();
            downloader.DownloadInQueue(Url("a.bin"), Save("a.bin"));
            downloader.DownloadInQueue(Url("b.bin"), Save("b.bin"));
            // Cancel is called only after a.bin has reported progress, so the transfer is really
            // running.
            WaitUntil(() => !progress.IsEmpty);
            downloader.Cancel();
            // WebClient reads on to the end of the body before it reports the cancel.
            server.Release();

            WaitUntil(() => completed.Count == 2);
            Assert.Equal(new[] { (DownloadStatus.CANCELLED, Url("a.bin")), (DownloadStatus.COMPLETED, Url("b.bin")) }, completed.Select(e => (e.status, e.fileURL)));
            // A cancelled download leaves neither the temp file nor the target file.
            Assert.False(File.Exists(Save("a.tmp")) || File.Exists(Save("a.bin")));
            Assert.Equal(server.Files["/b.bin"], File.ReadAllBytes(Save("b.bin")));
        }

        [Fact]
        public void CancelInQueueRemovesAWaitingItemGivenWithSpaces()
        {
            var downloader = new FileDownloader();
            downloader.DownloadInQueue(Url("a.bin"), Save("a.bin"));
            downloader.DownloadInQueue(Url("b.bin"), Save("b.bin"));
            downloader.DownloadInQueue(Url("c.bin"), Save("c.bin"));
            // CancelInQueue also ignores surrounding spaces. Removing a waiting item raises no
            // event: only two completions arrive.
            downloader.CancelInQueue(" " + Url("b.bin") + "  ");
            Assert.Equal(2, downloader.ItemsInQueue);

            server.Release();
            WaitUntil(() => completed.Count == 2 && downloader.ItemsInQueue == 0);
            Assert.Equal(new[] { (DownloadStatus.COMPLETED, Url("a.bin")), (DownloadStatus.COMPLETED, Url("c.bin")) }, completed.Select(e => (e.status, e.fileURL)));
            // The server never received a request for b.bin.
            Assert.Equal(new[] { "/a.bin", "/c.bin" }, server.Paths);
        }

        [Fact]
        public void AddHeaderSendsEachFormWithTheRequest()
        {
            // Released first, so a.bin is not held.
            server.Release();
            var downloader = new FileDownloader();
            // Each of the four AddHeader forms used here must reach the same request.
            downloader.AddHeader("X-Line: one");
            downloader.AddHeader("X-Pair", "two");
            downloader.AddHeader(new NameValueCollection { { "X-Collection", "three" } });
            downloader.AddHeader(HttpRequestHeader.AcceptLanguage, "fr");
            downloader.Download(Url("a.bin"), Save("a.bin"));
            WaitUntil(() => completed.Count == 1);
            // A request header and a response header cannot stand in one WebHeaderCollection.
            var other = new FileDownloader();
            // A second downloader is needed for the response header.
            other.AddHeader(HttpResponseHeader.CacheControl, "no-cache");
            other.Download(Url("b.bin"), Save("b.bin"));
            WaitUntil(() => completed.Count == 2);

            // The second download starts only after the first completes, so index 0 and index 1
            // match the two downloaders.
            NameValueCollection[] headers = server.Requests.Select(r => r.Headers).ToArray();
            Assert.Equal(("one", "two", "three", "fr"), (headers[0]["X-Line"], headers[0]["X-Pair"], headers[0]["X-Collection"], headers[0]["Accept-Language"]));
            Assert.Equal("no-cache", headers[1]["Cache-Control"]);
        }

        [Fact]
        public void DisposedDownloaderIgnoresEveryCallUntilInit()
        {
            server.Release();
            var downloader = new FileDownloader();
            // After Dispose, every call below is ignored without an exception, an event or a
            // request, and a second Dispose is also accepted.
            downloader.Dispose();
            downloader.Download(Url("a.bin"));
            downloader.Download(Url("a.bin"), Save("a.bin"));
            downloader.DownloadInQueue(Url("a.bin"));
            downloader.DownloadInQueue(Url("a.bin"), Save("a.bin"));
            downloader.Cancel();
            downloader.CancelInQueue(Url("a.bin"));
            downloader.CancelAll();
            downloader.AddHeader("X-Line: one");
            downloader.AddHeader("X-Pair", "two");
            downloader.AddHeader(new NameValueCollection { { "X-Collection", "three" } });
            downloader.AddHeader(HttpRequestHeader.AcceptLanguage, "fr");
            downloader.AddHeader(HttpResponseHeader.CacheControl, "no-cache");
            downloader.Dispose();
            Assert.Equal((false, 0, false), (downloader.IsBusy, downloader.ItemsInQueue, downloader.IsInQueue(Url("a.bin"))));
            Assert.Empty(completed);

            // Init makes the disposed downloader usable again, and only b.bin reaches the server.
            downloader.Init();
            downloader.Download(Url("b.bin"), Save("b.bin"));
            WaitUntil(() => completed.Count == 1);
            Assert.Equal(DownloadStatus.COMPLETED, completed.Single().status);
            Assert.Equal(new[] { "/b.bin" }, server.Paths);
        }

        [Fact]
        public void DownloadFromACompletionHandlerStartsTheNewFile()
        {
            server.Release();
            var downloader = new FileDownloader();
            // Called from inside a.bin's completion: b.bin must complete rather than fail as busy,
            // so the downloader already counts as idle when the event is raised.
            FileDownloader.OnComplete next = evt =>
            {
                if (evt.fileURL == Url("a.bin"))
                {
                    downloader.Download(Url("b.bin"), Save("b.bin"));
                }
            };
            FileDownloader.onComplete += next;
            try
            {
                downloader.Download(Url("a.bin"), Save("a.bin"));
                WaitUntil(() => completed.Count == 2 && downloader.ItemsInQueue == 0 && !downloader.IsBusy);
            }
            finally
            {
                // Removed in finally so that a failed wait does not leave this handler on the
                // static event for later tests.
                FileDownloader.onComplete -= next;
            }
            Assert.Equal(new[] { (DownloadStatus.COMPLETED, Url("a.bin")), (DownloadStatus.COMPLETED, Url("b.bin")) }, completed.Select(e => (e.status, e.fileURL)));
            Assert.Equal(server.Files["/a.bin"], File.ReadAllBytes(Save("a.bin")));
            Assert.Equal(server.Files["/b.bin"], File.ReadAllBytes(Save("b.bin")));
            Assert.Equal(new[] { "/a.bin", "/b.bin" }, server.Paths);
        }

        [Fact]
        public void CancelAllCancelsTheRunningDownloadAndDropsTheWaiting()
        {
            var downloader = new FileDownloader();
            // WebClient posts its events to the SynchronizationContext that is current when an
            // operation starts, so the frame must be installed before the downloads.
            using (var frame = new FrameContext())
            {
                downloader.DownloadInQueue(Url("a.bin"), Save("a.bin"));
                downloader.DownloadInQueue(Url("b.bin"), Save("b.bin"));
                downloader.DownloadInQueue(Url("c.bin"), Save("c.bin"));
                // Once a.bin has been requested and is held, b.bin and c.bin are still waiting.
                WaitUntil(() => server.Paths.Length == 1);
                // CancelAll cancels the running a.bin and drops both waiting items, which is why
                // c.bin is never requested.
                downloader.CancelAll();
                server.Release();
                // The client is idle, but the cancel's completion has not been handled yet.
                WaitUntil(() => frame.HasCompletion);
                // b.bin is queued while a.bin's cancel is still only posted. The test expects
                // b.bin to complete once RunPosted delivers the held callbacks on this thread.
                downloader.DownloadInQueue(Url("b.bin"), Save("b.bin"));
                WaitUntil(() => frame.RunPosted() && completed.Count == 2 && downloader.ItemsInQueue == 0 && !downloader.IsBusy);
            }

            Assert.Equal(new[] { (DownloadStatus.CANCELLED, Url("a.bin")), (DownloadStatus.COMPLETED, Url("b.bin")) }, completed.Select(e => (e.status, e.fileURL)));
            Assert.False(File.Exists(Save("a.tmp")) || File.Exists(Save("a.bin")));
            Assert.Equal(server.Files["/b.bin"], File.ReadAllBytes(Save("b.bin")));
            Assert.Equal(new[] { "/a.bin", "/b.bin" }, server.Paths);
        }

        [Fact]
        public void DisposeDuringADownloadLeavesTheDownloaderReusable()
        {
            var downloader = new FileDownloader();
            using (var frame = new FrameContext())
            {
                downloader.Download(Url("a.bin"), Save("a.bin"));
                WaitUntil(() => server.Paths.Length == 1);
                // Disposing while a.bin is held: no event for a.bin ever reaches completed, which
                // has a single entry at the end.
                downloader.Dispose();
                server.Release();
                // The disposed client's completion is handled only after Init.
                WaitUntil(() => frame.HasCompletion);
                downloader.Init();
                downloader.Download(Url("b.bin"), Save("b.bin"));
                WaitUntil(() => frame.RunPosted() && completed.Count == 1 && !downloader.IsBusy);
            }

            DownloadEvent done = completed.Single();
            // b.bin is 3000 bytes, so the byte count shows the completed item really is b.bin.
            Assert.Equal((DownloadStatus.COMPLETED, Url("b.bin"), 3000L), (done.status, done.fileURL, done.downloadedBytes));
            Assert.Equal(server.Files["/b.bin"], File.ReadAllBytes(Save("b.bin")));
        }

        private string Url(string name)
        {
            return server.Url + name;
        }

        private string Save(string name)
        {
            return Path.Combine(dir, name);
        }

        private static byte[] Bytes(int length, int seed)
        {
            // The cast wraps modulo 256: with seed 1, i = 300 gives 44.
            return Enumerable.Range(0, length).Select(i => (byte)(i * seed)).ToArray();
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls for at most 20 seconds, so a stuck download fails the test instead of hanging
            // it.
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(20)));
        }

        private void OnComplete(DownloadEvent evt)
        {
            completed.Enqueue(evt);
        }

        private void OnProgress(DownloadEvent evt)
        {
            progress.Enqueue(evt);
        }
    }

    /// <summary>
    /// While it exists, holds what the WebClient posts until RunPosted runs it on the test's thread,
    /// as a game runs callbacks on its main thread once a frame.
    /// </summary>
    internal sealed class FrameContext : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Holds each posted callback with its state, in the order Post received them.
        /// </summary>
        private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the context that
        /// was current before this one replaced it.
        /// </summary>
        private readonly SynchronizationContext previous = Current;

        public FrameContext()
        {
            // This changes only the current thread's context.
            SetSynchronizationContext(this);
        }

        /// <summary>
        /// WebClient's completion events carry AsyncCompletedEventArgs, while its progress events
        /// do not, so this detects a pending completion without running it.
        /// </summary>
        public bool HasCompletion { get { return posted.Any(p => p.state is AsyncCompletedEventArgs); } }

        /// <summary>
        /// Post only queues; Send is not overridden and keeps the base behaviour.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            posted.Enqueue((d, state));
        }

        public bool RunPosted()
        {
            // Callbacks that are posted while this loop runs are dequeued and run in the same
            // call.
            while (posted.TryDequeue(out var p))
            {
                p.callback(p.state);
            }
            // Returning true lets this lead an && chain inside WaitUntil, so the queue is drained
            // on every poll.
            return true;
        }

        public void Dispose()
        {
            // Restores the earlier context on the disposing thread, which the using blocks ensure
            // is the thread that installed this one.
            SetSynchronizationContext(previous);
        }
    }
}
