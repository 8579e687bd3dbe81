/*
 * Builds the Avalonia app around ShellApplication with platform detection and trace logging, then
 * runs it with the classic desktop lifetime.
 */
using System;
using Avalonia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<ShellApplication>().UsePlatformDetect().LogToTrace();
    }
}
