using System.Text.Json.Serialization;

namespace SolriRen;

/// <summary>
/// A movie file found by the scan, with an optional release year.
/// </summary>
public sealed class LibraryMovie
{
    public string Title { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int? Year { get; set; }

    // Other names for the members above; the structure cache stores only those.
    [JsonIgnore] public string MovieTitle { get => Title; set => Title = value; }
    [JsonIgnore] public string SourcePath { get => FilePath; set => FilePath = value; }
    [JsonIgnore] public string VideoPath { get => FilePath; set => FilePath = value; }
    [JsonIgnore] public string StreamUrl { get => FilePath; set => FilePath = value; }
    [JsonIgnore] public string FileName => Path.GetFileName(FilePath);

    /// <summary>A subtitle or image file beside the video with the same name (see LibraryScanner.FindSidecars).</summary>
    public string? SubtitlePath { get; set; }
    public string? ThumbnailPath { get; set; }
}
