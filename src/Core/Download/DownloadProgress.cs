/*
 * Carries a snapshot of a download's progress: bytes so far, total size, current speed and
 * percentage.
 */
namespace PelvaVex.Core.Download;

public record DownloadProgress(
    long BytesDownloaded,
    long TotalBytes,
    double SpeedBytesPerSecond,
    int Percentage);
