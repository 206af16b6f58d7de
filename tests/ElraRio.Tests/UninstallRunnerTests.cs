/*
 * Runs UninstallRunner.RunAsync over a real stub install and checks what it removes or keeps, the
 * text it returns and what it logs. The constructor installs with the repository's stub setup into
 * a fresh temp folder and adds a data folder beside it; tests then swap Update.exe or the app for
 * sh scripts, or delete the updater, to steer each branch. The alias selects the uninstaller
 * assembly's UninstallRunner and WizardText, so expected lines come from that assembly's own text.
 */
extern alias uninstaller;

using System.Diagnostics;
using Xunit;
using UninstallRunner = uninstaller::ElraRio.Uninstaller.UninstallRunner;
using WizardText = uninstaller::ElraRio.Brand.WizardText;

namespace ElraRio.Tests;

public class UninstallRunnerTests : IDisposable
{
    private readonly string _local = TestSupport.NewTempDir();
    private readonly string _root;
    private readonly string _data;
    private readonly List<string> _log = new();

    /// <summary>Lays out an install root with stubs/payload's setup, and a data folder beside it.</summary>
    public UninstallRunnerTests()
    {
        var setup = new ProcessStartInfo(TestSupport.Repo("stubs", "payload", "ElraRioApp-win-Setup.exe"), "--silent");
        // The stub setup installs under XDG_DATA_HOME, so this yields the install root later
        // handed to the runner.
        setup.Environment["XDG_DATA_HOME"] = _local;
        using (var p = Process.Start(setup)!) p.WaitForExit();
        _root = Path.Combine(_local, UninstallRunner.InstallDirName);
        _data = Path.Combine(_local, UninstallRunner.DataDirName);
        Directory.CreateDirectory(_data);
        // Gives the data folder content, so wiping must remove a non-empty folder.
        File.WriteAllText(Path.Combine(_data, "app_prefs.json"), "{}");
    }

    public void Dispose() => Directory.Delete(_local, true);

    private Task<string?> Run(bool wipeData) => UninstallRunner.RunAsync(_root, _data, wipeData, _log.Add);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UninstallsTheStubInstall(bool wipeData)
    {
        Assert.True(File.Exists(Path.Combine(_root, "current", "ElraRio.exe")));

        Assert.Null(await Run(wipeData));

        Assert.False(Directory.Exists(_root));
        Assert.Equal(!wipeData, Directory.Exists(_data));
        Assert.Contains(WizardText.T("u_log_cleanup_done"), _log);
        Assert.True(UninstallRunner.LastCleanupOk);
        Assert.Contains(wipeData ? WizardText.T("u_log_settings_removed") : WizardText.F("u_log_settings_kept", _data), _log);
        Assert.Equal(WizardText.T("u_log_uninstalled"), _log[^1]);
    }

    [Fact]
    public async Task AFailingUpdaterStopsBeforeTheDataFolder()
    {
        TestSupport.Script(_root, "Update.exe", "exit 5");
        // The error carries the exit code and install root, and the run stops before the data
        // folder even though wiping was asked for.
        Assert.Equal(WizardText.F("u_err_velopack_code", 5, _root), await Run(wipeData: true));
        Assert.True(Directory.Exists(_data));
    }

    [Fact]
    public async Task AnUpdaterThatLeavesFilesBehindIsFollowedByADirectDelete()
    {
        TestSupport.Script(_root, "Update.exe", "exit 0");
        Assert.Null(await Run(wipeData: false));
        // Exit 0 from this script leaves the install in place, so the runner falls back to
        // deleting the root itself.
        Assert.Contains(WizardText.T("u_log_left_behind"), _log);
        Assert.False(Directory.Exists(_root));
    }

    [Fact]
    public async Task WithoutAnUpdaterTheFolderIsRemovedDirectly()
    {
        File.Delete(Path.Combine(_root, "Update.exe"));
        Assert.Null(await Run(wipeData: false));
        Assert.Contains(WizardText.T("u_log_no_updater"), _log);
        Assert.False(Directory.Exists(_root));
    }

    [Fact]
    public async Task AFailingCleanupIsReportedWhileTheUninstallCompletes()
    {
        TestSupport.Script(Path.Combine(_root, "current"), "ElraRio.exe", "exit 1");
        Assert.Null(await Run(wipeData: false));
        Assert.False(UninstallRunner.LastCleanupOk);
        Assert.Contains(WizardText.T("u_log_cleanup_failed"), _log);
        Assert.False(Directory.Exists(_root));
    }
}
