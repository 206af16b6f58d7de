using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ElraRio.Uninstaller;

internal static class UninstallRunner
{
    internal const string InstallDirName = "ElraRioApp";
    internal const string DataDirName = "ElraRio";
    private const string ArpKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ElraRioApp";

    internal static string DefaultDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataDirName);

    internal static bool IsAppRunning()
    {
        // The process name matched is DataDirName, so it must stay equal to the executable's name
        // without extension. Any enumeration failure counts as not running.
        try { return Process.GetProcessesByName(DataDirName).Length > 0; }
        catch { return false; }
    }

    /// Runs the full removal and reports progress. Returns null on success, otherwise a
    /// user-facing error.
    internal static async Task<string?> RunAsync(string installRoot, string dataDir,
        bool wipeData, Action<string> log)
    {
        if (!App.IsSandboxed)
        {
            await RunCleanupAsync(installRoot, dataDir, log).ConfigureAwait(false);
        }

        log(Brand.WizardText.T("u_log_removing"));
        var updaterPath = Path.Combine(installRoot, "Update.exe");
        if (File.Exists(updaterPath))
        {
            // Velopack runs its own uninstall and removes the install; whatever it
            // leaves behind is removed below.
            var vcode = await RunProcessAsync(updaterPath, "--uninstall --silent").ConfigureAwait(false);
            // A non-zero code, including -1 for a failed start and -2 for a timeout, aborts before
            // shortcuts, data and the registry entry are touched.
            if (vcode != 0)
            {
                log(Brand.WizardText.F("u_log_velopack_code", vcode));
                return Brand.WizardText.F("u_err_velopack_code", vcode, installRoot);
            }
            if (Directory.Exists(installRoot))
            {
                log(Brand.WizardText.T("u_log_left_behind"));
                if (await ForceDeleteTreeAsync(installRoot).ConfigureAwait(false))
                    log(Brand.WizardText.T("u_log_folder_removed"));
                else
                    log(Brand.WizardText.T("u_log_some_files"));
            }
            else
                log(Brand.WizardText.T("u_log_program_removed"));
        }
        else
        {
            log(Brand.WizardText.T("u_log_no_updater"));
            // Without the updater nothing else removes the Add/Remove Programs entry, so it is
            // deleted here as well as at the end.
            TryDeleteTree(installRoot);
            if (!App.IsSandboxed)
                TryDeleteArpKey();
            // Logged whether or not the delete succeeded; the final existence check below is what
            // decides the result.
            log(Brand.WizardText.T("u_log_folder_removed"));
        }

        RemoveShortcuts(log);
        // Logged on every run, removed or not, since this step never touches that component.
        log(Brand.WizardText.T("u_log_pawnio_left"));

        if (wipeData)
        {
            log(Brand.WizardText.T("u_log_wiping"));
            // Any exception, such as a file still open, yields false and is reported as settings
            // in use rather than as an error.
            var wiped = TryDeleteTree(dataDir);
            if (wiped) log(Brand.WizardText.T("u_log_settings_removed"));
            else log(Brand.WizardText.T("u_log_settings_in_use"));
        }
        else
            log(Brand.WizardText.F("u_log_settings_kept", dataDir));

        // ARP is swept again at the end: a leftover entry makes Windows believe a
        // program is still installed.
        if (!App.IsSandboxed)
            TryDeleteArpKey();

        // The install folder is the only thing that must for sure be gone for the
        // uninstall to have counted.
        if (Directory.Exists(installRoot))
        {
            log(Brand.WizardText.T("u_log_not_fully"));
            return Brand.WizardText.F("u_err_not_fully", installRoot);
        }
        log(Brand.WizardText.T("u_log_uninstalled"));
        return null;
    }

    /// <summary>
    /// Repeated deletion attempts for the leftover install folder. Antivirus scanners and
    /// the Shell-Link service keep brief read locks; a handful of retries after a short wait
    /// catches those without blocking the UI for long.
    /// </summary>
    private static async Task<bool> ForceDeleteTreeAsync(string path)
    {
        // Five attempts with a 400 ms wait after each, so roughly two seconds at most before
        // giving up.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (!Directory.Exists(path)) return true;
                ClearReadOnly(path);
                Directory.Delete(path, recursive: true);
                // A recursive delete can return without throwing while the folder still exists, so
                // existence is checked again rather than trusted.
                if (!Directory.Exists(path)) return true;
            }
            catch { /* try again */ }
            await Task.Delay(400).ConfigureAwait(false);
        }
        // The final check covers a folder that disappeared during the last wait.
        return !Directory.Exists(path);
    }

    /// Velopack packages can contain read-only files; clearing the flag first keeps the
    /// deletion from tripping over them.
    private static void ClearReadOnly(string dir)
    {
        try
        {
            // A failure while enumerating stops the pass but keeps the flags already cleared; the
            // delete that follows still runs.
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var fa = File.GetAttributes(f);
                    if ((fa & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(f, fa & ~FileAttributes.ReadOnly);
                }
                catch { /* best effort */ }
            }
        }
        catch { /* best effort */ }
    }

    private static void RemoveShortcuts(Action<string> log)
    {
        // Only this message is hard-coded rather than looked up through WizardText.
        if (App.IsSandboxed) { log("Shortcuts left alone (sandboxed test run)."); return; }
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "ElraRio.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs", "ElraRio.lnk"),
        };
        var removed = 0;
        foreach (var lnk in candidates)
        {
            // Each shortcut is handled on its own, so a locked desktop link does not stop the
            // Start menu one from being removed.
            try { if (File.Exists(lnk)) { File.Delete(lnk); removed++; } }
            catch { /* best effort */ }
        }
        log(removed > 0 ? Brand.WizardText.F("u_log_shortcuts_removed", removed) : Brand.WizardText.T("u_log_no_shortcuts"));
    }

    /// <summary>True when the cleanup exited with code 0 or there was nothing to clean up;
    /// false on a failure, a timeout or a declined UAC prompt.</summary>
    internal static bool LastCleanupOk { get; private set; } = true;

    /// <summary>
    /// Runs the installed app's own cleanup before the program files are removed.
    /// </summary>
    private static async Task RunCleanupAsync(string installRoot, string dataDir, Action<string> log)
    {
        // Reset to false first so any path that returns or throws before a verdict reports
        // failure; only a missing executable or exit code 0 sets it back to true.
        LastCleanupOk = false;
        var exe = Path.Combine(installRoot, "current", "ElraRio.exe");
        if (!File.Exists(exe)) { LastCleanupOk = true; return; }
        log(Brand.WizardText.T("u_log_cleanup"));
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                ArgumentList = { "--uninstall-cleanup", "--datadir=" + dataDir },
                UseShellExecute = true,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
            };
            // Elevated processes (admin install) require UAC approval from this point on.
            using var p = Process.Start(psi);
            // With shell execution a null process means nothing was started to wait on, which is
            // treated as a failed cleanup.
            if (p is null) { log(Brand.WizardText.T("u_log_cleanup_failed")); return; }
            // Bounded wait: a wedged cleanup must not hang the uninstaller forever.
            using var wcts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            try { await p.WaitForExitAsync(wcts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { log(Brand.WizardText.T("u_log_cleanup_failed")); return; }
            // Only a clean exit within the two-minute window sets the flag; every early return
            // above leaves it false.
            LastCleanupOk = p.ExitCode == 0;
            log(Brand.WizardText.T(p.ExitCode == 0 ? "u_log_cleanup_done" : "u_log_cleanup_failed"));
        }
        catch (System.ComponentModel.Win32Exception wx) when (wx.NativeErrorCode == 1223)
        {
            // Admin install, UAC declined: continue without the cleanup.
            log(Brand.WizardText.T("u_log_cleanup_declined"));
        }
        catch { log(Brand.WizardText.T("u_log_cleanup_failed")); }
    }

    /// Returns the exit code, or -1 on failure / -2 on timeout. The wait is bounded so a
    /// wedged child can't hang the uninstaller.
    private static async Task<int> RunProcessAsync(string exe, string args)
    {
        try
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    // avoid dragging the uninstaller's working directory into the child:
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
                },
                EnableRaisingEvents = true,
            };
            var done = new TaskCompletionSource<int>();
            // The handler reads ExitCode; it can fire only after Start because EnableRaisingEvents
            // is set before it. TrySetResult lets the exit and the timeout race without throwing,
            // and whichever comes first wins.
            p.Exited += (_, _) => done.TrySetResult(p.ExitCode);
            if (!p.Start()) return -1;
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // On timeout the child is left running and -2 is returned; disposing the registration
            // keeps a late timer from touching the finished task.
            using (cts.Token.Register(() => done.TrySetResult(-2)))
                return await done.Task.ConfigureAwait(false);
        }
        catch { return -1; }
    }

    private static bool TryDeleteTree(string path)
    {
        try
        {
            // A missing folder counts as success because the check afterwards returns true.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            return !Directory.Exists(path);
        }
        catch { return false; }
    }

    private static void TryDeleteArpKey()
    {
        // The key is under the current user only; a missing key is not an error.
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ArpKey, throwOnMissingSubKey: false); }
        catch { /* best effort */ }
    }
}
