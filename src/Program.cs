/*
 * Entry point: builds an Avalonia app around App with platform detection, the Inter font, trace
 * logging and ReactiveUI, and runs it with the classic desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.ReactiveUI;

namespace BeldeBex
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .UseReactiveUI();
        }
    }
}
