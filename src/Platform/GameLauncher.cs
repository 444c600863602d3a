/*
 * Starts the game executable as a child process, refuses a second launch while any process of that
 * name runs, and raises GameExited when the launched process ends. The tracked process is cleared
 * on exit, so later checks fall back to the name lookup.
 */
using System.Diagnostics;

namespace PelvaVex.Platform;

/// <summary>
/// ゲーム起動プラットフォーム
/// </summary>
public class GameLauncher : IDisposable
{
    private Process? _gameProcess;
    private readonly string _gameExecutableName;

    public event EventHandler? GameExited;

    public GameLauncher(string appId)
    {
        _gameExecutableName = "DranoRenZone.exe";
    }

    /// <summary>
    /// ゲームが実行中かどうかを確認
    /// </summary>
    public bool IsGameRunning()
    {
        // Checks the tracked process first, then any process with the same name, so a copy started
        // elsewhere also counts.
        if (_gameProcess != null && !_gameProcess.HasExited)
        {
            return true;
        }

        var processName = Path.GetFileNameWithoutExtension(_gameExecutableName);
        var processes = Process.GetProcessesByName(processName);
        var isRunning = processes.Length > 0;
        foreach (var process in processes)
        {
            process.Dispose();
        }
        return isRunning;
    }

    /// <summary>
    /// ゲームを起動
    /// </summary>
    public Process? LaunchGame(string executablePath, string? arguments = null)
    {
        if (IsGameRunning())
        {
            throw new InvalidOperationException("Game is already running");
        }

        // The working directory is set to the executable's folder, so the game starts there.
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments ?? string.Empty,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executablePath)
        };

        _gameProcess = Process.Start(startInfo);
        if (_gameProcess != null)
        {
            // Exited fires only with EnableRaisingEvents set, and by default on a thread-pool
            // thread.
            _gameProcess.EnableRaisingEvents = true;
            _gameProcess.Exited += OnGameProcessExited;
        }

        return _gameProcess;
    }

    private void OnGameProcessExited(object? sender, EventArgs e)
    {
        GameExited?.Invoke(this, EventArgs.Empty);
        _gameProcess?.Dispose();
        _gameProcess = null;
    }

    public void Dispose()
    {
        if (_gameProcess != null)
        {
            // Detaching the handler stops GameExited after disposal; the game process itself keeps
            // running.
            _gameProcess.Exited -= OnGameProcessExited;
            _gameProcess.Dispose();
        }
    }
}
