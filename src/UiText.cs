/*
 * Translates UI strings. Initialize picks a supported language code, loads that language's
 * embedded JSON table mapping source text to translations, and sets the UI culture. T looks
 * strings up in that table, and Format translates and then formats with the language's culture.
 * English, unknown keys and a missing resource all return the source text unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Resources;
using System.Text.Json;
using System.Windows.Forms;

namespace SolriRen
{
    internal static class UiText
    {
        internal sealed record Language(string Code, string Name)
        {
            public override string ToString() => Name;
        }
        /// <summary>
        /// Supported UI languages; the Code values also name the embedded resources
        /// SolriRen.Localization.{code}.json.
        /// </summary>
        internal static readonly Language[] Languages = [
            new("en", "English"),
            new("de", "Deutsch"),
            new("it", "Italiano"),
            new("es", "Español"),
            new("fr", "Français"),
            new("nl", "Nederlands"),
            new("ru", "Русский"),
            new("pt-BR", "Português (Brasil)"),
            new("pl", "Polski"),
            new("hu", "Magyar"),
            new("tr", "Türkçe")
        ];

        internal static string LanguageCode { get; private set; } = "en";
        /// <summary>
        /// Until Initialize runs, this table is empty and LanguageCode is "en", so T returns its
        /// input; after Initialize the keys compare case-insensitively.
        /// </summary>
        private static IReadOnlyDictionary<string, string> _messages = new Dictionary<string, string>();
        internal static CultureInfo Culture => CultureInfo.GetCultureInfo(LanguageCode);
        /// <summary>
        /// Unknown or null codes fall back to "en"; a match returns the list's own casing, so
        /// "PT-br" becomes "pt-BR".
        /// </summary>
        internal static string NormalizeLanguage(string code) =>
            Languages.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase))?.Code ?? "en";

        internal static void Initialize(string code)
        {
            LanguageCode = NormalizeLanguage(code);
            using Stream? stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"SolriRen.Localization.{LanguageCode}.json");
            // A missing resource or a JSON null both produce an empty table, so every lookup
            // misses.
            _messages = stream is null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(
                    JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [],
                    StringComparer.OrdinalIgnoreCase);
            // Sets the culture for the current thread and the default for threads created later.
            CultureInfo.CurrentUICulture = Culture;
            CultureInfo.DefaultThreadCurrentUICulture = Culture;
        }

        /// <summary>
        /// An exact key match wins, and when the source is entirely upper case, such as "CAST", the
        /// translation is upper-cased in the language's culture. Otherwise the trimmed source is
        /// looked up and its outer whitespace is restored. For "  Save ", the translation of "Save"
        /// gets the two leading spaces and the one trailing space back.
        /// </summary>
        internal static string T(string source) =>
            LanguageCode == "en" || string.IsNullOrEmpty(source)
                ? source
                : _messages.TryGetValue(source, out string? value)
                    ? source == source.ToUpperInvariant() ? value.ToUpper(Culture) : value
                    : (source.Trim() is var trimmed && _messages.TryGetValue(trimmed, out string? inner))
                        ? source[..^source.TrimStart().Length] + inner + source[(source.TrimEnd().Length)..]
                        : source;

        /// <summary>
        /// Reads and parses the resource again on every call and matches keys case-sensitively,
        /// unlike T; any miss returns the source.
        /// </summary>
        internal static string ForLanguage(string source, string code)
        {
            string language = NormalizeLanguage(code);
            if (language == "en")
                return source;
            using Stream? stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"SolriRen.Localization.{language}.json");
            if (stream is null)
                return source;
            Dictionary<string, string>? messages = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
            return messages is not null && messages.TryGetValue(source, out string? localized) ? localized : source;
        }

        /// <summary>
        /// The source is translated first, then its placeholders are filled using the language
        /// culture's number and date formats.
        /// </summary>
        internal static string Format(string source, params object[] arguments) =>
            string.Format(Culture, T(source), arguments);
    }
}
