/*
 * Downloads a URL to a file with retries, resuming a partial file when possible. DownloadFileAsync
 * retries DownloadWithResumeAsync, which asks the server for size, tag and range support with a
 * HEAD request, compares them with the file on disk and its stored tag, then passes a start offset
 * to DownloadRangeAsync to stream the body to disk. The HttpClient and the bandwidth limit are
 * shared by every call, and the .etag file beside the destination carries the tag between calls.
 */
using System.Net;
using System.Net.Http.Headers;
using PelvaVex.Core.Ports;

namespace PelvaVex.Core.Download;

public class DownloadService
{
    private readonly System.Net.Http.HttpClient _httpClient;
    /// <summary>
    /// Limit in kilobytes; zero or less turns throttling off, since a TokenBucket is only created
    /// when the limit is above zero.
    /// </summary>
    private readonly int _bandwidthLimitKBps;
    private const int MaxRetries = 3;
    /// <summary>
    /// Used as both the FileStream buffer size and the size of each read from the response.
    /// </summary>
    private const int BufferSize = 8192;
    private const int InitialBackoffMs = 1000;

    public DownloadService(
        System.Net.Http.HttpClient httpClient,
        int bandwidthLimitKBps = 0)
    {
        _httpClient = httpClient;
        _bandwidthLimitKBps = bandwidthLimitKBps;
    }

    public async Task DownloadFileAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        int retryCount = 0;
        int backoffMs = InitialBackoffMs;

        // Allows up to four attempts, the first plus MaxRetries retries, with waits of 1000, 2000
        // and 4000 ms between them. On the fourth failure the filter no longer matches, so that
        // exception reaches the caller.
        while (retryCount <= MaxRetries)
        {
            try
            {
                await DownloadWithResumeAsync(url, destinationPath, progress, cancellationToken);
                return;
            }
            catch (Exception ex) when (retryCount < MaxRetries && IsRetriableError(ex))
            {
                retryCount++;
                // The delay uses the caller's token, so cancelling during a wait throws out of the
                // loop instead of retrying.
                await Task.Delay(backoffMs, cancellationToken);
                backoffMs *= 2; // 指数バックオフ
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }

        throw new InvalidOperationException($"ダウンロードが{MaxRetries}回失敗しました: {url}");
    }

    private async Task DownloadWithResumeAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        long existingBytes = GetDownloadedBytes(destinationPath);
        // Read from "<destination>.etag", which is written when a download starts, so a partial
        // file keeps the tag of the content it came from.
        string? existingETag = GetStoredETag(destinationPath);

        // HEAD リクエストで総サイズ確認
        var (totalBytes, serverETag, acceptsRange) = await GetServerInfoAsync(url, cancellationToken);

        // ETag が変わっていれば最初から
        bool shouldResume = existingBytes > 0 && acceptsRange && existingBytes < totalBytes
            && (string.IsNullOrEmpty(existingETag) || existingETag == serverETag);

        // Resuming needs bytes on disk, range support, fewer bytes than the server size, and a
        // stored tag that matches or is absent. For example, 30 MB on disk of 120 MB with the same
        // tag starts at 30 MB. A file at or above the server size, or a server size of 0 from a
        // missing Content-Length, restarts from zero.
        long startByte = shouldResume ? existingBytes : 0;

        if (!shouldResume && existingBytes > 0)
        {
            // A partial file that cannot be resumed is deleted, so the GET writes the whole body
            // afresh.
            File.Delete(destinationPath);
            startByte = 0;
        }

        // ETag を保存
        if (!string.IsNullOrEmpty(serverETag))
        {
            StoreETag(destinationPath, serverETag);
        }

        await DownloadRangeAsync(url, destinationPath, startByte, totalBytes, progress, cancellationToken);
    }

    private async Task<(long totalBytes, string? eTag, bool acceptsRange)> GetServerInfoAsync(
        string url,
        CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Head, url);
        using var response = await _httpClient.SendAsync(request, cancellationToken);

        response.EnsureSuccessStatusCode();

        // A missing Content-Length gives 0, which turns off resuming and percentage reporting.
        long totalBytes = response.Content.Headers.ContentLength ?? 0;
        string? eTag = response.Headers.ETag?.Tag;
        // Range support counts only when the Accept-Ranges header lists bytes.
        bool acceptsRange = response.Headers.AcceptRanges?.Contains("bytes") ?? false;

        return (totalBytes, eTag, acceptsRange);
    }

    private async Task DownloadRangeAsync(
        string url,
        string destinationPath,
        long startByte,
        long totalBytes,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (startByte > 0)
        {
            // Sends an open-ended range from startByte to the end, e.g. bytes=31457280- for 30 MB
            // already on disk.
            request.Headers.Range = new RangeHeaderValue(startByte, null);
        }

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // rather than buffered in memory.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        response.EnsureSuccessStatusCode();

        if (startByte > 0 && response.StatusCode != HttpStatusCode.PartialContent)
        {
            // 範囲リクエストが無効な場合は最初からダウンロード
            startByte = 0;
            File.Delete(destinationPath);
        }

        // ファイルを開いて書き込みモード
        var fileMode = startByte > 0 ? FileMode.Append : FileMode.Create;

        // Append keeps the resumed bytes and adds to them, while Create truncates any existing
        // file. FileShare.None keeps other openers out while writing.
        await using (var fileStream = new FileStream(destinationPath, fileMode, FileAccess.Write, FileShare.None, BufferSize, true))
        {
            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);

            // Converts the limit from KB to bytes, so 512 becomes 524288.
            TokenBucket? tokenBucket = _bandwidthLimitKBps > 0
                ? new TokenBucket(_bandwidthLimitKBps * 1024) // KB

                : null;

            byte[] buffer = new byte[BufferSize];
            // Counts from startByte so progress includes bytes already on disk; 30 MB of 120 MB
            // gives 25 percent. The speed counts only the bytes received in this session.
            long totalDownloaded = startByte;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var lastReportTime = stopwatch.Elapsed;

            int bytesRead;
            while ((bytesRead = await responseStream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // 帯域制限が有効な場合は消費待ち
                if (tokenBucket != null)
                {
                    // Each chunk is written only after ConsumeAsync completes for its byte count.
                    await tokenBucket.ConsumeAsync(bytesRead, cancellationToken);
                }

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalDownloaded += bytesRead;

                var currentTime = stopwatch.Elapsed;
                // Progress is reported at most once per 500 ms of elapsed time, measured from the
                // last report.
                if (progress != null && (currentTime - lastReportTime).TotalMilliseconds >= 500)
                {
                    double speedBytesPerSec = (totalDownloaded - startByte) / currentTime.TotalSeconds;
                    // Gives an integer percentage, e.g. 60 MB of 120 MB gives 50, and 0 when the
                    // size is unknown.
                    int percentComplete = totalBytes > 0 ? (int)(totalDownloaded * 100 / totalBytes) : 0;

                    progress.Report(new DownloadProgress(
                        totalDownloaded,
                        totalBytes,
                        speedBytesPerSec,
                        percentComplete));

                    lastReportTime = currentTime;
                }
            }

            // 最終進捗報告
            if (progress != null && totalBytes > 0)
            {
                // The final report is sent only when the size is known, and it gives 100 percent
                // whatever the earlier reports showed.
                double speedBytesPerSec = (totalDownloaded - startByte) / stopwatch.Elapsed.TotalSeconds;
                progress.Report(new DownloadProgress(totalDownloaded, totalBytes, speedBytesPerSec, 100));
            }
        }
    }


    /// <summary>
    /// HttpRequestException also covers non-success statuses thrown by EnsureSuccessStatusCode, so
    /// those are retried too. Any other exception goes straight to the caller.
    /// </summary>
    private static bool IsRetriableError(Exception ex) =>
        ex is HttpRequestException ||
        ex is TaskCanceledException ||
        ex is IOException;

    /// <summary>
    /// Returns 0 for a missing file, otherwise its current length, which becomes the candidate
    /// resume offset.
    /// </summary>
    public long GetDownloadedBytes(string destinationPath)
    {
        if (!File.Exists(destinationPath))
            return 0;

        return new FileInfo(destinationPath).Length;
    }

    private static string? GetStoredETag(string destinationPath)
    {
        string etagPath = destinationPath + ".etag";
        if (!File.Exists(etagPath))
            return null;

        // Trimmed so stray whitespace or a trailing newline does not break the comparison with the
        // server tag.
        return File.ReadAllText(etagPath).Trim();
    }

    private static void StoreETag(string destinationPath, string etag)
    {
        // Overwrites any earlier tag for this destination.
        File.WriteAllText(destinationPath + ".etag", etag);
    }
}
