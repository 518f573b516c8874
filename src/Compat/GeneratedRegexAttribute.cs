namespace System.Text.RegularExpressions;

/// <summary>
/// net48 has no regex source generator and no GeneratedRegexAttribute. The attribute stays on the
/// partial methods as the record of their pattern; each has a hand-written implementing part.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
internal sealed class GeneratedRegexAttribute : Attribute
{
    public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }
    public GeneratedRegexAttribute(string pattern, RegexOptions options) { Pattern = pattern; Options = options; }
    public string Pattern { get; }
    public RegexOptions Options { get; }
}
