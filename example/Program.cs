using LargeFileDownloader;

/// <summary>
/// Queues each URL given on the command line, so each lands in Application.persistentDataPath,
/// prints the progress as it changes and a line per completion, and exits when all are done.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        int shown = -1;
        FileDownloader.onProgress += evt =>
        {
            if (evt.progress != shown)
            {
                shown = evt.progress;
                System.Console.WriteLine(evt.fileURL + ": " + evt.progress + "%");
            }
        };
        FileDownloader.onComplete += evt =>
        {
            shown = -1;
            System.Console.WriteLine(evt.status + " " + evt.fileURL + " -> " + evt.savePath + " " + evt.error);
        };

        var downloader = new FileDownloader();
        foreach (string url in args)
        {
            downloader.DownloadInQueue(url);
        }
        while (downloader.IsBusy || downloader.ItemsInQueue > 0)
        {
            System.Threading.Thread.Sleep(100);
        }
        downloader.Dispose();
    }
}
