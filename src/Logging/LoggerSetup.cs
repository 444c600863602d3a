/*
 * Creates the log directory at startup and gives its default location under the user's local
 * application data folder.
 */
using System.IO;

namespace PelvaVex.Logging;

/// <summary>
/// ロギングの設定
/// </summary>
public static class LoggerSetup
{
    /// <summary>
    /// ロギングの初期化（ログディレクトリを作成）
    /// </summary>
    public static void Initialize(string? logDirectory = null)
    {
        // A null or empty argument falls back to the same path GetLogDirectory returns;
        // CreateDirectory does nothing if the folder already exists.
        if (string.IsNullOrEmpty(logDirectory))
        {
            logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelvaVex",
                "logs"
            );
        }

        Directory.CreateDirectory(logDirectory);
    }

    public static string GetLogDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaVex",
            "logs"
        );
    }
}
