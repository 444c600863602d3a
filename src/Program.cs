using Avalonia;
using PelvaVex.Logging;

namespace PelvaVex;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        LoggerSetup.Initialize();
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}
