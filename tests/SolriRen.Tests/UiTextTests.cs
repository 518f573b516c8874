/*
 * Checks the embedded translation tables through UiText. The chosen language translates known
 * texts and leaves unknown ones unchanged. Every non-English table must have the German table's
 * keys, ignoring case, with matching placeholders and no blank values.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolriRen.Tests;

/// <summary>
/// The interface language tables embedded in the program, read through UiText. UiText is global
/// state, so the class runs apart from the others and puts English back at the end.
/// </summary>
[Collection("AppSettings")]
public sealed class UiTextTests : IDisposable
{
    public void Dispose() => UiText.Initialize("en");

    [Fact]
    public void ChosenLanguageTranslatesTableTextsAndLeavesOthersAsGiven()
    {
        UiText.Initialize("de");

        Assert.Equal("Einstellungen", UiText.T("Settings"));
        Assert.Equal("BESETZUNG", UiText.T("CAST"));
        // Surrounding whitespace is kept around the translation.
        Assert.Equal("  Speichern ", UiText.T("  Save "));
        // The pattern is translated first and then filled, giving "3 installiert".
        Assert.Equal("3 installiert", UiText.Format("{0} installed", 3));
        Assert.Equal("No such text in any table", UiText.T("No such text in any table"));
        // ForLanguage reads another table without switching languages, since LanguageCode is still
        // "de" afterwards.
        Assert.Equal("Paramètres", UiText.ForLanguage("Settings", "fr"));
        Assert.Equal("de", UiText.LanguageCode);
    }

    [Fact]
    public void EveryLanguageHasATableWithTheSameTextsAndPlaceholders()
    {
        // English is left out because the table texts are the English keys.
        Dictionary<string, Dictionary<string, string>> tables = UiText.Languages
            .Where(language => language.Code != "en")
            .ToDictionary(language => language.Code, language => Table(language.Code));
        // The German keys are the reference set, compared without regard to case.
        HashSet<string> keys = new(tables["de"].Keys, StringComparer.OrdinalIgnoreCase);

        foreach (KeyValuePair<string, Dictionary<string, string>> table in tables)
        {
            Assert.True(keys.SetEquals(table.Value.Keys), table.Key);
            // Initialize refuses a table holding one text twice in different case.
            UiText.Initialize(table.Key);
            // "Settings" must be translated in every table.
            Assert.NotEqual("Settings", UiText.T("Settings"));
            foreach (KeyValuePair<string, string> text in table.Value)
                Assert.True(Placeholders(text.Key) == Placeholders(text.Value) && text.Value.Trim().Length > 0, $"{table.Key}: {text.Key}");
        }
    }

    private static Dictionary<string, string> Table(string code)
    {
        using Stream? stream = typeof(UiText).Assembly.GetManifestResourceStream($"SolriRen.Localization.{code}.json");
        Assert.True(stream is not null, code);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream!)!;
    }

    /// <summary>
    /// Matches an index in braces with an optional format, such as {0} or {0:N0}.
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(" ", Regex.Matches(text, @"\{\d+[^}]*\}").Cast<Match>().Select(m => m.Value).OrderBy(x => x, StringComparer.Ordinal));
}
