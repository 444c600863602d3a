/*
 * Swaps new files into an install folder behind a backup, and separately extracts a hash-checked
 * ZIP. ReplaceWithBackupAsync copies the current folder aside, deletes it with retries and copies
 * the source in. It drops the backup on success, and if a step after a complete backup throws,
 * Rollback restores it. ExtractAndVerifyAsync compares IntegrityChecker's SHA-256 of the archive
 * with the expected value before writing anything, then extracts file entries with percentage
 * progress.
 */
using PelvaVex.Core.Integrity;
using System.IO.Compression;

namespace PelvaVex.Core.Update;

/// <summary>
/// Service for handling update operations including ZIP extraction, file replacement, and backup/rollback
/// </summary>
public class UpdateService
{
    private readonly IntegrityChecker _integrityChecker;
    /// <summary>
    /// With 3 tries and 1000 ms between them, a locked folder adds about two seconds before the
    /// error escapes.
    /// </summary>
    private const int MaxRetries = 3;
    private const int RetryDelayMs = 1000;

    public UpdateService(IntegrityChecker integrityChecker)
    {
        _integrityChecker = integrityChecker;
    }

    /// <summary>
    /// Extracts ZIP archive, verifies its integrity, and extracts to destination path
    /// </summary>
    public async Task ExtractAndVerifyAsync(
        string zipPath,
        string destinationPath,
        string expectedHash,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The comparison ignores letter case. On a mismatch, both values go into the message and
        // nothing is extracted.
        var computedHash = await _integrityChecker.ComputeSha256Async(zipPath, cancellationToken);
        if (!string.Equals(computedHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"ZIP file hash verification failed\n\n" +
                $"期待値: {expectedHash}\n" +
                $"実際値: {computedHash}");
        }

        // Create destination directory if it doesn't exist
        Directory.CreateDirectory(destinationPath);

        // Extract the ZIP archive
        using var archive = ZipFile.OpenRead(zipPath);
        var totalEntries = archive.Entries.Count;
        var currentEntry = 0;

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Directory entries are skipped, and folders appear only as parents of file entries,
            // so an empty folder in the archive is not reproduced.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            var destinationFilePath = Path.Combine(destinationPath, entry.FullName);

            // A rejected entry aborts extraction, leaving earlier entries already written.
            if (!_integrityChecker.IsSafeExtractPath(destinationPath, destinationFilePath))
            {
                throw new InvalidOperationException($"Unsafe extract path detected (ZipSlip attack): {entry.FullName}");
            }

            var entryDirectory = Path.GetDirectoryName(destinationFilePath);
            if (!string.IsNullOrEmpty(entryDirectory))
            {
                Directory.CreateDirectory(entryDirectory);
            }

            entry.ExtractToFile(destinationFilePath, overwrite: true);
            currentEntry++;
            // Integer percent over all entries, skipped directories included. With 4 entries, one
            // of them a directory, the files report 25, 50 and 75, and the final Report(100)
            // completes it.
            progress?.Report((currentEntry * 100) / totalEntries);
        }

        // Final progress report
        progress?.Report(100);
    }

    /// <summary>
    /// Replaces destination directory with source directory, creating a backup first
    /// </summary>
    public async Task ReplaceWithBackupAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(sourcePath))
        {
            throw new DirectoryNotFoundException($"Source directory not found: {sourcePath}");
        }

        // Create backup path with timestamp
        var backupPath = destinationPath + "_backup_" + DateTime.Now.ToString("yyyyMMddHHmmss");

        // Set only after the whole copy finishes; the catch uses it to decide between restoring
        // from the backup and discarding a partial one.
        var backupComplete = false;
        try
        {
            // Step 1: Create backup of existing destination directory
            if (Directory.Exists(destinationPath))
            {
                // The backup runs before any deletion, so the old files exist in two places until
                // the new ones are in.
                await Task.Run(() => CopyDirectory(destinationPath, backupPath, true), cancellationToken);
                backupComplete = true;
            }

            // Step 2: Delete existing destination directory
            if (Directory.Exists(destinationPath))
            {
                await DeleteDirectoryWithRetryAsync(destinationPath, cancellationToken);
            }

            // Step 3: Copy new files from source to destination
            await Task.Run(() => CopyDirectory(sourcePath, destinationPath, true), cancellationToken);

            // Step 4: Delete backup on success
            if (Directory.Exists(backupPath))
            {
                Directory.Delete(backupPath, true);
            }
        }
        catch (Exception)
        {
            // Step 5: Rollback on failure, only from a complete backup. A backup that failed partway
            // is removed, and the destination, not yet touched, stays as it was.
            if (backupComplete && Directory.Exists(backupPath))
            {
                Rollback(backupPath, destinationPath);
            }
            else if (Directory.Exists(backupPath))
            {
                Directory.Delete(backupPath, true);
            }
            throw;
        }
    }

    /// <summary>
    /// Restores the original directory from backup
    /// </summary>
    public void Rollback(string backupPath, string originalPath)
    {
        // A missing backup throws before the original path is touched.
        if (!Directory.Exists(backupPath))
        {
            throw new DirectoryNotFoundException($"Backup directory not found: {backupPath}");
        }

        // Restores by deleting whatever sits at the original path, copying the backup back and
        // then removing it. Any failure is wrapped with the cause as inner exception, and the
        // backup folder may then remain.
        try
        {
            // Remove the failed installation
            if (Directory.Exists(originalPath))
            {
                Directory.Delete(originalPath, true);
            }

            // Restore from backup
            CopyDirectory(backupPath, originalPath, true);

            // Clean up backup after successful rollback
            Directory.Delete(backupPath, true);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Rollback failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Copies files with overwrite and recreates each subfolder by recursion. Files already at the
    /// destination with no counterpart in the source are left in place.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir, bool recursive)
    {
        var dir = new DirectoryInfo(sourceDir);

        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException($"Source directory not found: {dir.FullName}");
        }

        Directory.CreateDirectory(destDir);

        // Copy files
        foreach (var file in dir.GetFiles())
        {
            var targetPath = Path.Combine(destDir, file.Name);
            file.CopyTo(targetPath, true);
        }

        // Copy subdirectories
        if (recursive)
        {
            foreach (var subDir in dir.GetDirectories())
            {
                var targetPath = Path.Combine(destDir, subDir.Name);
                CopyDirectory(subDir.FullName, targetPath, true);
            }
        }
    }

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are retried. With MaxRetries 3, the first
    /// two failures wait and retry, and a third failure's exception passes the catch filters and
    /// escapes. Cancellation during a wait throws from Task.Delay.
    /// </summary>
    private static async Task DeleteDirectoryWithRetryAsync(string path, CancellationToken cancellationToken)
    {
        var retryCount = 0;
        while (retryCount < MaxRetries)
        {
            try
            {
                Directory.Delete(path, true);
                return;
            }
            catch (IOException) when (retryCount < MaxRetries - 1)
            {
                retryCount++;
                await Task.Delay(RetryDelayMs, cancellationToken);
            }
            catch (UnauthorizedAccessException) when (retryCount < MaxRetries - 1)
            {
                // Try to remove read-only attributes
                retryCount++;
                RemoveReadOnlyAttribute(path);
                await Task.Delay(RetryDelayMs, cancellationToken);
            }
        }

        throw new IOException($"Failed to delete directory after {MaxRetries} retries: {path}");
    }

    /// <summary>
    /// Clears the read-only flag on every file and subfolder below path, but not on path itself.
    /// </summary>
    private static void RemoveReadOnlyAttribute(string path)
    {
        var dir = new DirectoryInfo(path);
        foreach (var file in dir.GetFiles("*", SearchOption.AllDirectories))
        {
            if (file.IsReadOnly)
            {
                file.IsReadOnly = false;
            }
        }

        foreach (var subDir in dir.GetDirectories("*", SearchOption.AllDirectories))
        {
            if ((subDir.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                subDir.Attributes &= ~FileAttributes.ReadOnly;
            }
        }
    }
}
