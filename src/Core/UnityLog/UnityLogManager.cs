using System.Diagnostics;
using System.IO.Compression;

namespace PelvaVex.Core.UnityLog;

/// <summary>
/// Unity Logger utility for collecting game logs and crash dumps
/// Supports Windows only
/// </summary>
public class UnityLogManager
{
    private readonly string _companyName;
    private readonly string _productName;

    /// <summary>
    /// Null or empty names are allowed; the ! only suppresses nullable warnings. Such names make
    /// both lookups skip straight to the fallbacks.
    /// </summary>
    public UnityLogManager(string? companyName = null, string? productName = null)
    {
        _companyName = companyName!;
        _productName = productName!;
    }

    /// <summary>
    /// Gets the Player log file path for the game
    /// </summary>
    public string? GetPlayerLogPath(string gameInstallPath)
    {
        // Strategy 1: Use explicit company/product names if provided
        if (!string.IsNullOrEmpty(_companyName) && !string.IsNullOrEmpty(_productName))
        {
            // The first strategy whose Player.log exists wins; later strategies are tried only on
            // a miss.
            var logPath = GetLogPathForCompanyAndProduct(_companyName, _productName);
            if (File.Exists(logPath))
            {
                return logPath;
            }
        }

        // Strategy 2: Detect from game executable metadata
        var exePath = FindGameExecutable(gameInstallPath);
        if (exePath != null)
        {
            // The exe's CompanyName and ProductName are used as the LocalLow folder names.
            var (company, product) = GetGameMetadataFromExecutable(exePath);
            if (!string.IsNullOrEmpty(company) && !string.IsNullOrEmpty(product))
            {
                var logPath = GetLogPathForCompanyAndProduct(company, product);
                if (File.Exists(logPath))
                {
                    return logPath;
                }
            }
        }

        // Strategy 3: Search for log files in AppData\LocalLow
        var foundLogPath = SearchLogInLocalLow();
        // This fallback is not tied to this game: it returns the newest Player.log under any
        // LocalLow folder.
        if (foundLogPath != null)
        {
            return foundLogPath;
        }

        return null;
    }

    /// <summary>
    /// Gets crash dump file paths
    /// </summary>
    public string[] GetCrashDumpPaths(string gameInstallPath)
    {
        var crashPaths = new List<string>();

        // Check explicit company/product paths
        if (!string.IsNullOrEmpty(_companyName) && !string.IsNullOrEmpty(_productName))
        {
            var crashFolder = GetCrashFolderForCompanyAndProduct(_companyName, _productName);
            if (Directory.Exists(crashFolder))
            {
                crashPaths.AddRange(GetCrashFilesFromFolder(crashFolder));
            }
        }

        // Fallback: Detect from game executable metadata
        if (crashPaths.Count == 0)
        {
            var exePath = FindGameExecutable(gameInstallPath);
            if (exePath != null)
            {
                var (company, product) = GetGameMetadataFromExecutable(exePath);
                if (!string.IsNullOrEmpty(company) && !string.IsNullOrEmpty(product))
                {
                    var crashFolder = GetCrashFolderForCompanyAndProduct(company, product);
                    if (Directory.Exists(crashFolder))
                    {
                        crashPaths.AddRange(GetCrashFilesFromFolder(crashFolder));
                    }
                }
            }
        }

        // Search for crash folders in LocalLow if still not found
        if (crashPaths.Count == 0)
        {
            // The LocalLow-wide search may return files from any product and is capped at the 10
            // newest.
            crashPaths.AddRange(SearchCrashFilesInLocalLow());
        }

        return crashPaths.ToArray();
    }

    /// <summary>
    /// Creates a ZIP archive of the collected logs
    /// </summary>
    public void CreateLogArchive(string[] logPaths, string outputZipPath)
    {
        // Delete existing archive if it exists
        if (File.Exists(outputZipPath))
        {
            // An existing archive is replaced, never appended to.
            File.Delete(outputZipPath);
        }

        // Create ZIP archive
        using var archive = System.IO.Compression.ZipFile.Open(outputZipPath, ZipArchiveMode.Create);
        foreach (var logPath in logPaths)
        {
            // Paths that do not exist are skipped silently, so the archive can end up empty.
            if (File.Exists(logPath))
            {
                // Entries are flattened to file names only; folder structure is not kept.
                var entryName = Path.GetFileName(logPath);
                archive.CreateEntryFromFile(logPath, entryName);
            }
        }
    }

    /// <summary>
    /// Opens the log folder in file manager
    /// </summary>
    public void OpenLogFolder(string logFolderPath)
    {
        if (Directory.Exists(logFolderPath))
        {
            // UseShellExecute makes the OS open the folder in its default file manager. A missing
            // folder does nothing.
            Process.Start(new ProcessStartInfo
            {
                FileName = logFolderPath,
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// Gets the log folder path (for opening in file manager)
    /// </summary>
    public string? GetLogFolderPath(string gameInstallPath)
    {
        // Try to find the Player.log path first
        var logPath = GetPlayerLogPath(gameInstallPath);
        if (logPath == null)
        {
            return null;
        }

        // Return the parent directory (log folder)
        return Path.GetDirectoryName(logPath);
    }

    private static string GetLogPathForCompanyAndProduct(string company, string product)
    {
        // Unity standard path: %USERPROFILE%\AppData\LocalLow\[company]\[product]\Player.log
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(userProfile, "AppData", "LocalLow", company, product, "Player.log");
    }

    private static string GetCrashFolderForCompanyAndProduct(string company, string product)
    {
        // Unity standard path: %USERPROFILE%\AppData\LocalLow\[company]\[product]\Crashes
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(userProfile, "AppData", "LocalLow", company, product, "Crashes");
    }

    private static string? FindGameExecutable(string gameInstallPath)
    {
        if (!Directory.Exists(gameInstallPath))
        {
            return null;
        }

        // Try Windows subdirectory pattern first
        var winExe = Path.Combine(gameInstallPath, "Windows", "DranoRenZone.exe");
        if (File.Exists(winExe))
        {
            return winExe;
        }

        // Look for .exe files (excluding UnityCrashHandler)
        var exeFiles = Directory.GetFiles(gameInstallPath, "*.exe", SearchOption.AllDirectories)
            .Where(f => !Path.GetFileName(f).StartsWith("UnityCrashHandler", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (exeFiles.Length == 0)
        {
            return null;
        }

        // Return the first matching executable
        return exeFiles[0];
    }

    private static (string? Company, string? Product) GetGameMetadataFromExecutable(string exePath)
    {
        try
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
            // Either value may be null or empty; callers require both. Any read error yields
            // (null, null).
            return (versionInfo.CompanyName, versionInfo.ProductName);
        }
        catch
        {
            return (null, null);
        }
    }

    private static string? SearchLogInLocalLow()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var localLowPath = Path.Combine(userProfile, "AppData", "LocalLow");

        if (!Directory.Exists(localLowPath))
        {
            return null;
        }

        // Search for Player.log files recursively
        try
        {
            // An access error in any subfolder abandons the whole search and returns null.
            var logFiles = Directory.GetFiles(localLowPath, "Player.log", SearchOption.AllDirectories);

            if (logFiles.Length == 0)
            {
                return null;
            }

            // Return the most recently modified log file
            return logFiles.OrderByDescending(f => new FileInfo(f).LastWriteTime).FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private static string[] GetCrashFilesFromFolder(string crashFolder)
    {
        try
        {
            var crashFiles = new List<string>();

            if (Directory.Exists(crashFolder))
            {
                // Only top-level .dmp and .txt files are collected, merged and sorted newest
                // first. Any error yields an empty result.
                crashFiles.AddRange(Directory.GetFiles(crashFolder, "*.dmp"));
                crashFiles.AddRange(Directory.GetFiles(crashFolder, "*.txt"));
            }

            return crashFiles.OrderByDescending(f => new FileInfo(f).LastWriteTime).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static string[] SearchCrashFilesInLocalLow()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var localLowPath = Path.Combine(userProfile, "AppData", "LocalLow");

        if (!Directory.Exists(localLowPath))
        {
            return Array.Empty<string>();
        }

        try
        {
            var crashFiles = new List<string>();

            // Find all Crashes folders
            var crashFolders = Directory.GetDirectories(localLowPath, "Crashes", SearchOption.AllDirectories);

            foreach (var folder in crashFolders)
            {
                crashFiles.AddRange(GetCrashFilesFromFolder(folder));
            }

            return crashFiles.OrderByDescending(f => new FileInfo(f).LastWriteTime).Take(10).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
