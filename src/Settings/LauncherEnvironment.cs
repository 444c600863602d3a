namespace PelvaVex.Settings;

/// <summary>
/// 起動環境（LAUNCHER_ENV で選択）
/// </summary>
public enum LauncherEnvironment
{
    Local,
    Development,
    Staging,
    Production
}
