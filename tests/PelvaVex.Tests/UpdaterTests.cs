using PelvaVex.Core.Download;
using PelvaVex.Core.Integrity;
using PelvaVex.Core.Ports;
using PelvaVex.Core.Update;
using PelvaVex.Settings;
using Xunit;
using static PelvaVex.Tests.TestSupport;

namespace PelvaVex.Tests;

public class UpdaterTests : IDisposable
{
    private const string Exe = "Windows/DranoRenZone.exe";
    private readonly TestServer _server = new();
    private readonly HttpClient _client = new();
    private readonly List<ProgressInfo> _reports = new();
    private readonly LauncherSettings _settings = new(Path.Combine(TempDir(), "game"), 0, true);
    private readonly IProgress<ProgressInfo> _progress;

    public UpdaterTests() => _progress = new Recorder(_reports);

    public void Dispose()
    {
        _server.Dispose();
        _client.Dispose();
    }

    private sealed class Recorder(List<ProgressInfo> reports) : IProgress<ProgressInfo>
    {
        public void Report(ProgressInfo value) { lock (reports) reports.Add(value); }
    }

    // Composed the way MainWindow composes the HTTP port.
    private HttpUpdaterPort HttpPort()
    {
        var checker = new IntegrityChecker();
        return new HttpUpdaterPort(checker, new UpdateService(checker), new DownloadService(_client), TempDir());
    }

    private Manifest Serve(string version, byte[] package, string name = "DranoRenZone.zip", string? checksum = null)
    {
        _server.Files["/" + name] = package;
        return new Manifest("1", "1.0.0", new AppInfo(version, "1.0.0", name, checksum ?? Sha256(package), $"{_server.Url}/{name}"));
    }

    private string InstallFile(string relative) => Path.Combine(_settings.InstallPath, relative);

    [Fact]
    public async Task HttpInstallExtractsZipWritesVersionAndEndsAt100()
    {
        await HttpPort().EnsureInstalledAsync(Serve("1.0.0", Zip((Exe, "game"))), _settings, _progress, default);
        Assert.Equal("game", File.ReadAllText(InstallFile(Exe)));
        Assert.Equal("1.0.0", File.ReadAllText(InstallFile("version.txt")));
        Assert.Equal(100, _reports.Max(r => r.Percentage));
        var status = await HttpPort().GetStatusAsync(_settings);
        Assert.True(status.IsInstalled);
        Assert.Equal("1.0.0", status.InstalledVersion);
    }

    [Fact]
    public async Task HttpInstallCopiesASingleNonZipFileAsItIs()
    {
        await HttpPort().EnsureInstalledAsync(Serve("1.0.0", "plain"u8.ToArray(), "tool.bin"), _settings, null, default);
        Assert.Equal("plain", File.ReadAllText(InstallFile("tool.bin")));
    }

    [Fact]
    public async Task HttpInstallWithChecksumMismatchThrowsAndLeavesInstallPathAlone()
    {
        Directory.CreateDirectory(_settings.InstallPath);
        File.WriteAllText(InstallFile("keep.txt"), "old");
        var manifest = Serve("1.0.0", Zip((Exe, "game")), checksum: new string('0', 64));
        await Assert.ThrowsAsync<InvalidOperationException>(() => HttpPort().EnsureInstalledAsync(manifest, _settings, _progress, default));
        Assert.Equal(new[] { InstallFile("keep.txt") }, Directory.GetFileSystemEntries(_settings.InstallPath));
        Assert.Equal(0, _reports[^1].Percentage);
    }

    [Fact]
    public async Task UpdateNeedsAnInstallSkipsTheSameVersionAndReplacesFilesForANewOne()
    {
        var port = HttpPort();
        var v1 = Serve("1.0.0", Zip((Exe, "v1"), ("Windows/old.dat", "old")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => port.ApplyUpdateAsync(v1, _settings, null, default));

        await port.EnsureInstalledAsync(v1, _settings, null, default);
        var requests = _server.Requests.Count;
        await port.ApplyUpdateAsync(v1, _settings, _progress, default);
        Assert.Equal(requests, _server.Requests.Count);
        Assert.Equal("既に最新バージョンです", _reports[^1].CurrentOperation);

        await port.ApplyUpdateAsync(Serve("1.1.0", Zip((Exe, "v2"))), _settings, null, default);
        Assert.Equal("v2", File.ReadAllText(InstallFile(Exe)));
        Assert.False(File.Exists(InstallFile("Windows/old.dat")));
        Assert.Equal("1.1.0", File.ReadAllText(InstallFile("version.txt")));
    }

    [Fact]
    public async Task RepairRestoresADeletedFile()
    {
        var port = HttpPort();
        var manifest = Serve("1.0.0", Zip((Exe, "game")));
        await port.EnsureInstalledAsync(manifest, _settings, null, default);
        File.Delete(InstallFile(Exe));
        await port.RepairAsync(manifest, _settings, null, default);
        Assert.Equal("game", File.ReadAllText(InstallFile(Exe)));
    }

    private async Task<LocalUpdaterPort> LocalPort(byte[]? package)
    {
        var dataPath = TempDir();
        if (package != null) await File.WriteAllBytesAsync(Path.Combine(dataPath, "DranoRenZone.zip"), package);
        var checker = new IntegrityChecker();
        return new LocalUpdaterPort(checker, new UpdateService(checker), dataPath);
    }

    private static Manifest LocalManifest(byte[] package) =>
        new("1", "1.0.0", new AppInfo("1.0.0", "1.0.0", "DranoRenZone.zip", Sha256(package), ""));

    [Fact]
    public async Task LocalInstallCopiesThePackageFromTheDataPath()
    {
        var package = Zip((Exe, "game"));
        await (await LocalPort(package)).EnsureInstalledAsync(LocalManifest(package), _settings, _progress, default);
        Assert.Equal("game", File.ReadAllText(InstallFile(Exe)));
        Assert.Equal("1.0.0", File.ReadAllText(InstallFile("version.txt")));
        Assert.Equal(100, _reports[^1].Percentage);
    }

    [Fact]
    public async Task LocalInstallFailsOnAMissingPackageOrAnEntryOutsideTheFolder()
    {
        var package = Zip((Exe, "game"));
        await Assert.ThrowsAsync<FileNotFoundException>(async () =>
            await (await LocalPort(null)).EnsureInstalledAsync(LocalManifest(package), _settings, null, default));

        Directory.CreateDirectory(_settings.InstallPath);
        File.WriteAllText(InstallFile("keep.txt"), "old");
        var evilName = "evil_" + Guid.NewGuid().ToString("N") + ".txt";
        var evil = Zip((Exe, "game"), ("../" + evilName, "x"));
        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await (await LocalPort(evil)).EnsureInstalledAsync(LocalManifest(evil), _settings, null, default));
        Assert.Equal(new[] { InstallFile("keep.txt") }, Directory.GetFileSystemEntries(_settings.InstallPath));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "PelvaVex", evilName)));
    }

    [Fact]
    public async Task FailingCopyRollsTheDestinationBack()
    {
        var root = TempDir();
        var source = Directory.CreateDirectory(Path.Combine(root, "new")).FullName;
        var destination = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        File.WriteAllText(Path.Combine(destination, "a.txt"), "old");
        File.WriteAllText(Path.Combine(source, "a.txt"), "new");
        // A link to nothing cannot be copied, so step 3 fails after the destination was cleared.
        File.CreateSymbolicLink(Path.Combine(source, "broken"), Path.Combine(root, "missing"));

        await Assert.ThrowsAnyAsync<IOException>(() => new UpdateService(new IntegrityChecker()).ReplaceWithBackupAsync(source, destination));
        Assert.Equal(new[] { Path.Combine(destination, "a.txt") }, Directory.GetFileSystemEntries(destination));
        Assert.Equal("old", File.ReadAllText(Path.Combine(destination, "a.txt")));
        Assert.Equal(new[] { destination, source }, Directory.GetDirectories(root).Order());
    }

    [Fact]
    public async Task FailingBackupLeavesTheInstallationAsItWas()
    {
        var root = TempDir();
        var source = Directory.CreateDirectory(Path.Combine(root, "new")).FullName;
        var destination = Directory.CreateDirectory(Path.Combine(root, "game")).FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "new");
        var save = Path.Combine(Directory.CreateDirectory(Path.Combine(destination, "Data")).FullName, "save.txt");
        File.WriteAllText(save, "old");
        // Top-level files are copied before folders, so the backup fails before it reaches Data.
        File.CreateSymbolicLink(Path.Combine(destination, "broken"), Path.Combine(root, "missing"));

        await Assert.ThrowsAnyAsync<IOException>(() => new UpdateService(new IntegrityChecker()).ReplaceWithBackupAsync(source, destination));
        Assert.Equal("old", File.ReadAllText(save));
        Assert.Equal(new[] { destination, source }, Directory.GetDirectories(root).Order());
    }
}
