/*
 * Entry point that fixes the working directory, starts Avalonia with the classic desktop lifetime,
 * and hands any startup exception to StartupDiagnostics.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Cyvofen.Windows.Services;
using System;
using System.IO;

namespace Cyvofen.Windows;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // This makes relative paths resolve against the executable's folder, not the
            // launcher's directory.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.ShowFatal("application startup", ex);
        }
  }
  public static AppBuilder BuildAvaloniaApp() =>
   AppBuilder.Configure<App>()
   .UsePlatformDetect()
   .LogToTrace();
}
