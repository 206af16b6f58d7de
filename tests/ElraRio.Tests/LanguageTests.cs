/*
 * Checks how the installer's WizardText picks its language and that every bundle is complete.
 * Fresh sets the override variable, an optional prefs file and the UI culture, loads a new copy of
 * the installer assembly and hands it to a reader that works by reflection, so each case makes the
 * choice anew. Expected text comes straight from the repository's JSON bundles.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElraRio.Brand;
using ElraRio.Installer;
using Xunit;

namespace ElraRio.Tests;

/// <summary>WizardText picks its language once, in its static constructor, so each case loads the
/// installer afresh into its own collectible AssemblyLoadContext and reads it by reflection.</summary>
public class LanguageTests : IDisposable
{
    /// <summary>
    /// WizardText's and InstallRunner's static members are internal, so reflection needs NonPublic.
    /// </summary>
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly CultureInfo _oldUi = CultureInfo.CurrentUICulture;
    private readonly string _data = TestSupport.NewTempDir();

    public LanguageTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(WizardText.OverrideVariable, null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        CultureInfo.CurrentUICulture = _oldUi;
        Directory.Delete(_data, true);
    }

    /// <summary>Loads the installer with the given choices in place and reads it.</summary>
    private T Fresh<T>(string? lang, Func<Assembly, T> read, string? prefsLanguage = null, string ui = "en-US")
    {
        Environment.SetEnvironmentVariable(WizardText.OverrideVariable, lang);
        if (prefsLanguage != null)
        {
            Directory.CreateDirectory(Path.Combine(_data, "ElraRio"));
            // Written under ElraRio in XDG_DATA_HOME, which the constructor points at this test's
            // temp folder.
            File.WriteAllText(Path.Combine(_data, "ElraRio", "app_prefs.json"), JsonSerializer.Serialize(new { Language = prefsLanguage }));
        }
        CultureInfo.CurrentUICulture = new CultureInfo(ui);
        // A separate collectible context loads the same file again, so its static constructors run
        // with the settings above; unloading starts in finally even if the reader throws.
        var alc = new AssemblyLoadContext("wizard-" + lang, isCollectible: true);
        try { return read(alc.LoadFromAssemblyPath(typeof(InstallRunner).Assembly.Location)); }
        finally { alc.Unload(); }
    }

    private static Type Text(Assembly asm) => asm.GetType("ElraRio.Brand.WizardText")!;
    private static string Code(Assembly asm) => (string)Text(asm).GetProperty("Code", Static)!.GetValue(null)!;

    private static Dictionary<string, string> Bundle(string code) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(
            TestSupport.Repo("001_ElraRio", "src", "Brand", $"wizard_strings_{code}.json")))!;

    [Fact]
    public async Task TheInstallJobLogsInTheChosenLanguage()
    {
        var log = new List<string>();
        string? failure = await Fresh("ja", asm => (Task<string?>)asm.GetType("ElraRio.Installer.InstallRunner")!
            .GetMethod("RunAsync", Static)!.Invoke(null, [TestSupport.Repo("stubs", "payload"), (Action<string>)log.Add])!);

        var ja = Bundle("ja");
        Assert.Null(failure);
        Assert.Equal(new[] { ja["i_log_installing"], ja["i_log_installed"], ja["i_log_pawnio_missing"] }, log);
    }

    [Fact]
    public void EveryLanguageResolvesToItsOwnCompleteBundle()
    {
        var en = Bundle("en");
        // Joins a string's sorted {n} placeholders, so a translation may move them but must keep
        // the same ones.
        static string Holes(string s) => string.Join(",", Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).Order());
        foreach (string code in WizardText.Codes)
        {
            // Naming a code as the override must resolve to exactly that code.
            Assert.Equal(code, Fresh(code, Code));
            var bundle = Bundle(code);
            Assert.Equal(en.Keys.Order(), bundle.Keys.Order());
            foreach (var (key, text) in en)
                Assert.True(Holes(text) == Holes(bundle[key]), $"{code}: {key}");
        }
    }

    [Fact]
    public void ArabicTurnsRightToLeftAndIsolatesAPath()
    {
        string path = @"C:\Users\u\AppData\Local\ElraRio";
        var (rtl, line) = Fresh("ar", asm => ((bool)Text(asm).GetProperty("IsRightToLeft", Static)!.GetValue(null)!,
            (string)Text(asm).GetMethod("F", Static)!.Invoke(null, ["u_log_settings_kept", new object[] { path }])!));
        Assert.True(rtl);
        // The path is wrapped in U+200E marks so it keeps left-to-right order inside Arabic text.
        Assert.Contains("\u200E" + path + "\u200E", line, StringComparison.Ordinal);
    }

    /// <summary>
    /// Cases in order: the override beats prefs; prefs beat the UI culture; an unknown override and
    /// an empty prefs value fall through to the UI culture's language; the override is trimmed and
    /// matched without case; Chinese cultures map to script codes.
    /// </summary>
    [Theory]
    [InlineData("de", "fr", "en-US", "de")]
    [InlineData(null, "fr", "en-US", "fr")]
    [InlineData("xx", "", "it-IT", "it")]
    [InlineData(" FR ", null, "en-US", "fr")]
    [InlineData(null, null, "zh-TW", "zh-Hant")]
    [InlineData(null, null, "zh-CN", "zh-Hans")]
    public void ResolvesOverrideThenPrefsThenUiLanguage(string? lang, string? prefs, string ui, string expected) =>
        Assert.Equal(expected, Fresh(lang, Code, prefs, ui));
}
