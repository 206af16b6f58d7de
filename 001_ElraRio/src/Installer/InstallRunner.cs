using System.Diagnostics;
using System.IO;
using ElraRio.Brand;
using Microsoft.Win32;
using ElraRio.Helpers;

namespace ElraRio.Installer;

/// <summary>
/// The actual wizard work. Deliberately free of WPF types: everything runs off the UI thread and
/// reports back through a plain <c>Action&lt;string&gt;</c>, which the window marshals onto the
/// dispatcher. That makes the whole install testable without a UI.
/// </summary>
internal static class InstallRunner
{
    /// <summary>Per-user install root.</summary>
    internal const string InstallDirName = "ElraRioApp";
    internal static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallDirName);
    internal static string AppExe => Path.Combine(InstallRoot, "current", "ElraRio.exe");

    /// <summary>
    /// Expected SHA-256 of the bundled PawnIO_setup.exe, checked before it is run.
    /// </summary>
    internal const string PawnIOSetupSha256 = "1F519A22E47187F70A1379A48CA604981C4FCF694F4E65B734AAA74A9FBA3032";

    // ── Orchestration ──────────────────────────────────────────────────────────

    /// <summary>Returns null on success, or a user-facing reason the install could not finish.
    /// Never throws — the window treats this as the whole error channel.</summary>
    internal static async Task<string?> RunAsync(string payloadDir, Action<string> log)
    {
        string appSetup = Path.Combine(payloadDir, "ElraRioApp-win-Setup.exe");
        if (!File.Exists(appSetup))
            return WizardText.T("i_err_payload_missing");

        log(WizardText.T("i_log_installing"));
        // A process that cannot start returns -1 and a timeout returns -2. Both count as failure,
        // with the code shown to the user.
        int setupCode = await RunProcessAsync(appSetup, "--silent", TimeSpan.FromMinutes(15)).ConfigureAwait(false);
        if (setupCode != 0)
        {
            log(WizardText.F("i_log_setup_code", setupCode));
            return WizardText.F("i_err_setup_code", setupCode);
        }

        // The app install counts only when this executable exists, checked after a zero exit code.
        if (!File.Exists(AppExe))
        {
            // exit code 0 but the app executable is missing — still not "installed" from the user's side.
            log(WizardText.T("i_log_not_there"));
            return WizardText.F("i_err_not_there", AppExe);
        }
        log(WizardText.T("i_log_installed"));

        // The driver step only logs outcomes and never returns an error, so declining it does not
        // fail the install.
        await InstallPawnIOAsync(payloadDir, log).ConfigureAwait(false);
        return null;
    }

    /// <summary>Idempotent helper install for the PawnIO driver. Dismissing its own UAC prompt is
    /// the expected way to decline, so every "not now" path is quiet.</summary>
    private static async Task InstallPawnIOAsync(string payloadDir, Action<string> log)
    {
        if (IsPawnIOPresent())
        {
            log(WizardText.T("i_log_pawnio_present"));
            return;
        }
        string setup = Path.Combine(payloadDir, "PawnIO_setup.exe");
        if (!File.Exists(setup))
        {
            log(WizardText.T("i_log_pawnio_missing"));
            return;
        }

        // Integrity pin against the expected hash; the file stays open while it is checked and run.
        FileStream fs;
        // FileShare.Read lets readers in but blocks writers while the file is held, so the bytes
        // hashed are the bytes later verified and run.
        try { fs = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch { log(WizardText.T("i_log_pawnio_unsigned")); return; }
        using (fs)
        {
            // HashData reads from the current position, so a fresh stream is needed. ToHexString
            // gives uppercase, and the comparison ignores case anyway.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
            if (!string.Equals(hash, PawnIOSetupSha256, StringComparison.OrdinalIgnoreCase))
            { log(WizardText.T("i_log_pawnio_unsigned")); return; }
            // Beyond the hash, require a valid Authenticode chain to a trusted root on the setup file.
            var (trusted, signerCn) = AuthenticodeCheck.IsChainTrustedSigned(setup);
            if (!trusted) { log(WizardText.T("i_log_pawnio_unsigned")); return; }
            log(WizardText.F("i_log_pawnio_signer", signerCn));
            log(WizardText.T("i_log_pawnio_installing"));
            // Shell execution lets the setup raise its own elevation prompt. The exit code is
            // ignored, and the result is judged by the presence check below.
            await RunProcessAsync(setup, "-install -silent", TimeSpan.FromMinutes(5), shellExecute: true).ConfigureAwait(false);
        }
        log(WizardText.T(IsPawnIOPresent() ? "i_log_pawnio_installed" : "i_log_pawnio_declined"));
    }

    /// <summary>PawnIOLib.dll under Program Files plus a Start value under the PawnIO service key.
    /// Cheap, read-only, no elevation needed.</summary>
    internal static bool IsPawnIOPresent()
    {
        try
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!File.Exists(Path.Combine(pf, "PawnIO", "PawnIOLib.dll"))) return false;
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
            // Both the DLL and a Start value must exist. A missing key gives null and counts as
            // absent.
            return key?.GetValue("Start") != null;
        }
        catch { return false; }
    }

    internal static void LaunchApp()
    {
        try
        {
            if (!File.Exists(AppExe)) return;
            Process.Start(new ProcessStartInfo(AppExe) { UseShellExecute = true, WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System) });
        }
        catch { /* not fatal — the user can open the app from the Start Menu */ }
    }

    // ── Process plumbing ───────────────────────────────────────────────────────

    /// <summary>Runs <paramref name="exe"/> with an upper time bound, killing it when the timeout
    /// elapses. Returns the exit code, -1 when it could not be started at all, or -2 on timeout.</summary>
    private static async Task<int> RunProcessAsync(string exe, string args, TimeSpan timeout, bool shellExecute = false)
    {
        try
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = shellExecute,
                    CreateNoWindow = !shellExecute,
                    // avoid dragging the installer's working directory into the child:
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System),
                },
                EnableRaisingEvents = true,
            };
            var done = new TaskCompletionSource<int>();
            // The exit code is read in the handler because the process object is disposed when the
            // method returns.
            p.Exited += (_, _) => done.TrySetResult(p.ExitCode);
            if (!p.Start()) return -1;

            using var cts = new CancellationTokenSource(timeout);
            int code;
            // On timeout the -2 result is set first. TrySetResult lets whichever comes first, exit
            // or timeout, decide.
            using (cts.Token.Register(() => done.TrySetResult(-2)))
            {
                code = await done.Task.ConfigureAwait(false);
            }
            // Kills the whole tree, since a setup may have spawned children.
            if (code == -2) { try { p.Kill(entireProcessTree: true); } catch { /* already exited */ } }
            return code;
        }
        catch { return -1; }
    }
}
