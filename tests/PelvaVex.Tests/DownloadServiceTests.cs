using System.Diagnostics;
using PelvaVex.Core.Download;
using Xunit;
using static PelvaVex.Tests.TestSupport;

namespace PelvaVex.Tests;

public class DownloadServiceTests
{
    private static readonly byte[] Body = Enumerable.Range(0, 50_000).Select(i => (byte)(i * 7)).ToArray();

    private static async Task<(TestServer Server, string Path)> Download(Action<TestServer> setup, byte[]? partial = null, string? storedETag = null, int bandwidthKBps = 0)
    {
        var server = new TestServer { ETag = "\"v1\"" };
        server.Files["/f.bin"] = Body;
        setup(server);
        var path = Path.Combine(TempDir(), "f.bin");
        if (partial != null) await File.WriteAllBytesAsync(path, partial);
        if (storedETag != null) await File.WriteAllTextAsync(path + ".etag", storedETag);
        using var client = new HttpClient();
        await new DownloadService(client, bandwidthKBps).DownloadFileAsync(server.Url + "/f.bin", path);
        server.Dispose();
        return (server, path);
    }

    [Fact]
    public async Task PartialFileWithMatchingETagResumesWithRange()
    {
        var (server, path) = await Download(_ => { }, Body[..20_000], "\"v1\"");
        Assert.Contains("GET /f.bin bytes=20000-", server.Requests);
        Assert.Equal(Body, await File.ReadAllBytesAsync(path));
        Assert.Equal("\"v1\"", await File.ReadAllTextAsync(path + ".etag"));
    }

    [Fact]
    public async Task ChangedETagStartsOver()
    {
        var (server, path) = await Download(s => s.ETag = "\"v2\"", new byte[20_000], "\"v1\"");
        Assert.Contains("GET /f.bin", server.Requests);
        Assert.Equal(Body, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task InterruptedDownloadStartsOverWhenTheServerFileChanged()
    {
        using var server = new TestServer { ETag = "\"v1\"" };
        server.Files["/f.bin"] = Body;
        var path = Path.Combine(TempDir(), "f.bin");
        using var client = new HttpClient();
        // At 8 KB/s the 50 KB take about five seconds, so the cancel after one interrupts them.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new DownloadService(client, 8).DownloadFileAsync(server.Url + "/f.bin", path, null, cancel.Token));
        Assert.InRange(new FileInfo(path).Length, 1, Body.Length - 1);

        var newer = Body.Concat(Body).Reverse().ToArray();
        (server.Files["/f.bin"], server.ETag) = (newer, "\"v2\"");
        await new DownloadService(client).DownloadFileAsync(server.Url + "/f.bin", path);
        Assert.Equal(newer, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task FullAnswerToRangeRequestRestartsWithoutDuplicatedBytes()
    {
        var (server, path) = await Download(s => s.HonourRange = false, Body[..20_000]);
        Assert.Contains("GET /f.bin bytes=20000-", server.Requests);
        Assert.Equal(Body, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task TransientFailureIsRetried()
    {
        var (server, path) = await Download(s => s.FailuresLeft = 1);
        Assert.Equal(2, server.Requests.Count(r => r.StartsWith("HEAD")));
        Assert.Equal(Body, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task BandwidthCapHoldsTheRate()
    {
        // 16 KB/s with a full bucket of 16 KB: the remaining ~33 KB need about two seconds.
        var stopwatch = Stopwatch.StartNew();
        var (_, path) = await Download(_ => { }, bandwidthKBps: 16);
        Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(1.5), stopwatch.Elapsed.ToString());
        Assert.Equal(Body, await File.ReadAllBytesAsync(path));

        // A cap below the 8 KB read buffer still lets each read through, at the capped rate.
        stopwatch.Restart();
        var (_, smallCapPath) = await Download(s => s.Files["/f.bin"] = Body[..6000], bandwidthKBps: 2).WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(1.5), stopwatch.Elapsed.ToString());
        Assert.Equal(Body[..6000], await File.ReadAllBytesAsync(smallCapPath));
    }
}
