/*
 * Writes diagnostic JSON files into a "DraviVex" folder under local application data. One file
 * holds the match request as built, the other the matched TMDB ids from a response. Each call
 * overwrites its file, and every error, I/O included, is swallowed, so the caller continues.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using SolriRen.Dtos;

namespace SolriRen
{
    public static class LibraryRequestDebug
    {
        public static void Export(LibraryMatchRequest request)
        {
            try
            {
                string debugDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraviVex");
                // The existence check only skips a call; CreateDirectory also creates any missing
                // parent folders.
                if (!Directory.Exists(debugDir)) Directory.CreateDirectory(debugDir);

                string debugPath = Path.Combine(debugDir, "library_request.json");
                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(debugPath, JsonSerializer.Serialize(request, options));
            }
            catch { }
        }

        public static void ExportMatchedTmdbIds(LibrarySeriesMatchResponseDto? response)
        {
            try
            {
                // An empty response writes nothing, so the previous file stays as it was.
                if (response == null || response.Series == null || response.Series.Count == 0)
                {
                    return;
                }

                string debugDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraviVex");
                if (!Directory.Exists(debugDir)) Directory.CreateDirectory(debugDir);

                string debugPath = Path.Combine(debugDir, "matched_tmdb_ids.json");

                // Keeps only entries marked Matched with a positive id; duplicates collapse and
                // ids are sorted ascending, e.g. 550, 13, 550 becomes [13, 550].
                var matchedTmdbIds = response.Series
                    .Where(x => x != null && x.Matched && x.TmdbId.HasValue && x.TmdbId.Value > 0)
                    .Select(x => x.TmdbId!.Value)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();

                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(debugPath, JsonSerializer.Serialize(matchedTmdbIds, options));
            }
            catch { }
        }
    }
}
