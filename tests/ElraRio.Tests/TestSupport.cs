using Xunit;

// Tests set environment variables and XDG_DATA_HOME, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraRio.Tests;

internal static class TestSupport
{
    /// <summary>A path in the repository, whose root is found upwards from the test output.</summary>
    internal static string Repo(params string[] parts)
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs"))) return Path.Combine([d.FullName, .. parts]);
        throw new DirectoryNotFoundException("stubs/");
    }

    internal static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "elrario-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes an executable POSIX sh script.</summary>
    internal static string Script(string dir, string name, string body)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
