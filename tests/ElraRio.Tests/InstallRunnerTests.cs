/*
 * Drives InstallRunner.RunAsync over payload folders and checks the failure text it returns, null
 * on success, and the lines it logs. XDG_DATA_HOME points at a fresh temp folder, so on Unix the
 * app's local-data folder, and with it InstallRunner.AppExe, lands there; setups are sh scripts
 * named like Windows executables.
 */
using ElraRio.Brand;
using ElraRio.Installer;
using Xunit;

namespace ElraRio.Tests;

public class InstallRunnerTests : IDisposable
{
    /// <summary>
    /// Saved so Dispose can restore it for later tests.
    /// </summary>
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _data = TestSupport.NewTempDir();
    private readonly string _payload = TestSupport.NewTempDir();
    private readonly List<string> _log = new();

    public InstallRunnerTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Directory.Delete(_data, true);
        Directory.Delete(_payload, true);
    }

    [Fact]
    public async Task InstallsTheAppFromTheStubPayload()
    {
        string? failure = await InstallRunner.RunAsync(TestSupport.Repo("stubs", "payload"), _log.Add);

        Assert.Null(failure);
        Assert.Equal(Path.Combine(_data, "ElraRioApp", "current", "ElraRio.exe"), InstallRunner.AppExe);
        Assert.True(File.Exists(InstallRunner.AppExe));
        Assert.Equal(new[] { WizardText.T("i_log_installing"), WizardText.T("i_log_installed"), WizardText.T("i_log_pawnio_missing") }, _log);
    }

    [Fact]
    public async Task FailsWithoutASetup() =>
        Assert.Equal(WizardText.T("i_err_payload_missing"), await InstallRunner.RunAsync(_payload, _log.Add));

    [Fact]
    public async Task FailsOnANonZeroExitCode()
    {
        TestSupport.Script(_payload, "ElraRioApp-win-Setup.exe", "exit 7");
        string? failure = await InstallRunner.RunAsync(_payload, _log.Add);
        Assert.Equal(WizardText.F("i_err_setup_code", 7), failure);
        // Checks the translated template really shows the code.
        Assert.Contains("7", failure);
    }

    [Fact]
    public async Task FailsWhenTheSetupLeavesNoApp()
    {
        // The setup exits 0 but creates nothing, so the runner's own check for AppExe fails.
        TestSupport.Script(_payload, "ElraRioApp-win-Setup.exe", "exit 0");
        Assert.Equal(WizardText.F("i_err_not_there", InstallRunner.AppExe), await InstallRunner.RunAsync(_payload, _log.Add));
        Assert.Equal(WizardText.T("i_log_not_there"), _log[^1]);
    }

    [Fact]
    public async Task RefusesAPawnIOSetupWithTheWrongHash()
    {
        // Creates the app where AppExe points, so only the PawnIO step can go wrong.
        TestSupport.Script(_payload, "ElraRioApp-win-Setup.exe",
            "mkdir -p \"$XDG_DATA_HOME/ElraRioApp/current\" && touch \"$XDG_DATA_HOME/ElraRioApp/current/ElraRio.exe\"");
        string ran = Path.Combine(_payload, "ran");
        TestSupport.Script(_payload, "PawnIO_setup.exe", $"touch '{ran}'");

        // A refused PawnIO setup is only logged and the run still succeeds; the marker file proves
        // the script never started.
        Assert.Null(await InstallRunner.RunAsync(_payload, _log.Add));
        Assert.Equal(WizardText.T("i_log_pawnio_unsigned"), _log[^1]);
        Assert.False(File.Exists(ran));
    }
}
