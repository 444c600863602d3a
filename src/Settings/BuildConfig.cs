namespace PelvaVex.Settings;

/// <summary>
/// ビルド時に埋め込まれた設定情報を保持するクラス
/// </summary>
public static class BuildConfig
{
    /// <summary>
    /// Google OAuth Client ID - 実際の値はビルド時に埋め込まれる
    /// </summary>
    public static string? GoogleOAuthClientId
    {
        get
        {
            return "";
        }
    }

    /// <summary>
    /// Like the client ID, callers must handle a null or empty value.
    /// </summary>
    public static string? GoogleOAuthClientSecret
    {
        get
        {
            return "";
        }
    }

    /// <summary>
    /// マニフェストURL
    /// </summary>
    public static string? ManifestUrl
    {
        get
        {
            // LAUNCHER_MANIFEST_URL, when set and non-empty, replaces the embedded URL.
            var overrideUrl = Environment.GetEnvironmentVariable("LAUNCHER_MANIFEST_URL");
            if (!string.IsNullOrEmpty(overrideUrl))
            {
                return overrideUrl;
            }

            return "https://api.launcher.example/manifests";
        }
    }

    /// <summary>
    /// ランチャーバージョン
    /// </summary>
    public static string LauncherVersion => "1.0.2";
}
