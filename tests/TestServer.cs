/*
 * Serves fixed byte arrays over HTTP on a free loopback port for the downloader tests. A
 * background thread accepts each request and hands it to the thread pool, so a held response does
 * not block later ones. Answer records the request, then either returns 404 or writes the body,
 * pausing halfway through the Held path until Release or Dispose sets the event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LargeFileDownloader.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that serves Files by path and 404 for any other, records every
    /// request, and holds the response for the path Held half sent until Release is called.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly ConcurrentQueue<HttpListenerRequest> Requests = new ConcurrentQueue<HttpListenerRequest>();
        public readonly string Url;
        public string Held;
        private readonly HttpListener listener = new HttpListener();
        private readonly ManualResetEventSlim released = new ManualResetEventSlim();

        public TestServer()
        {
            // Binding port 0 lets the OS choose a free port; the probe then releases it for the
            // HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string[] Paths { get { return Requests.Select(r => r.Url.AbsolutePath).ToArray(); } }

        public void Release()
        {
            released.Set();
        }

        public void Dispose()
        {
            released.Set();
            listener.Close();
        }

        private void Serve()
        {
            // GetContext throws once Close has run, which ends this thread.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            // Recorded before answering, so Paths includes requests that get a 404 or are still
            // held.
            Requests.Enqueue(context.Request);
            try
            {
                if (!Files.TryGetValue(path, out byte[] body))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                // The full length is announced first, so the client knows the size while only half
                // has arrived: for a.bin, 50000 of 100000 bytes.
                context.Response.ContentLength64 = body.Length;
                int sent = path == Held ? body.Length / 2 : body.Length;
                context.Response.OutputStream.Write(body, 0, sent);
                context.Response.OutputStream.Flush();
                if (sent < body.Length)
                {
                    // Dispose also sets the event, so held responses end when the server stops.
                    released.Wait();
                }
                context.Response.OutputStream.Write(body, sent, body.Length - sent);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away or the server was stopped.
            }
        }
    }
}
