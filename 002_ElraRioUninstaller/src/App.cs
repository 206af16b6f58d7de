using System.IO;
using System.Windows;

namespace ElraRio.Uninstaller;

/// <summary>
/// The uninstaller's start. A static class rather than an Application subclass from XAML: a class
/// that derives from System.Windows.Application can't load where WPF is absent, and
/// UninstallRunner reads <see cref="IsSandboxed"/>.
/// </summary>
internal static class App
{
    /// <summary>Command-line switch naming a folder that stands in for %LOCALAPPDATA%.</summary>
    internal const string SandboxSwitch = "--sandbox=";

    /// <summary>A sandboxed test run: started with <c>--sandbox=DIR</c>.</summary>
    internal static bool IsSandboxed { get; private set; }

    /// <summary>The install root and data folder chosen at start.</summary>
    internal static string InstallRoot { get; private set; } = "";
    internal static string DataDir { get; private set; } = "";

    [STAThread]
    public static void Main(string[] args)
    {
        string? sandbox = ReadSandboxSwitch(args);
        IsSandboxed = sandbox != null;
        InstallRoot = Path.Combine(sandbox ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            UninstallRunner.InstallDirName);
        DataDir = sandbox != null ? Path.Combine(sandbox, UninstallRunner.DataDirName) : UninstallRunner.DefaultDataDir;
        new Application().Run(new MainWindow());
    }

    /// <summary>Value of a <c><see cref="SandboxSwitch"/>DIR</c> argument, read as the installer
    /// reads --payload=DIR: quotes stripped, relative to the current folder, an existing folder only.</summary>
    private static string? ReadSandboxSwitch(string[] args)
    {
        foreach (var arg in args)
        {
            if (!arg.StartsWith(SandboxSwitch, StringComparison.OrdinalIgnoreCase)) continue;
            string dir = arg[SandboxSwitch.Length..].Trim('"');
            if (dir.Length == 0) continue;
            try
            {
                string full = Path.GetFullPath(dir);
                if (Directory.Exists(full)) return full;
            }
            catch { /* malformed switch → not sandboxed */ }
        }
        return null;
    }
}
