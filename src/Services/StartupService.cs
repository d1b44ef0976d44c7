using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace FlowIn.Services;

/// <summary>
/// Inicialização com Windows: <c>Run</c> (HKCU) — único mecanismo; remove atalho legado na pasta Startup se existir.
/// </summary>
public static class StartupService
{
    private const string AppName = "FlowIn";
    private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Grava ou remove Run; sempre remove atalho legado na pasta Iniciar.</summary>
    public static void ApplyRunAtStartupPreference(bool enabled)
    {
        RemoveLegacyStartupFolderShortcut();
        if (enabled)
            RegisterInRunKey();
        else
            UnregisterFromRunKey();
    }

    /// <summary>Ativa a inicialização com Windows.</summary>
    public static void Register() => ApplyRunAtStartupPreference(true);

    /// <summary>Desativa a inicialização com Windows.</summary>
    public static void Unregister() => ApplyRunAtStartupPreference(false);

    /// <summary>Chave Run registrada (não vale se só havia atalho na pasta Iniciar).</summary>
    public static bool IsRegistered()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // True if the value exists at all; the stored path is not compared with the current
        // executable.
        return run?.GetValue(AppName) != null;
    }

    private static void RegisterInRunKey()
    {
        // Falls back to the assembly location when the process path is unavailable.
        var exePath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
        using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // Quoted so paths containing spaces start correctly. If the Run key cannot be opened,
        // nothing is written.
        run?.SetValue(AppName, $"\"{exePath}\"");
    }

    private static void UnregisterFromRunKey()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // Removing a value that is already absent is not an error.
        run?.DeleteValue(AppName, throwOnMissingValue: false);
    }

    private static void RemoveLegacyStartupFolderShortcut()
    {
        try
        {
            var startupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Both shortcut names are checked. Failures are swallowed so registry changes still go
            // ahead.
            foreach (var name in new[] { AppName + ".lnk", AppName + ".exe.lnk" })
            {
                var path = Path.Combine(startupDir, name);
                if (File.Exists(path))
                    File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
