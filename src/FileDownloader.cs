using System.Net;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace LargeFileDownloader
{
    /// <summary>
    /// Wraps one WebClient that downloads queue entries one at a time; the entry at index 0 is
    /// always the one in flight, and the queue advances only from OnDownloadComplete.
    /// </summary>
    public class FileDownloader
    {
        public delegate void OnComplete(DownloadEvent evt);
        public static OnComplete onCompleteInvoker;
        /// <summary>
        /// Subscribers are static, so every FileDownloader instance raises events to the same
        /// handlers; add and remove are synchronized so they can be called from several threads.
        /// </summary>
        public static event OnComplete onComplete
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                onCompleteInvoker += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                onCompleteInvoker -= value;
            }
        }

        public delegate void OnProgress(DownloadEvent evt);
        public static OnProgress onProgressInvoker;
        public static event OnProgress onProgress
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                onProgressInvoker += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                onProgressInvoker -= value;
            }
        }

        private WebClient webClient;
        private DownloadEvent evt;

        struct FileAndSaveURL
        {
            public string fileURL;
            public string savePath;
            public string tempSavePath;
        }
        private List<FileAndSaveURL> downloadQueue;
        /// <summary>
        /// Reused scratch value; because FileAndSaveURL is a struct, Add stores a copy, so later
        /// writes to pair do not alter queued entries.
        /// </summary>
        private FileAndSaveURL pair;

        private object queueLock = new object();
        /// <summary>
        /// Set when the head is started and cleared when its completion removes it; the WebClient
        /// is idle before its completion callback runs, so its own IsBusy does not cover that gap.
        /// </summary>
        private bool inFlight;

        public bool IsBusy { get { return webClient != null && inFlight; } }
        public int ItemsInQueue { get { return downloadQueue == null ? 0 : downloadQueue.Count; } }
        public bool IsInQueue(string fileURL)
        {
            if (downloadQueue == null)
                return false;

            foreach (var item in downloadQueue)
            {
                if (fileURL.Trim() == item.fileURL.Trim())
                    return true;
            }
            return false;
        }

        public FileDownloader()
        {
            Init();
        }

        /// <summary>
        /// Download the file to save path in PersistentDataPath of device
        /// </summary>
        /// <param name="fileURL">URL of the file you wannna download</param>
        public void Download(string fileURL)
        {
            // The file name is taken from the last segment of the URL, so two URLs ending in the
            // same name overwrite each other's saved file.
            string savePath = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, System.IO.Path.GetFileName(fileURL));
            
            Download(fileURL, savePath);
        }

        /// <summary>
        /// Download file and save file to PersistentDataPath in device while queuing
        /// </summary>
        /// <param name="fileURL">URL of the file you wannna download</param>
        public void DownloadInQueue(string fileURL)
        {
            string savePath = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, System.IO.Path.GetFileName(fileURL));
            DownloadInQueue(fileURL,savePath);
        }


        /// <summary>
        /// Downlaod the file to your choosen path
        /// </summary>
        /// <param name="fileURL">URL of the file you wannna download</param>
        /// <param name="savePath">The file path that you wanna save in device</param>
        public void Download(string fileURL, string savePath)
        {
            if (webClient == null)
            {
                return;
            }

            // Unlike DownloadInQueue, a busy downloader does not queue the request; it reports
            // FAILED through onComplete instead, and only when someone is subscribed.
            if (!IsBusy)
            {
                lock (queueLock)
                {
                    // A malformed URL throws here, before it is queued.
                    new System.Uri(fileURL);
                    pair.fileURL = fileURL;
                    pair.savePath = savePath;
                    // The partial file sits beside the target with a .tmp extension, so the target
                    // is replaced only after a successful finish; "a/data.bin" downloads to
                    // "a/data.tmp".
                    pair.tempSavePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(savePath), System.IO.Path.GetFileNameWithoutExtension(savePath) + ".tmp");
                    // The entry is still queued, so OnDownloadComplete can remove index 0 and pick
                    // up any later queued item.
                    downloadQueue.Add(pair);

                    evt.fileURL = fileURL;
                    evt.savePath = savePath;
                    evt.downloadedBytes = 0;
                    evt.error = null;
                    evt.progress = 0;
                    evt.totalBytes = 0;

                    webClient.DownloadFileAsync(new System.Uri(downloadQueue[0].fileURL), downloadQueue[0].tempSavePath);
                    inFlight = true;
                }
            }
            else
            {
                if (onCompleteInvoker != null)
                {
                    DownloadEvent evt = new DownloadEvent();
                    evt.fileURL = fileURL;
                    evt.savePath = savePath;
                    evt.error = @"Downloader is busy, wait or use DownloadInQueue.";
                    evt.status = DownloadStatus.FAILED;

                    onCompleteInvoker(evt);
                }
            }
        }

        /// <summary>
        /// Downlaod the file to your choosen path with queuing support
        /// </summary>
        /// <param name="fileURL">URL of the file you wannna download</param>
        /// <param name="savePath">The file path that you wanna save in device</param>
        public void DownloadInQueue(string fileURL, string savePath)
        {
            if (webClient == null)
            {
                return;
            }

            lock (queueLock)
            {
                // A malformed URL throws here, before it is queued.
                new System.Uri(fileURL);
                pair.fileURL = fileURL;
                pair.savePath = savePath;
                pair.tempSavePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(savePath), System.IO.Path.GetFileNameWithoutExtension(savePath) + ".tmp");
                downloadQueue.Add(pair);

                // The entry is appended first; if a download is already running it simply waits,
                // and OnDownloadComplete starts it when its turn comes.
                if (!IsBusy)
                {
                    evt.fileURL = fileURL;
                    evt.savePath = savePath;
                    evt.error = null;
                    evt.downloadedBytes = 0;
                    evt.progress = 0;
                    evt.totalBytes = 0;

                    webClient.DownloadFileAsync(new System.Uri(downloadQueue[0].fileURL), downloadQueue[0].tempSavePath);
                    inFlight = true;
                }
            }
        }

        /// <summary>
        /// Cancel the first download in queue.
        /// </summary>
        public void Cancel()
        {
            if (webClient == null)
            {
                return;
            }

            // A running download is only asked to stop; it stays at index 0 until
            // OnDownloadComplete reports CANCELLED and removes it. Only when idle is the head
            // removed directly.
            if (IsBusy)
            {
                webClient.CancelAsync();
                return;
            }

            lock (queueLock)
            {
                if (downloadQueue.Count > 0)
                {
                    downloadQueue.RemoveAt(0);
                    downloadQueue.TrimExcess();
                }
            }
        }

        /// <summary>
        /// Cancel a specific file in queue
        /// </summary>
        /// <param name="fileURL">The URL of the file</param>
        public void CancelInQueue(string fileURL)
        {
            if (webClient == null)
            {
                return;
            }

            // The index is found and used under the lock, so a completion cannot shift it.
            lock (queueLock)
            {
                int removeIndex = -1;
                for (int i = 0; i < downloadQueue.Count; i++)
                {
                    if (downloadQueue[i].fileURL.Trim() == fileURL.Trim())
                    {
                        removeIndex = i;
                        break;
                    }
                }

                // The head is in flight, so it is cancelled rather than removed, and the completion
                // handler removes it; if the client is idle the entry stays queued.
                if (removeIndex == 0)
                {
                    if (IsBusy)
                    {
                        webClient.CancelAsync();
                    }
                }
                else if (removeIndex > 0)
                {
                    downloadQueue.RemoveAt(removeIndex);
                    downloadQueue.TrimExcess();
                }
            }
        }

        /// <summary>
        /// Cancell all files in queue
        /// </summary>
        public void CancelAll()
        {
            if (webClient == null)
            {
                return;
            }

            lock (queueLock)
            {
                // A running download stays at index 0, so its completion reports CANCELLED and
                // deletes its .tmp file, as it does after Cancel.
                int first = IsBusy ? 1 : 0;
                downloadQueue.RemoveRange(first, downloadQueue.Count - first);
                downloadQueue.TrimExcess();
            }

            if (IsBusy)
            {
                webClient.CancelAsync();
            }
        }

        public void Init()
        {
            evt = new DownloadEvent();
            lock (queueLock)
            {
                downloadQueue = new List<FileAndSaveURL>();
                inFlight = false;
            }
            webClient = new WebClient();
            webClient.DownloadFileCompleted += OnDownloadComplete;
            webClient.DownloadProgressChanged += OnDownloadProgress;
            // This callback is process-wide and is set by every Init; it accepts a certificate
            // only when there are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback = TrustCertificate;
        }

        static bool TrustCertificate(System.Object sender, System.Security.Cryptography.X509Certificates.X509Certificate x509Certificate, System.Security.Cryptography.X509Certificates.X509Chain x509Chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Add header(s) to the request
        /// </summary>
        /// <param name="header">The string of name=value that you want to add as a header</param>
        public void AddHeader(string header)
        {
            if (webClient == null)
            {
                return;
            }

            // The single string must be in "name: value" form as WebHeaderCollection expects.
            // Headers stay on the client and apply to every later download.
            webClient.Headers.Add(header);
        }

        /// <summary>
        /// Add header(s) to the request
        /// </summary>
        /// <param name="c"> The NameValueCollection item that you want to add as a header</param>
        public void AddHeader(System.Collections.Specialized.NameValueCollection c)
        {
            if (webClient == null)
            {
                return;
            }

            webClient.Headers.Add(c);
        }

        /// <summary>
        /// Add header(s) to the request
        /// </summary>
        /// <param name="header">A member of the System.Net.HttpResponseHeader enumeration.</param>
        /// <param name="value">The value of the header to add.</param>
        public void AddHeader(System.Net.HttpResponseHeader header, string value)
        {
            if (webClient == null)
            {
                return;
            }

            webClient.Headers.Add(header, value);
        }

        /// <summary>
        /// Add header(s) to the request
        /// </summary>
        /// <param name="header">A member of the System.Net.HttpRequestHeader enumeration.</param>
        /// <param name="value">The value of the header to add.</param>
        public void AddHeader(System.Net.HttpRequestHeader header, string value)
        {
            if (webClient == null)
            {
                return;
            }

            webClient.Headers.Add(header, value);
        }

        /// <summary>
        /// Add header(s) to the request
        /// </summary>
        /// <param name="name">The header to add to the collection.</param>
        /// <param name="value">The content of the header.</param>
        public void AddHeader(string name, string value)
        {
            if (webClient == null)
            {
                return;
            }

            webClient.Headers.Add(name, value);
        }

        public void Dispose()
        {
            if (webClient == null)
            {
                return;
            }

            lock (queueLock)
            {
                downloadQueue.Clear();
                downloadQueue = null;
                webClient.Dispose();
                webClient = null;
            }
        }

        private void OnDownloadComplete(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // A client replaced by Dispose or Init no longer owns the head; with the queue cleared,
            // or gone after Dispose, there is no entry to finish or advance.
            if (sender != webClient || downloadQueue == null || downloadQueue.Count <= 0)
                return;

            if (e.Cancelled)
            {
                // evt is the shared instance, so subscribers receive the last progress values
                // along with the final status.
                this.evt.error = @"Cancelled";
                this.evt.status = DownloadStatus.CANCELLED;

                if (System.IO.File.Exists(downloadQueue[0].tempSavePath))
                {
                    System.IO.File.Delete(downloadQueue[0].tempSavePath);
                }
            }
            else if (e.Error != null)
            {
                this.evt.error = e.Error.Message;
                this.evt.status = DownloadStatus.FAILED;

                if (System.IO.File.Exists(downloadQueue[0].tempSavePath))
                {
                    System.IO.File.Delete(downloadQueue[0].tempSavePath);
                }
            }
            else
            {
                this.evt.error = null;
                this.evt.status = DownloadStatus.COMPLETED;

                // File.Move fails if the destination exists, so the old file is deleted first; it
                // is gone before the move completes.
                if (System.IO.File.Exists(downloadQueue[0].savePath))
                {
                    System.IO.File.Delete(downloadQueue[0].savePath);
                }
                System.IO.File.Move(downloadQueue[0].tempSavePath, downloadQueue[0].savePath);
            }

            // The finished item leaves the queue before the event fires, so a handler that calls
            // Download does not restart it; the next queued item starts here only if none runs.
            lock (queueLock)
            {
                downloadQueue.RemoveAt(0);
                downloadQueue.TrimExcess();
                inFlight = false;
            }

            if (onCompleteInvoker != null)
            {
                onCompleteInvoker(evt);
            }

            lock (queueLock)
            {
                if (downloadQueue.Count > 0 && !IsBusy)
                {
                    evt.fileURL = downloadQueue[0].fileURL;
                    evt.savePath = downloadQueue[0].savePath;
                    evt.error = null;
                    evt.downloadedBytes = 0;
                    evt.progress = 0;
                    evt.totalBytes = 0;

                    // The next item is started from inside the completion callback, so the queue
                    // drains without caller action.
                    webClient.DownloadFileAsync(new System.Uri(downloadQueue[0].fileURL), downloadQueue[0].tempSavePath);
                    inFlight = true;
                }
            }
        }

        private void OnDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            if (sender != webClient)
                return;

            evt.downloadedBytes = e.BytesReceived;
            evt.totalBytes = e.TotalBytesToReceive;
            // ProgressPercentage is 0 to 100; when the server sends no length, TotalBytesToReceive
            // is -1.
            evt.progress = e.ProgressPercentage;
            evt.status = DownloadStatus.PROGRESS;

            if (onProgressInvoker != null)
            {
                onProgressInvoker(evt);
            }
        }
    }
}
