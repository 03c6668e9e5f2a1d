/*
 * Defines the outcome kinds and the struct payload that download progress and completion handlers
 * receive by value.
 */
using UnityEngine;

namespace LargeFileDownloader
{
    public enum DownloadStatus
    {
        COMPLETED,
        CANCELLED,
        FAILED,
        PROGRESS
    }

    public struct DownloadEvent
    {
        public long downloadedBytes;
        public long totalBytes;
        public int progress;
        public string fileURL;
        public string savePath;
        /// <summary>
        /// Null on success; otherwise holds the failure or cancellation message.
        /// </summary>
        public string error;
        public DownloadStatus status;
    }
}
