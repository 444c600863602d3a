using PelvaVex.Core.Integrity;
using PelvaVex.Core.Manifest;
using Xunit;
using static PelvaVex.Tests.TestSupport;

namespace PelvaVex.Tests;

public class IntegrityAndManifestTests
{
    [Fact]
    public async Task Sha256MatchesKnownDigestIgnoringCaseAndRejectsOthers()
    {
        var file = Path.Combine(TempDir(), "a.bin");
        await File.WriteAllTextAsync(file, "abc");
        var checker = new IntegrityChecker();
        const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        Assert.Equal(abc, await checker.ComputeSha256Async(file, default));
        Assert.True(await checker.VerifyFileHashAsync(file, abc.ToUpperInvariant(), default));
        Assert.False(await checker.VerifyFileHashAsync(file, new string('0', 64), default));
    }

    [Fact]
    public void ExtractPathMustStayInsideRoot()
    {
        var checker = new IntegrityChecker();
        var root = TempDir();
        Assert.True(checker.IsSafeExtractPath(root, Path.Combine(root, "Windows", "game.exe")));
        Assert.False(checker.IsSafeExtractPath(root, Path.Combine(root, "..", "x")));
        Assert.False(checker.IsSafeExtractPath(root, Path.Combine(root, "/etc/passwd")));
        Assert.False(checker.IsSafeExtractPath(root, root + "_sibling/x"));
    }

    [Fact]
    public void VersionsCompareBySemVerPrecedence()
    {
        var service = new ManifestService(new LocalFileManifestProvider(TempDir()));
        Assert.True(service.IsNewerVersion("1.0.9", "1.0.10"));
        Assert.False(service.IsNewerVersion("1.0.10", "1.0.9"));
        Assert.False(service.IsNewerVersion("1.0.0", "1.0.0"));
        Assert.True(service.MeetsMinimumVersion("1.0.2", "1.0.2"));
        Assert.False(service.MeetsMinimumVersion("1.0.2", "1.0.10"));
        Assert.ThrowsAny<Exception>(() => service.IsNewerVersion("unknown", "1.0.0"));
    }

    [Fact]
    public async Task LocalManifestIsReadAndAMissingOneFails()
    {
        var dir = TempDir();
        var service = new ManifestService(new LocalFileManifestProvider(dir));
        await Assert.ThrowsAsync<FileNotFoundException>(service.FetchManifestAsync);

        await File.WriteAllTextAsync(Path.Combine(dir, "manifest.json"),
            """{"version":"2","minVersion":"1.0.0","client":{"version":"1.2.3","minVersion":"1.0.0","path":"g.zip","checksum":"ab","url":"http://h/g.zip"}}""");
        var manifest = await service.FetchManifestAsync();
        Assert.Equal("1.2.3", manifest.Client.Version);
        Assert.Equal("g.zip", manifest.Client.Path);
        Assert.Null(manifest.Banners);
    }

    [Fact]
    public async Task HttpManifestIsReadFromCamelCaseJsonAndA404Fails()
    {
        using var server = new TestServer();
        using var client = new HttpClient();
        server.Files["/m/manifest.json"] = """
            {"version":"7","minVersion":"1.0.0","client":{"version":"1.2.3","minVersion":"1.0.0","path":"g.zip","checksum":"ab","url":"http://h/g.zip"},
             "banners":[{"imageUrl":"http://h/1.png","title":"T","description":"D","url":"https://example.com/n"}]}
            """u8.ToArray();
        var manifest = await new ManifestService(new HttpManifestProvider(client, server.Url + "/m")).FetchManifestAsync();
        Assert.Equal(("7", "ab"), (manifest.Version, manifest.Client.Checksum));
        Assert.Equal("http://h/1.png", Assert.Single(manifest.Banners!).ImageUrl);

        await Assert.ThrowsAsync<HttpRequestException>(new ManifestService(new HttpManifestProvider(client, server.Url + "/none")).FetchManifestAsync);
    }
}
