using PelvaVex.Settings;

namespace PelvaVex.Core.Ports;

/// <summary>
/// ゲームのインストール・アップデート・修復を行うポート
/// </summary>
public interface IUpdaterPort
{
    Task EnsureInstalledAsync(Manifest manifest, LauncherSettings settings,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken);

    Task ApplyUpdateAsync(Manifest manifest, LauncherSettings settings,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken);

    Task RepairAsync(Manifest manifest, LauncherSettings settings,
        IProgress<ProgressInfo>? progress, CancellationToken cancellationToken);

    Task<LocalStatus> GetStatusAsync(LauncherSettings settings);
}
