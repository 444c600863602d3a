using System.IO.Compression;
using PelvaVex.Core.UnityLog;
using PelvaVex.Platform;
using Xunit;
using static PelvaVex.Tests.TestSupport;

namespace PelvaVex.Tests;

public class GameAndLogTests
{
    [Fact]
    public async Task LaunchedGameRaisesExitedAndCannotStartTwice()
    {
        var script = Path.Combine(TempDir(), "game.sh");
        await File.WriteAllTextAsync(script, "#!/bin/sh\nsleep 1\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var launcher = new GameLauncher("DranoRenGame");
        var exited = new TaskCompletionSource();
        launcher.GameExited += (_, _) => exited.TrySetResult();

        Assert.NotNull(launcher.LaunchGame(script));
        Assert.Throws<InvalidOperationException>(() => launcher.LaunchGame(script));
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public Task UnityLogsAreFoundSortedAndArchived()
    {
        var home = TempDir();
        return WithEnvironment(new() { ["HOME"] = home }, async () =>
        {
            var product = Directory.CreateDirectory(Path.Combine(home, "AppData", "LocalLow", "Co", "Prod")).FullName;
            var playerLog = Path.Combine(product, "Player.log");
            await File.WriteAllTextAsync(playerLog, "log");
            var crashes = Directory.CreateDirectory(Path.Combine(product, "Crashes")).FullName;
            var older = Path.Combine(crashes, "a.txt");
            var newer = Path.Combine(crashes, "b.dmp");
            await File.WriteAllTextAsync(older, "1");
            await File.WriteAllTextAsync(newer, "2");
            File.SetLastWriteTime(older, DateTime.Now.AddHours(-1));
            var manager = new UnityLogManager("Co", "Prod");

            Assert.Equal(playerLog, manager.GetPlayerLogPath(TempDir()));
            Assert.Equal(new[] { newer, older }, manager.GetCrashDumpPaths(TempDir()));

            var archive = Path.Combine(TempDir(), "logs.zip");
            manager.CreateLogArchive(new[] { playerLog, Path.Combine(product, "missing.log"), newer }, archive);
            using var zip = ZipFile.OpenRead(archive);
            Assert.Equal(new[] { "Player.log", "b.dmp" }, zip.Entries.Select(e => e.FullName));
        });
    }
}
