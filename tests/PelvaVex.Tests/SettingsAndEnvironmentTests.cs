using PelvaVex.Settings;
using Xunit;
using static PelvaVex.Tests.TestSupport;

namespace PelvaVex.Tests;

public class SettingsAndEnvironmentTests
{
    [Fact]
    public async Task SettingsRoundTripAndFallBackToDefaults()
    {
        var dir = TempDir();
        var manager = new SettingsManager(dir);
        var defaults = await manager.LoadSettingsAsync();
        Assert.Equal((0, true), (defaults.BandwidthLimitKBps, defaults.AutoUpdateCheck));
        Assert.EndsWith(Path.Combine("Games", "DRANORENZONE"), defaults.InstallPath);

        var saved = new LauncherSettings("/games/x", 512, false);
        await manager.SaveSettingsAsync(saved);
        Assert.Equal(saved, await new SettingsManager(dir).LoadSettingsAsync());

        await File.WriteAllTextAsync(Path.Combine(dir, "settings.json"), "{ broken");
        Assert.Equal(defaults, await manager.LoadSettingsAsync());
    }

    [Fact]
    public Task EnvironmentIsMatchedIgnoringCaseAndFallsBackToProduction() =>
        WithEnvironment(new() { ["LAUNCHER_ENV"] = "staging" }, async () =>
        {
            Assert.Equal(LauncherEnvironment.Staging, EnvironmentConfig.GetCurrentEnvironment());
            Environment.SetEnvironmentVariable("LAUNCHER_ENV", "nowhere");
            Assert.Equal(LauncherEnvironment.Production, EnvironmentConfig.GetCurrentEnvironment());
            Environment.SetEnvironmentVariable("LAUNCHER_ENV", null);
            Assert.Equal(LauncherEnvironment.Production, EnvironmentConfig.GetCurrentEnvironment());
            await Task.CompletedTask;
        });

    [Fact]
    public Task ManifestUrlSettingReplacesTheEmbeddedUrl() =>
        WithEnvironment(new() { ["LAUNCHER_MANIFEST_URL"] = null }, async () =>
        {
            Assert.Equal("https://api.launcher.example/manifests", BuildConfig.ManifestUrl);
            Environment.SetEnvironmentVariable("LAUNCHER_MANIFEST_URL", "http://127.0.0.1:9/m");
            var config = EnvironmentConfig.GetConfig(LauncherEnvironment.Local);
            Assert.Equal("http://127.0.0.1:9/m", config.ManifestBaseUrl);
            Assert.True(config.IsLocal);
            Assert.Null(config.LocalManifestPath);
            await Task.CompletedTask;
        });
}
