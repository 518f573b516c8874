using System.Text.Json;

namespace SolriRen;

/// <summary>
/// The file-system events of one library folder that are waiting to be processed: each path with
/// the time of its latest event. It is saved under the program's cache folder, so events that were
/// not processed before the program closed are handed over again after a restart.
/// </summary>
public sealed class LibraryDebounceState
{
    /// <summary>Event paths with the UTC time of their latest event, compared ignoring case.</summary>
    public Dictionary<string, DateTime> Pending { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime? LastEventUtc { get; set; }
    public DateTime? LastProcessedUtc { get; set; }

    public void Record(string path, DateTime utc)
    {
        Pending[path] = utc;
        LastEventUtc = utc;
    }

    /// <summary>
    /// True once no event has arrived for the whole quiet period, the rule that ends one
    /// debounce window.
    /// </summary>
    public bool IsQuiet(DateTime nowUtc, TimeSpan quietPeriod)
        => Pending.Count > 0 && LastEventUtc.HasValue && nowUtc - LastEventUtc.Value >= quietPeriod;

    /// <summary>
    /// Removes every event of <paramref name="processed"/> that has not happened again since, so
    /// a path changed again during the processing stays pending.
    /// </summary>
    public void RemoveProcessed(LibraryDebounceState processed, DateTime nowUtc)
    {
        foreach (var pair in processed.Pending)
        {
            if (Pending.TryGetValue(pair.Key, out var latest) && latest <= pair.Value)
                Pending.Remove(pair.Key);
        }

        LastProcessedUtc = nowUtc;
    }

    public LibraryDebounceState Copy() => new()
    {
        Pending = new Dictionary<string, DateTime>(Pending, StringComparer.OrdinalIgnoreCase),
        LastEventUtc = LastEventUtc,
        LastProcessedUtc = LastProcessedUtc
    };

    public static string GetStatePath(string libraryFolder)
        => Path.Combine(TalvelioPaths.CacheDir, "library_debounce",
            TmdbImageData.ComputePersistentFolderHexFromPath(libraryFolder) + ".json");

    /// <summary>A missing or unreadable file gives an empty state.</summary>
    public static LibraryDebounceState Load(string libraryFolder)
    {
        try
        {
            var path = GetStatePath(libraryFolder);
            if (!File.Exists(path))
                return new LibraryDebounceState();

            var state = JsonSerializer.Deserialize<LibraryDebounceState>(File.ReadAllText(path)) ?? new LibraryDebounceState();
            // The deserializer builds the dictionary with the default comparer.
            state.Pending = new Dictionary<string, DateTime>(state.Pending ?? new(), StringComparer.OrdinalIgnoreCase);
            return state;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new LibraryDebounceState();
        }
    }

    /// <summary>Written to a temporary file first, so a crash never leaves half a file.</summary>
    public void Save(string libraryFolder)
    {
        var path = GetStatePath(libraryFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, path, overwrite: true);
    }
}
