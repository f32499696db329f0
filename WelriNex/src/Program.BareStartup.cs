/*
 * Entry point: configures an Avalonia app around App and runs it under the classic desktop
 * lifetime.
 */
using Avalonia;
using System;

namespace WelriNex;

static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
