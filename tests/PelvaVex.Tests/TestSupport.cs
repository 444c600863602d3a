using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(PelvaVex.Tests.TestSupport))]

namespace PelvaVex.Tests;

public static class TestSupport
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static string TempDir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pvtest_" + Guid.NewGuid().ToString("N"))).FullName;

    public static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        return memory.ToArray();
    }

    public static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Runs the body with environment variables set, restoring their old values afterwards.
    /// </summary>
    public static async Task WithEnvironment(Dictionary<string, string?> variables, Func<Task> body)
    {
        var old = variables.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        try
        {
            foreach (var (key, value) in variables) Environment.SetEnvironmentVariable(key, value);
            await body();
        }
        finally
        {
            foreach (var (key, value) in old) Environment.SetEnvironmentVariable(key, value);
        }
    }
}

/// <summary>
/// Serves in-memory files on 127.0.0.1 with HEAD, GET, byte ranges and an optional ETag.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Requests { get; } = new();
    public string? ETag { get; set; }
    public bool HonourRange { get; set; } = true;
    public int FailuresLeft { get; set; }
    public string Url { get; }

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                try { Handle(context.Request, context.Response); } finally { context.Response.Close(); }
            }
        });
    }

    private void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var range = request.Headers["Range"];
        lock (Requests) Requests.Add($"{request.HttpMethod} {request.Url!.AbsolutePath} {range}".Trim());
        if (FailuresLeft > 0)
        {
            FailuresLeft--;
            response.StatusCode = 503;
            return;
        }
        if (!Files.TryGetValue(request.Url.AbsolutePath, out var body))
        {
            response.StatusCode = 404;
            return;
        }
        if (ETag != null) response.AddHeader("ETag", ETag);
        response.AddHeader("Accept-Ranges", "bytes");
        var start = 0;
        if (range != null && HonourRange)
        {
            start = int.Parse(range["bytes=".Length..].TrimEnd('-'));
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{body.Length - 1}/{body.Length}");
        }
        response.ContentLength64 = body.Length - start;
        if (request.HttpMethod != "HEAD") response.OutputStream.Write(body, start, body.Length - start);
    }

    public void Dispose() => _listener.Close();
}
