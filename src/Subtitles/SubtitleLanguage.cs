/*
 * Defines the supported subtitle languages and parses a code or name into one. The lookup is built
 * once from All. Every ISO 639-1 code, ISO 639-2 code, English name and listed bibliographic alias
 * resolves to the same shared instance, case-insensitively and after trimming.
 */
namespace SolriRen.Subtitles;

public sealed record SubtitleLanguage(string Iso6391, string Iso6392, string EnglishName)
{
    public static readonly SubtitleLanguage Hungarian = new("hu", "hun", "Hungarian"), English = new("en", "eng", "English"), German = new("de", "deu", "German");
    public static IReadOnlyList<SubtitleLanguage> All { get; } = [Hungarian, English, German, new("fr", "fra", "French"), new("es", "spa", "Spanish"), new("it", "ita", "Italian"), new("pt", "por", "Portuguese"), new("nl", "nld", "Dutch"), new("pl", "pol", "Polish"), new("cs", "ces", "Czech"), new("sk", "slk", "Slovak"), new("ro", "ron", "Romanian"), new("bg", "bul", "Bulgarian"), new("hr", "hrv", "Croatian"), new("sr", "srp", "Serbian"), new("sl", "slv", "Slovenian"), new("el", "ell", "Greek"), new("tr", "tur", "Turkish"), new("ru", "rus", "Russian"), new("uk", "ukr", "Ukrainian"), new("da", "dan", "Danish"), new("sv", "swe", "Swedish"), new("no", "nor", "Norwegian"), new("fi", "fin", "Finnish"), new("et", "est", "Estonian"), new("lv", "lav", "Latvian"), new("lt", "lit", "Lithuanian"), new("ar", "ara", "Arabic"), new("he", "heb", "Hebrew"), new("fa", "fas", "Persian"), new("hi", "hin", "Hindi"), new("bn", "ben", "Bengali"), new("zh", "zho", "Chinese"), new("ja", "jpn", "Japanese"), new("ko", "kor", "Korean"), new("th", "tha", "Thai"), new("vi", "vie", "Vietnamese"), new("id", "ind", "Indonesian"), new("ms", "msa", "Malay")];
    /// <summary>
    /// This field must stay declared after All, since static initializers run in text order and
    /// CreateLookup reads All.
    /// </summary>
    static readonly IReadOnlyDictionary<string, SubtitleLanguage> Lookup = CreateLookup();
    /// <summary>
    /// Null, blank or unknown input returns false with a null language.
    /// </summary>
    public static bool TryParse(string? value, out SubtitleLanguage? language) { language = null; return !string.IsNullOrWhiteSpace(value) && Lookup.TryGetValue(value.Trim(), out language); }
    public static SubtitleLanguage Parse(string value) => TryParse(value, out var language) ? language! : throw new ArgumentException("Unsupported language: " + value, nameof(value));
    static IReadOnlyDictionary<string, SubtitleLanguage> CreateLookup()
    {
        var dictionary = new Dictionary<string, SubtitleLanguage>(StringComparer.OrdinalIgnoreCase);
        // Add throws on a repeated key, so a code or name shared by two languages would fail type
        // initialization.
        foreach (var language in All) { dictionary.Add(language.Iso6391, language); dictionary.Add(language.Iso6392, language); dictionary.Add(language.EnglishName, language); }
        // ISO 639-2/B codes such as "ger" map to the entry of the matching 639-1 code, so both
        // spellings yield the same instance.
        foreach (var (legacy, canonical) in new Dictionary<string, string> { ["ger"] = "de", ["fre"] = "fr", ["dut"] = "nl", ["cze"] = "cs", ["slo"] = "sk", ["rum"] = "ro", ["gre"] = "el", ["chi"] = "zh", ["per"] = "fa", ["may"] = "ms" }) dictionary.Add(legacy, dictionary[canonical]);
        return dictionary;
    }
}
