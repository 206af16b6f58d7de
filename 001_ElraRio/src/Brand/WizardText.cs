using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Markup;

namespace ElraRio.Brand;

/// <summary>
/// Runtime localizer for the installer wizard.
///
/// Strings live in plain JSON files (`wizard_strings_*.json`, embedded in this assembly), one per
/// language, so a translator edits data — never this file and never the XAML:
///   - XAML pulls a string with the `{local:T Key}` markup extension (resolved against this class);
///   - code-behind uses `WizardText.T(key)` / `WizardText.F(key, args)` for the dynamic strings
///     (log lines, confirmations, progress, messages returned by the install runner).
///
/// Language resolution reads the app's Settings → Language
/// (%LOCALAPPDATA%\ElraRio\app_prefs.json, "Language"), so the wizard and the app agree on the
/// chosen language:
///   1. ELRARIO_WIZARD_LANG override — an explicit choice wins even over a corrupt prefs file;
///   2. the app's saved explicit choice (non-empty "Language");
///   3. automatic: a Chinese Traditional Windows UI language → zh-Hant, any other Chinese UI
///      locale → zh-Hans;
///   4. any other supported UI language as is; anything else falls back to English.
/// A missing or unreadable prefs file resolves to "automatic", exactly like an absent pref.
///
/// RTL languages (Arabic): every Latin-script run on a given line — brand names, paths, log lines,
/// version segments, "3 / 5"-style step counters — gets LRM marks around it (`LatinRun`). Without
/// that each of those runs would be reordered within its own embedded direction and read
/// backwards. `ApplyTo` also flips the window's flow direction.
/// </summary>
internal static class WizardText
{
    /// <summary>Every supported UI language.</summary>
    internal static readonly string[] Codes =
        { "en", "fr", "it", "de", "es", "ru", "uk", "ja", "zh-Hans", "zh-Hant", "ar" };

    /// <summary><c>ELRARIO_WIZARD_LANG</c> — beats everything; unknown values are ignored.</summary>
    internal const string OverrideVariable = "ELRARIO_WIZARD_LANG";

    private static readonly Dictionary<string, string> Fallback = Load("en");
    private static readonly Dictionary<string, string> Current;

    /// <summary>Left-to-right mark — the standard BiDi isolator for opaque runs (bdi equivalent).</summary>
    private const char Lrm = '\u200E';

    /// <summary>A "run" worth isolating: Latin-script letters/digits plus the URL/path/version
    /// punctuation that stays attached, and internal spaces continued by latin-initial words
    /// ("S3D Suite", "High DPI"); a leading unmatched "(" is peeled off as an opening bracket below.
    /// Anything outside Latin script ends the run, so localized wording stays natural and only the
    /// opaque parts flip back.</summary>
    private static readonly Regex LatinRun =
        new(@"\(?[A-Za-z0-9][A-Za-z0-9._/()+:\-\\]*(?: [A-Za-z0-9][A-Za-z0-9._/()+:\-\\]*)*", RegexOptions.Compiled);

    /// <summary>Resolved language tag (one of <see cref="Codes"/>).</summary>
    internal static string Code { get; }

    /// <summary>True for right-to-left languages (Arabic) — drives <see cref="ApplyTo"/>.</summary>
    internal static bool IsRightToLeft { get; }

    static WizardText()
    {
        string code = Resolve();
        // English reuses the already-loaded fallback map instead of parsing it twice.
        Dictionary<string, string> active = code == "en" ? Fallback : Load(code);
        // An empty map means the bundle was missing or failed to parse. Code then reports "en", so
        // IsRightToLeft never turns on without Arabic strings.
        bool usable = active.Count > 0;
        Current = usable ? active : Fallback;
        Code = usable ? code : "en";
        IsRightToLeft = Code == "ar";
    }

    /// <summary>
    /// Translate one string. Missing keys fall back to English; if that is missing too, the key
    /// itself is returned (visible bug beats a blank control). Every localized value is run
    /// through <see cref="IsolateLatinRuns"/> (no-op on LTR), so a translator never has to know
    /// about LRM marks.
    /// </summary>
    internal static string T(string key) =>
        IsolateLatinRuns(Current.TryGetValue(key, out string? v) ? v : Fallback.TryGetValue(key, out string? en) ? en : key, IsRightToLeft);

    /// <summary>Translate and fill {0}, {1}, … placeholders.</summary>
    internal static string F(string key, params object[] args)
    {
        // Same lookup chain as T. The fallback happens before formatting so placeholders are
        // filled in whichever template was found.
        string s = Current.TryGetValue(key, out string? v) ? v : Fallback.TryGetValue(key, out string? en) ? en : key;
        // The invariant culture keeps numbers such as exit codes identical in every language.
        try { s = string.Format(System.Globalization.CultureInfo.InvariantCulture, s, args); }
        catch (FormatException) { /* malformed translation — ship the template rather than crash */ }
        // Isolation runs after formatting, so Latin text arriving through arguments, like paths
        // and codes, is wrapped too.
        return IsolateLatinRuns(s, IsRightToLeft);
    }

    /// <summary>Right-to-left treatment for a wizard window: flips the whole layout and re-points
    /// the listed controls' fonts at the window's "FontUiRegular" resource, when it exists. No-op
    /// on LTR — English keeps its exact current look.</summary>
    internal static void ApplyTo(Window window, params FrameworkElement[] monoText)
    {
        if (!IsRightToLeft) return;
        window.FlowDirection = FlowDirection.RightToLeft;
        if (window.TryFindResource("FontUiRegular") is System.Windows.Media.FontFamily uiFamily)
            foreach (var e in monoText)
                System.Windows.Documents.TextElement.SetFontFamily(e, uiFamily);
    }

    /// <summary>Modal MessageBoxes render right-to-left for Arabic (explicit options; 0 — the
    /// default — for every other language).</summary>
    internal static MessageBoxOptions BoxOptions =>
        IsRightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;

    // ── Resolution ──────────────────────────────────────────────────────────────

    private static string Resolve()
    {
        // Supported trims and matches case-insensitively, so " FR " resolves to "fr". Unknown
        // values fall through to the prefs file.
        if (Supported(Environment.GetEnvironmentVariable(OverrideVariable)) is string fromOverride) return fromOverride;

        // The app's real choice lives in Settings → Language, persisted to
        // %LOCALAPPDATA%\ElraRio\app_prefs.json ("Language"; "" = automatic).
        try
        {
            string prefs = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElraRio", "app_prefs.json");
            if (File.Exists(prefs))
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(prefs));
                // Only a string "Language" is used. An empty string fails Supported and so means
                // automatic.
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("Language", out JsonElement lang) &&
                    lang.ValueKind == JsonValueKind.String &&
                    Supported(lang.GetString()) is string fromPrefs)
                    return fromPrefs;
            }
        }
        catch { /* unreadable/corrupt prefs → behave exactly like an absent pref (automatic) */ }

        var ui = System.Globalization.CultureInfo.CurrentUICulture;
        string two = ui.TwoLetterISOLanguageName;
        if (two == "zh")
        {
            // Script-less Chinese names are mapped by region: Taiwan, Hong Kong and Macau get
            // zh-Hant, and everything else, such as zh-CN or zh-SG, gets zh-Hans.
            bool hant = ui.Name.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                        ui.Name is "zh-TW" or "zh-HK" or "zh-MO";
            return hant ? "zh-Hant" : "zh-Hans";
        }
        return Supported(two) ?? "en";
    }

    /// <summary>
    /// Returns the canonical spelling from Codes, for example "zh-hans" becomes "zh-Hans", so the
    /// resource suffix matches.
    /// </summary>
    private static string? Supported(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null
        : Codes.FirstOrDefault(c => c.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase));

    // ── JSON bundle ─────────────────────────────────────────────────────────────

    /// <summary>Load the embedded `wizard_strings_{code}.json` (one JSON object of key → string).
    /// Resource names are the project-relative paths with separators dotted —
    /// "ElraRio.Installer.src.Brand.wizard_strings_en.json" — so the loader matches on that suffix rather than
    /// hard-coding the directory. A missing/invalid file yields an empty map (callers fall back).</summary>
    private static Dictionary<string, string> Load(string code)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // The first name ending in the suffix wins. The "wizard_strings_" prefix stops
            // "zh-Hans" from matching another code's file.
            string? name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("wizard_strings_" + code + ".json", StringComparison.OrdinalIgnoreCase));
            if (name == null) return map;
            using Stream? stream = asm.GetManifestResourceStream(name);
            if (stream == null) return map;
            using JsonDocument doc = JsonDocument.Parse(stream);
            // Non-string values are skipped, and a root that is not an object throws and empties
            // the map.
            foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.String)
                    map[prop.Name] = prop.Value.GetString() ?? "";
        }
        catch { map.Clear(); /* any parse problem → caller falls back to English */ }
        return map;
    }

    // ── RTL isolation (Arabic only) ─────────────────────────────────────────────

    /// <summary>Wrap each Latin-script run in LRM marks on an RTL wizard, so embedded Latin
    /// fragments read left-to-right inside Arabic text instead of being reordered within their
    /// own line direction. No-op on LTR, and idempotent: runs already wrapped in marks are left
    /// as-is.</summary>
    internal static string IsolateLatinRuns(string text, bool rightToLeft)
    {
        if (string.IsNullOrEmpty(text) || !rightToLeft) return text;
        return LatinRun.Replace(text, m =>
        {
            string run = m.Value;
            // Pure digit or punctuation runs such as "3 / 5" or "3.11" are left unmarked. Only
            // runs with a letter get LRM marks.
            if (!run.Any(char.IsLetter)) return run;
            int b = m.Index, e = m.Index + run.Length;
            // Skips a run already surrounded by marks, which keeps repeat calls from nesting
            // marks.
            if (b > 0 && text[b - 1] == Lrm && e < text.Length && text[e] == Lrm) return run;
            string opening = "", closing = "";
            // An unmatched leading "(" is moved outside the marks, so "(Beta" becomes "(" + LRM +
            // "Beta" + LRM.
            if (run[0] == '(' && !run.Contains(')')) { opening = "("; run = run[1..]; }
            // Trailing "." and ":" and an unmatched ")" move outside, so "ElraRio:" becomes LRM +
            // "ElraRio" + LRM + ":".
            while (run.Length > 0 &&
                   (run[^1] == '.' || run[^1] == ':' || (run[^1] == ')' && !run.Contains('('))))
            {
                closing = run[^1] + closing; run = run[..^1];
            }
            return opening + Lrm + run + Lrm + closing;
        });
    }
}

// ── XAML markup extension ───────────────────────────────────────────────────

/// <summary><c>{local:T Key}</c> — the XAML-side counterpart of <c>WizardText.T("Key")</c>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    public string Key { get; set; } = "";
    public TExtension() { }
    public TExtension(string key) { Key = key; }
    /// <summary>
    /// Resolved once, when the XAML loads. Changing the language requires a new process.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => WizardText.T(Key);
}
