/*
 * Builds a per-user folder under local application data, creating it on every call, and the path
 * of the cache database file inside that folder.
 */
using System;
using System.IO;

namespace SolriRen
{
    internal static class TmdbPaths
    {
        private const string AppFolderName = "DraviVex";

        public static string GetTmdbFolder()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(root, AppFolderName);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetTmdbDbPath()
            => Path.Combine(GetTmdbFolder(), "tmdb_cache.sqlite");
    }
}
