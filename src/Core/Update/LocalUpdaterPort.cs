/*
 * Installs, updates and repairs the client from a ZIP kept under a local data folder, and reports
 * what is installed. All three public install methods run InstallAsync: find the archive named by
 * the manifest, check its hash, extract it into a fresh temporary folder, let
 * UpdateService.ReplaceWithBackupAsync swap that folder into the install path, then write the
 * manifest version to version.txt. GetStatusAsync reads that file back, along with the
 * executable's presence and the folder size.
 */
using PelvaVex.Core.Integrity;
using PelvaVex.Core.Ports;
using PelvaVex.Settings;
using System.Text.Json;
using System.IO.Compression;

namespace PelvaVex.Core.Update;

using Manifest = PelvaVex.Core.Ports.Manifest;

/// <summary>
/// Local file-based implementation of IUpdaterPort
/// Uses LocalData folder as the source for installation files
/// </summary>
public class LocalUpdaterPort : IUpdaterPort
{
    private readonly IntegrityChecker _integrityChecker;
    private readonly UpdateService _updateService;
    /// <summary>
    /// Base folder for manifest.Client.Path; the default "LocalData" is relative, so it resolves
    /// against the process's current directory.
    /// </summary>
    private readonly string _localDataPath;

    public LocalUpdaterPort(IntegrityChecker integrityChecker, UpdateService updateService, string localDataPath = "LocalData")
    {
        _integrityChecker = integrityChecker;
        _updateService = updateService;
        _localDataPath = localDataPath;
    }

    /// <summary>
    /// Ensure, apply-update and repair all delegate to InstallAsync unchanged, so each does a full
    /// verify, extract and replace of the whole install folder.
    /// </summary>
    public async Task EnsureInstalledAsync(
        Manifest manifest,
        LauncherSettings settings,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await InstallAsync(manifest, settings, progress, cancellationToken);
    }

    public async Task ApplyUpdateAsync(
        Manifest manifest,
        LauncherSettings settings,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await InstallAsync(manifest, settings, progress, cancellationToken);
    }

    public async Task RepairAsync(
        Manifest manifest,
        LauncherSettings settings,
        IProgress<ProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await InstallAsync(manifest, settings, progress, cancellationToken);
    }

    /// <summary>
    /// The install counts as present only when Windows\DranoRenZone.exe exists under it. A missing
    /// version.txt leaves the version null, and an unreadable one gives "unknown". All work here is
    /// synchronous and is returned as a completed task.
    /// </summary>
    public Task<LocalStatus> GetStatusAsync(LauncherSettings settings)
    {
        var installPath = settings.InstallPath;
        var exePath = Path.Combine(installPath, "Windows", "DranoRenZone.exe");
        var versionPath = Path.Combine(installPath, "version.txt");

        var isInstalled = Directory.Exists(installPath) && File.Exists(exePath);
        string? currentVersion = null;
        long sizeBytes = 0;

        if (isInstalled)
        {
            if (File.Exists(versionPath))
            {
                try
                {
                    currentVersion = File.ReadAllText(versionPath).Trim();
                }
                catch
                {
                    currentVersion = "unknown";
                }
            }

            if (Directory.Exists(installPath))
            {
                var dir = new DirectoryInfo(installPath);
                sizeBytes = GetDirectorySize(dir);
            }
        }

        return Task.FromResult(new LocalStatus(isInstalled, currentVersion, installPath, sizeBytes));
    }

    private async Task InstallAsync(
        Manifest manifest,
        LauncherSettings settings,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            progress?.Report(new ProgressInfo(0, 0, 0, 0, null, "インストールを準備しています..."));

            // A missing archive stops the install before anything is written.
            var zipPath = Path.Combine(_localDataPath, manifest.Client.Path);
            if (!File.Exists(zipPath))
            {
                throw new FileNotFoundException($"インストールファイルが見つかりません: {zipPath}");
            }

            progress?.Report(new ProgressInfo(10, 0, 0, 0, null, "ハッシュを検証しています..."));

            // The hash is checked before extraction, so a mismatched archive never reaches the
            // temporary folder or the install path.
            var isValid = await _integrityChecker.VerifyFileHashAsync(
                zipPath,
                manifest.Client.Checksum,
                cancellationToken);

            if (!isValid)
            {
                throw new InvalidOperationException("ファイルのハッシュ検証に失敗しました");
            }

            progress?.Report(new ProgressInfo(30, 0, 0, 0, null, "インストール先を準備しています..."));

            // Each run extracts into its own folder, named with a new GUID in its 32-digit "N"
            // form under the system temp directory.
            var installPath = settings.InstallPath;

            // Extract to temporary directory first to enable rollback on failure
            var tempExtractPath = Path.Combine(
                Path.GetTempPath(),
                "PelvaVex",
                "extracted_" + Guid.NewGuid().ToString("N"));

            try
            {
                Directory.CreateDirectory(tempExtractPath);

                progress?.Report(new ProgressInfo(50, 0, 0, 0, null, "ファイルを展開しています..."));

                // Extract with progress reporting
                await ExtractZipWithProgressAsync(zipPath, tempExtractPath, progress, cancellationToken);

                progress?.Report(new ProgressInfo(75, 0, 0, 0, null, "インストール先にファイルをコピーしています..."));

                // Replace with backup and rollback on failure
                await _updateService.ReplaceWithBackupAsync(tempExtractPath, installPath, cancellationToken);
            }
            finally
            {
                // Clean up temporary directory
                if (Directory.Exists(tempExtractPath))
                {
                    try
                    {
                        // The temporary extraction is removed whether replacement succeeded or
                        // threw; a failed delete is swallowed, so it cannot replace the exception
                        // in flight or fail a finished install.
                        Directory.Delete(tempExtractPath, true);
                    }
                    catch
                    {
                        // Ignore cleanup errors
                    }
                }
            }

            progress?.Report(new ProgressInfo(90, 0, 0, 0, null, "インストールを完了しています..."));

            var versionPath = Path.Combine(installPath, "version.txt");
            // Written only after replacement succeeds; GetStatusAsync later reads this as the
            // current version.
            await File.WriteAllTextAsync(versionPath, manifest.Client.Version, cancellationToken);

            progress?.Report(new ProgressInfo(100, 0, 0, 0, null, "インストールが完了しました"));
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access-denied failures get a longer message listing likely causes, with the
            // exception text appended. Progress is reported at 0 and the exception is rethrown.
            progress?.Report(new ProgressInfo(0, 0, 0, 0, null,
                $"インストールに失敗しました: アクセスが拒否されました\n\n" +
                $"以下を確認してください:\n" +
                $"- ゲームが起動中の場合は終了してください\n" +
                $"- エクスプローラーでインストールフォルダを開いている場合は閉じてください\n" +
                $"- ウイルス対策ソフトが干渉している可能性があります\n\n" +
                $"詳細: {ex.Message}"));
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception, cancellation included, is reported at 0 percent and rethrown
            // unchanged.
            progress?.Report(new ProgressInfo(0, 0, 0, 0, null, $"インストールに失敗しました: {ex.Message}"));
            throw;
        }
    }

    private async Task ExtractZipWithProgressAsync(
        string zipPath,
        string destinationPath,
        IProgress<ProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        // The token is checked before each entry, so cancellation stops between entries and leaves
        // already extracted files in the temporary folder.
        await Task.Run(() =>
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
            var totalEntries = archive.Entries.Count;
            var currentEntry = 0;

            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Report progress for each entry
                var overallProgress = 50 + (int)((double)currentEntry / totalEntries * 40);
                // Maps the entry index into 50 to 89. With 8 entries, zero-based entry 4 reports
                // 50 + 4/8*40 = 70. Reporting happens before each extraction, so the last value
                // stays below 90.
                progress?.Report(new ProgressInfo(
                    overallProgress,
                    0, 0, 0, null,
                    $"展開中: {entry.FullName}"));

                var destinationFilePath = Path.Combine(destinationPath, entry.FullName);

                // One entry rejected by IsSafeExtractPath aborts the whole extraction before
                // anything is written for it.
                if (!_integrityChecker.IsSafeExtractPath(destinationPath, destinationFilePath))
                {
                    throw new InvalidOperationException($"アーカイブ内のパスが展開先の外を指しています: {entry.FullName}");
                }

                // An empty Name marks a directory entry, so only the folder is created. File
                // entries get their parent folder first and overwrite any earlier file at that
                // path.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destinationFilePath);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath)!);
                    entry.ExtractToFile(destinationFilePath, overwrite: true);
                }

                currentEntry++;
            }
        }, cancellationToken);
    }

    private long GetDirectorySize(DirectoryInfo directory)
    {
        long size = 0;
        try
        {
            // An error partway through ends the loop, so the size returned is whatever was
            // totalled before it.
            foreach (var file in directory.GetFiles("*", SearchOption.AllDirectories))
            {
                size += file.Length;
            }
        }
        catch
        {
            // Ignore errors when calculating size
        }
        return size;
    }
}
