/*
 * Tests WizardText as loaded in the test process, where the language resolves to English: key
 * lookup, formatting, and marking Latin runs in right-to-left text.
 */
using System.Globalization;
using System.Text.Json;
using ElraRio.Brand;
using Xunit;

namespace ElraRio.Tests;

public class WizardTextTests
{
    [Fact]
    public void TReadsTheEnglishBundleThenFallsBackToTheKey()
    {
        Assert.Equal("en", WizardText.Code);
        Assert.Equal(EnglishBundle()["i_log_installed"], WizardText.T("i_log_installed"));
        Assert.Equal("no_such_key", WizardText.T("no_such_key"));
    }

    [Fact]
    public void FFormatsInvariantlyAndKeepsAMalformedTemplate()
    {
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Under de-DE a culture-aware format would print 1,5, so this shows F formats
            // invariantly.
            string line = WizardText.F("i_version", 1.5);
            Assert.Contains("1.5", line);
            Assert.DoesNotContain("{0}", line);
        }
        finally { CultureInfo.CurrentCulture = old; }
        // An unknown key is its own template; {x} is not a valid format item, and F returns the
        // template as is.
        Assert.Equal("{0} {x}", WizardText.F("{0} {x}", 1));
    }

    /// <summary>
    /// Latin runs get U+200E on each side, with brackets before and punctuation after kept outside;
    /// digits and slashes alone stay unmarked.
    /// </summary>
    [Theory]
    [InlineData("تثبيت ElraRio الآن", "تثبيت \u200EElraRio\u200E الآن")]
    [InlineData("نسخة (Beta", "نسخة (\u200EBeta\u200E")]
    [InlineData("المجلد C:/x/y.", "المجلد \u200EC:/x/y\u200E.")]
    [InlineData("برنامج ElraRio:", "برنامج \u200EElraRio\u200E:")]
    [InlineData("الخطوة 3 / 5 و 3.11", "الخطوة 3 / 5 و 3.11")]
    public void IsolatesLatinRunsOnRightToLeft(string text, string expected)
    {
        string once = WizardText.IsolateLatinRuns(text, rightToLeft: true);
        Assert.Equal(expected, once);
        // A second pass must not add marks again.
        Assert.Equal(once, WizardText.IsolateLatinRuns(once, rightToLeft: true));
        Assert.Equal(text, WizardText.IsolateLatinRuns(text, rightToLeft: false));
    }

    private static Dictionary<string, string> EnglishBundle() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(
            TestSupport.Repo("001_ElraRio", "src", "Brand", "wizard_strings_en.json")))!;
}
