using System.IO;
using System.Windows;

namespace ElraRio.Installer;

// StartupUri intentionally left out of App.xaml: the payload folder has to be known before the
// window exists.
public partial class App
{
    /// <summary>Command-line switch naming the payload directory.</summary>
    internal const string PayloadSwitch = "--payload=";

    /// <summary>Directory holding ElraRioApp-win-Setup.exe / PawnIO_setup.exe.</summary>
    internal static string PayloadDir { get; private set; } = "";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // An explicit switch wins; otherwise the payload sits beside this executable.
        PayloadDir = ReadPayloadSwitch(e.Args)
                      ?? (Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? Environment.CurrentDirectory);
        new MainWindow().Show();
    }

    /// <summary>Value of a <c><see cref="PayloadSwitch"/>DIR</c> argument, when it points at a real
    /// directory. Surrounding quotes are stripped.</summary>
    private static string? ReadPayloadSwitch(string[] args)
    {
        foreach (var arg in args)
        {
            if (!arg.StartsWith(PayloadSwitch, StringComparison.OrdinalIgnoreCase)) continue;
            // Quotes are stripped after the prefix, so --payload="C:\x y" yields C:\x y.
            string dir = arg[PayloadSwitch.Length..].Trim('"');
            if (dir.Length == 0) continue;
            try
            {
                string full = Path.GetFullPath(dir);
                // Relative paths resolve against the current directory. The first existing
                // directory among the switches wins.
                if (Directory.Exists(full)) return full;
            }
            catch { /* malformed switch → fall back to the default */ }
        }
        return null;
    }
}
