using Semver;

namespace PelvaVex.Core.Manifest;

using Manifest = PelvaVex.Core.Ports.Manifest;

/// <summary>
/// マニフェストの取得とバージョン比較（SemVer の優先順位で比較）
/// </summary>
public class ManifestService
{
    private readonly IManifestProvider _provider;

    public ManifestService(IManifestProvider provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// 呼ぶたびに取得し直す（キャッシュしない）
    /// </summary>
    public Task<Manifest> FetchManifestAsync() => _provider.FetchManifestAsync();

    public bool MeetsMinimumVersion(string currentVersion, string minimumVersion) =>
        Parse(currentVersion).ComparePrecedenceTo(Parse(minimumVersion)) >= 0;

    public bool IsNewerVersion(string installedVersion, string latestVersion) =>
        Parse(latestVersion).ComparePrecedenceTo(Parse(installedVersion)) > 0;

    // 解析できないバージョンは例外を投げる
    private static SemVersion Parse(string version) => SemVersion.Parse(version, SemVersionStyles.Any);
}
