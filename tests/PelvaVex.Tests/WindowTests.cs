using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using PelvaVex.Core.Ports;
using PelvaVex.Settings;
using PelvaVex.UI.Views;
using Xunit;
using static PelvaVex.Tests.TestSupport;

namespace PelvaVex.Tests;

public class WindowTests
{
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    private static async Task<MessageDialog.DialogResult> AnswerConfirm(Func<MessageDialog, Button> pick)
    {
        var owner = new Window();
        owner.Show();
        var result = MessageDialog.ShowConfirm(owner, "続けますか？");
        var dialog = (MessageDialog)owner.OwnedWindows.Single();
        Click(pick(dialog));
        var answer = await result;
        owner.Close();
        return answer;
    }

    [AvaloniaFact]
    public async Task ConfirmDialogResolvesByTheButtonPressed()
    {
        Assert.Equal(MessageDialog.DialogResult.OK, await AnswerConfirm(d => d.FindControl<Button>("OkButton")!));
        Assert.Equal(MessageDialog.DialogResult.Cancel, await AnswerConfirm(d => d.FindControl<Button>("CancelButton")!));
        Assert.Equal(MessageDialog.DialogResult.Cancel, await AnswerConfirm(d =>
            d.GetLogicalDescendants().OfType<Button>().Single(b => b.Content is TextBlock { Text: "✕" })));

        // With no owner the dialog still opens and resolves.
        MessageDialog? opened = null;
        using var _ = Window.WindowOpenedEvent.AddClassHandler(typeof(MessageDialog), (s, _) => opened = (MessageDialog)s!);
        var info = MessageDialog.ShowInfo(null, "お知らせ");
        await WaitFor(() => opened != null || info.IsCompleted);
        Click(opened!.FindControl<Button>("OkButton")!);
        Assert.Equal(MessageDialog.DialogResult.OK, await info);
    }

    [AvaloniaFact]
    public async Task WindowShowsOneDotPerBannerAndInstallsOnClick()
    {
        using var server = new TestServer();
        var package = Zip(("Windows/DranoRenZone.exe", "game"));
        server.Files["/DranoRenZone.zip"] = package;
        server.Files["/1.png"] = server.Files["/2.png"] = "not an image"u8.ToArray();
        var manifest = new Manifest("1", "1.0.0",
            new AppInfo("1.0.0", "1.0.0", "DranoRenZone.zip", Sha256(package), server.Url + "/DranoRenZone.zip"),
            new[] { new BannerInfo(server.Url + "/1.png", "A", "", "https://example.com/a"), new BannerInfo(server.Url + "/2.png", "B", "", "https://example.com/b") });
        server.Files["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        var data = TempDir();
        var installPath = Path.Combine(data, "game");
        await new SettingsManager(Path.Combine(data, "PelvaVex")).SaveSettingsAsync(new LauncherSettings(installPath, 0, true));

        await WithEnvironment(new() { ["XDG_DATA_HOME"] = data, ["LAUNCHER_MANIFEST_URL"] = server.Url, ["LAUNCHER_ENV"] = null }, async () =>
        {
            var window = new MainWindow();
            window.Show();
            var dots = window.FindControl<StackPanel>("CarouselIndicators")!;
            await WaitFor(() => dots.Children.Count == 2);

            Click(window.FindControl<Button>("ActionButton")!);
            await WaitFor(() => File.Exists(Path.Combine(installPath, "version.txt")));
            Assert.Equal("game", File.ReadAllText(Path.Combine(installPath, "Windows", "DranoRenZone.exe")));
            window.Close();
        });
    }
}
