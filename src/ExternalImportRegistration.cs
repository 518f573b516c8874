namespace SolriRen;

/// <summary>
/// A title imported from outside the library folder (a file opened from the shell), kept in
/// settings.json so it is shown again at the next start.
/// </summary>
internal sealed class ExternalImportRegistration
{
    public string MediaType { get; set; } = "";
    public string RootPath { get; set; } = "";
    public string SeedPath { get; set; } = "";
    public string ParsedTitle { get; set; } = "";
}
