namespace PelvaVex.Settings;

/// <summary>
/// 启动器通用设置
/// </summary>
public record LauncherSettings(
    string InstallPath,
    int BandwidthLimitKBps,
    bool AutoUpdateCheck
);
