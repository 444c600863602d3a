/*
 * Installs, updates and repairs the game client from a manifest, and reports the local install
 * state. Every public operation except GetStatusAsync funnels into InstallAsync. It downloads the
 * client file to a temp directory and checks its SHA-256 against the manifest checksum. It then
 * extracts a zip, or copies a single file, into a fresh extract directory, hands that directory to
 * UpdateService to replace the install path with a backup, and writes version.txt. GetStatusAsync
 * reads that same version.txt back, so ApplyUpdateAsync can skip work when versions already match;
 * progress from the download and extraction services is rescaled onto one 0-100 scale.
 */
using PelvaVex.Core.Ports;
using PelvaVex.Core.Integrity;
using PelvaVex.Settings;
using System.IO;
using System.IO.Compression;

namespace PelvaVex.Core.Update;

using Manifest = PelvaVex.Core.Ports.Manifest;

public class HttpUpdaterPort : IUpdaterPort
{
    private readonly IntegrityChecker _integrityChecker;
    private readonly UpdateService _updateService;
    private readonly Download.DownloadService _downloadService;
    private readonly string _tempDirectory;
    private readonly bool _preserveTempFiles;

    public HttpUpdaterPort(
        IntegrityChecker integrityChecker,
        UpdateService updateService,
        Download.DownloadService downloadService,
        string? tempDirectory = null,
        bool preserveTempFiles = false)
    {
        _integrityChecker = integrityChecker;
        _updateService = updateService;
        _downloadService = downloadService;
        // Defaults to a subfolder of the user's temp directory, and the directory is created here
        // so later downloads can write into it without checking.
        _tempDirectory = tempDirectory ?? Path.Combine(Path.GetTempPath(), "PelvaVex");
        _preserveTempFiles = preserveTempFiles;

        Directory.CreateDirectory(_tempDirectory);
    }

    public async Task EnsureInstalledAsync(Manifest manifest, LauncherSettings settings, 
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        await InstallAsync(manifest, settings, progress, cancellationToken);
    }

    public async Task ApplyUpdateAsync(Manifest manifest, LauncherSettings settings,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        // Install state comes from the files on disk each time, so a deleted executable makes this
        // throw even if a version was installed before.
        var status = await GetStatusAsync(settings);
        
        if (!status.IsInstalled)
        {
            throw new InvalidOperationException("ゲームがインストールされていません。先にインストールを実行してください。");
        }

        // バージョンが同じ場合は何もしない
        if (status.InstalledVersion == manifest.Client.Version)
        {
            // Reached only when the trimmed version.txt text equals the manifest version exactly
            // (ordinal, case-sensitive). A missing file gives null and an unreadable one gives
            // "unknown", so both fall through to a full install.
            progress?.Report(new ProgressInfo(100, 0, 0, 0, null, "既に最新バージョンです"));
            return;
        }

        // アップデートを実行
        await InstallAsync(manifest, settings, progress, cancellationToken);
    }

    /// <summary>
    /// Unlike ApplyUpdateAsync it neither requires an existing install nor compares versions, so it
    /// always re-downloads and replaces the install path.
    /// </summary>
    public async Task RepairAsync(Manifest manifest, LauncherSettings settings,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        // 修復はインストールと同じ処理
        await InstallAsync(manifest, settings, progress, cancellationToken);
    }

    public Task<LocalStatus> GetStatusAsync(LauncherSettings settings)
    {
        var installPath = settings.InstallPath;
        // An install counts as present only when the executable exists under the Windows
        // subfolder; the directory alone is not enough.
        var executablePath = Path.Combine(installPath, "Windows", "DranoRenZone.exe");
        var versionFilePath = Path.Combine(installPath, "version.txt");
        
        var isInstalled = Directory.Exists(installPath) && File.Exists(executablePath);
        string? installedVersion = null;
        long sizeBytes = 0;

        if (isInstalled)
        {
            // バージョン情報の取得（簡易版 - ファイルから読み込み）
            if (File.Exists(versionFilePath))
            {
                try
                {
                    // Trim strips trailing newlines or spaces so the stored text can match the
                    // manifest version exactly.
                    installedVersion = File.ReadAllText(versionFilePath).Trim();
                }
                catch (Exception)
                {
                    installedVersion = "unknown";
                }
            }

            // サイズ計算
            if (Directory.Exists(installPath))
            {
                var dirInfo = new DirectoryInfo(installPath);
                // Walks every file under the install path on each call, so the cost grows with the
                // size of the install.
                sizeBytes = GetDirectorySize(dirInfo);
            }
        }

        // All work above is synchronous; the result is only wrapped in a completed task to fit the
        // interface.
        return Task.FromResult(new LocalStatus(
            IsInstalled: isInstalled,
            InstalledVersion: installedVersion,
            InstallPath: installPath,
            InstalledSizeBytes: sizeBytes
        ));
    }

    /// <summary>
    /// インストールまたは修復
    /// </summary>
    private async Task InstallAsync(Manifest manifest, LauncherSettings settings,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        string? downloadPath = null;
        string? extractPath = null;

        try
        {
            progress?.Report(new ProgressInfo(0, 0, 0, 0, null, "ダウンロードを準備しています..."));

            // ダウンロードファイル名を取得
            var fileName = Path.GetFileName(manifest.Client.Path);
            // The download lands at a fixed name in the temp directory, so a leftover file from an
            // earlier run sits at the same path.
            downloadPath = Path.Combine(_tempDirectory, fileName);
            
            // 展開ディレクトリを準備
            extractPath = Path.Combine(_tempDirectory, "extracted_" + Guid.NewGuid().ToString("N"));

            // リトライ用に一時ファイルをクリーンアップ
            if (!_preserveTempFiles)
            {
                // The extract path is new for each call, so this pre-clean in practice removes an
                // earlier download of the same name and its .etag sidecar. With _preserveTempFiles
                // set, that earlier file is left in place.
                CleanupTempFiles(downloadPath, extractPath);
            }

            // ダウンロード
            await DownloadWithProgressAsync(manifest.Client.Url, downloadPath, progress, cancellationToken);

            // ファイル形式を確認
            progress?.Report(new ProgressInfo(50, 0, 0, 0, null, "ファイル形式を確認しています..."));
            // The format is judged from the file header, not the file name, and only after the
            // download has finished.
            var isZipFile = IsZipFile(downloadPath);

            // ファイル検証（ダウンロードファイルのハッシュ）
            progress?.Report(new ProgressInfo(50, 0, 0, 0, null, "ファイルの整合性を検証しています..."));
            // The hash covers the downloaded file as a whole, so a single-file download is
            // verified here the same way as a zip.
            var calculatedHash = await _integrityChecker.ComputeSha256Async(downloadPath, cancellationToken);
            
            // Case-insensitive comparison accepts the hex digest in either case. Any mismatch
            // throws before anything is extracted or the install path is touched.
            if (!string.Equals(calculatedHash, manifest.Client.Checksum, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"ダウンロードしたファイルのハッシュ検証に失敗しました\n\n" +
                    $"期待値: {manifest.Client.Checksum}\n" +
                    $"実際値: {calculatedHash}");
            }

            // ファイル形式に応じて展開/コピー
            if (isZipFile)
            {
                // The manifest checksum is passed on again; ExtractAndVerifyAsync reports its own
                // 0-100 progress, which is mapped to 55-75 overall.
                await ExtractWithProgressAsync(downloadPath, extractPath, manifest.Client.Checksum, progress, cancellationToken);
            }
            else
            {
                // ファイル（実行ファイルなど）の場合はコピー
                progress?.Report(new ProgressInfo(55, 0, 0, 0, null, "ファイルを準備しています..."));
                // A non-zip file is copied into the extract directory so UpdateService always
                // receives a directory, whatever the download format.
                Directory.CreateDirectory(extractPath);
                var targetPath = Path.Combine(extractPath, Path.GetFileName(downloadPath));
                File.Copy(downloadPath, targetPath, true);
                progress?.Report(new ProgressInfo(75, 0, 0, 0, null, "ファイルの準備が完了しました"));
            }

            // 展開したファイルでインストール先をバックアップ付きで置き換え
            progress?.Report(new ProgressInfo(75, 0, 0, 0, null, "インストール先を準備しています..."));
            var installPath = settings.InstallPath;

            // Runs only after the hash check succeeded; if it throws, the catch below reports
            // failure and version.txt keeps the old version.
            await _updateService.ReplaceWithBackupAsync(extractPath, installPath, cancellationToken);

            // バージョン情報を保存
            progress?.Report(new ProgressInfo(95, 0, 0, 0, null, "バージョン情報を保存しています..."));
            var versionFilePath = Path.Combine(installPath, "version.txt");
            // Written after the replace, so version.txt, which GetStatusAsync and ApplyUpdateAsync
            // read, names a version only once its files were put in place.
            await File.WriteAllTextAsync(versionFilePath, manifest.Client.Version, cancellationToken);

            progress?.Report(new ProgressInfo(100, 0, 0, 0, null, "インストールが完了しました"));
        }
        catch (Exception ex)
        {
            // Progress drops back to 0 with the error message, and the exception is rethrown
            // unchanged so callers still see the original failure.
            progress?.Report(new ProgressInfo(0, 0, 0, 0, null, $"インストールに失敗しました: {ex.Message}"));
            throw;
        }
        finally
        {
            // 残しておく設定の場合は一時ファイルを削除しない
            if (!_preserveTempFiles)
            {
                // Runs on success, failure and cancellation alike; null paths are skipped when
                // setup failed before they were built.
                CleanupTempFiles(downloadPath, extractPath);
            }
        }
    }

    /// <summary>
    /// ダウンロード
    /// </summary>
    private async Task DownloadWithProgressAsync(string url, string destinationPath,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        // The download percentage is halved and truncated, so 99.9% becomes 49 and the bar reaches
        // 50 only at the format-check step.
        var downloadProgress = new Progress<Download.DownloadProgress>(p =>
        {
            // 進捗全体の0-50%を使用
            var overallPercent = (int)(p.Percentage * 0.5);
            // Remaining time is remaining bytes divided by current speed: with 100 MB total, 40 MB
            // done and 2 MB/s, that is 60 MB / 2 MB/s = 30 seconds. Zero speed gives no estimate
            // instead of dividing by zero.
            var estimatedTime = p.SpeedBytesPerSecond > 0
                ? TimeSpan.FromSeconds((p.TotalBytes - p.BytesDownloaded) / p.SpeedBytesPerSecond)
                : (TimeSpan?)null;

            progress?.Report(new ProgressInfo(
                Percentage: overallPercent,
                BytesDownloaded: p.BytesDownloaded,
                TotalBytes: p.TotalBytes,
                SpeedBytesPerSecond: p.SpeedBytesPerSecond,
                EstimatedTimeRemaining: estimatedTime,
                CurrentOperation: $"ダウンロード中... ({FormatBytes(p.BytesDownloaded)} / {FormatBytes(p.TotalBytes)})"
            ));
        });

        // Cancellation is passed straight through, so a cancelled download throws out into
        // InstallAsync's catch and finally.
        await _downloadService.DownloadFileAsync(url, destinationPath, downloadProgress, cancellationToken);
    }

    /// <summary>
    /// 展開と検証
    /// </summary>
    private async Task ExtractWithProgressAsync(string zipPath, string extractPath, string expectedHash,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken)
    {
        // 展開進捗報告から全体進捗への変換（55-75%）
        var extractProgress = new Progress<int>(p =>
        {
            // Extraction percent is scaled into 55-75: p = 50 gives 55 + 10 = 65, and p = 100
            // gives 75.
            var overallPercent = 55 + (int)(p * 0.2);
            progress?.Report(new ProgressInfo(
                Percentage: overallPercent,
                BytesDownloaded: 0,
                TotalBytes: 0,
                SpeedBytesPerSecond: 0,
                EstimatedTimeRemaining: null,
                CurrentOperation: $"ファイルを展開しています... {p}%"
            ));
        });

        // Extraction and its hash check are left to UpdateService; this method only adapts the
        // progress reports.
        await _updateService.ExtractAndVerifyAsync(zipPath, extractPath, expectedHash, extractProgress, cancellationToken);
    }

    private long GetDirectorySize(DirectoryInfo directory)
    {
        long size = 0;
        try
        {
            // GetFiles with AllDirectories builds the whole list before the loop. An error there
            // leaves size at 0, while an error while reading a length keeps the sum so far.
            foreach (var file in directory.GetFiles("*", SearchOption.AllDirectories))
            {
                size += file.Length;
            }
        }
        catch
        {
            // アクセス権限なし等のエラーは無視
        }
        return size;
    }

    /// <summary>
    /// 一時ファイルをクリーンアップ
    /// </summary>
    private void CleanupTempFiles(params string?[] paths)
    {
        foreach (var path in paths)
        {
            // Null or empty entries are skipped, so callers can pass paths that were never
            // assigned.
            if (string.IsNullOrEmpty(path)) continue;

            try
            {
                // Each path is tried as both a file and a directory, so one helper removes both
                // the download and the extract tree.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                // ETag キャッシュファイルも削除
                var etagPath = path + ".etag";
                // Each path's .etag sidecar is removed too. The empty catch swallows errors per
                // path, so one locked file does not stop the rest.
                if (File.Exists(etagPath))
                {
                    File.Delete(etagPath);
                }
            }
            catch
            {
                // クリーンアップエラーは無視
            }
        }
    }

    /// <summary>
    /// バイト数を読みやすい形式にフォーマット
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int unitIndex = 0;

        // Divides by 1024 until the value is under 1024 or TB is reached: 1536 gives 1.5 KB, and 0
        // gives 0 B.
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        // The format 0.## drops trailing zeros and keeps at most two decimals.
        return $"{size:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// ファイルが zip ファイルかどうかを確認（ファイルヘッダーを検査）
    /// </summary>
    private static bool IsZipFile(string filePath)
    {
        try
        {
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // Files shorter than the 4-byte header are treated as non-zip rather than causing an
            // error.
            if (fileStream.Length < 4) return false;

            var buffer = new byte[4];
            // Only the first two bytes are fixed as "PK"; three values are accepted for the third
            // byte, and the fourth is not checked.
            if (fileStream.Read(buffer, 0, 4) != 4) return false;

            // ZIP ファイルのマジックナンバー: 0x504B0304 (PK\x03\x04)
            return buffer[0] == 0x50 && buffer[1] == 0x4B && 
                   (buffer[2] == 0x03 || buffer[2] == 0x05 || buffer[2] == 0x07);
        }
        catch
        {
            // Any open or read error reports non-zip instead of throwing.
            return false;
        }
    }
}
