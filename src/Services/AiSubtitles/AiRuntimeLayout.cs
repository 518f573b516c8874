/*
 * Builds paths under an "ai" folder inside TalvelioPaths.AppDataDir and decides which runtime
 * directory to serve. A pointer file names a package version, and ResolveActiveRoot maps it to a
 * folder under the packages root, falling back to the base root on any doubt. Activate writes that
 * pointer through a uniquely named temporary file and a move. IsSafeVersion and IsUnderRoot screen
 * every version string before it becomes a path.
 */
using System;
using System.IO;

namespace SolriRen.Services.AiSubtitles
{
    internal static class AiRuntimeLayout
    {
        internal const string ActivePointerFileName = "active-runtime.txt";

        /// <summary>
        /// Recomputed on every access, so each derived path follows the current AppDataDir value.
        /// </summary>
        public static string BaseRoot
            => Path.Combine(TalvelioPaths.AppDataDir, "ai");

        public static string PackagesRoot
            => Path.Combine(BaseRoot, "packages");

        public static string StagingRoot
            => Path.Combine(BaseRoot, ".staging");

        public static string ActivePointerPath
            => Path.Combine(BaseRoot, ActivePointerFileName);

        /// <summary>
        /// Resolve the AI runtime root that should be served. An installed
        /// package selected by active-runtime.txt is preferred; if that pointer
        /// is missing or unsafe, fall back to the legacy layout directly in
        /// the AI base root.
        /// </summary>
        public static string ResolveActiveRoot()
        {
            var legacyRoot = Path.GetFullPath(BaseRoot);

            try
            {
                if (!File.Exists(ActivePointerPath))
                    return legacyRoot;

                // Trim strips the newline that Activate appends after the version.
                var version = File.ReadAllText(ActivePointerPath).Trim();
                if (!IsSafeVersion(version))
                    return legacyRoot;

                var candidate = Path.GetFullPath(Path.Combine(PackagesRoot, version));
                if (!IsUnderRoot(candidate, Path.GetFullPath(PackagesRoot)))
                    return legacyRoot;

                if (!Directory.Exists(candidate))
                    return legacyRoot;

                return candidate;
            }
            catch
            {
                // Any read or path error ends here, so callers get the legacy root instead of an
                // exception.
                return legacyRoot;
            }
        }

        public static string PackageRoot(string version)
        {
            if (!IsSafeVersion(version))
                throw new ArgumentException("Invalid AI runtime package version.", nameof(version));

            var candidate = Path.GetFullPath(Path.Combine(PackagesRoot, version));
            if (!IsUnderRoot(candidate, Path.GetFullPath(PackagesRoot)))
                throw new InvalidOperationException("AI runtime package path escaped the package root.");

            return candidate;
        }

        /// <summary>
        /// Atomically switch every helper/model consumer to a package that has
        /// already been installed. Old versions stay on disk.
        /// </summary>
        public static void Activate(string version)
        {
            var candidate = PackageRoot(version);
            if (!Directory.Exists(candidate))
                throw new DirectoryNotFoundException("AI runtime package was not found: " + candidate);

            Directory.CreateDirectory(BaseRoot);
            // The random suffix keeps concurrent activations from writing the same temporary file.
            var temporaryPointer = ActivePointerPath + ".tmp-" + Guid.NewGuid().ToString("N");

            try
            {
                File.WriteAllText(temporaryPointer, version + Environment.NewLine);
                // Both files sit in the same directory, so the move replaces the pointer by rename
                // rather than by copying its contents.
                File.Move(temporaryPointer, ActivePointerPath, overwrite: true);
            }
            finally
            {
                try
                {
                    // After a successful move the temporary file no longer exists, so this only
                    // removes leftovers from a failed write or move.
                    if (File.Exists(temporaryPointer))
                        File.Delete(temporaryPointer);
                }
                catch
                {
                    // The old pointer remains valid if this cleanup fails.
                }
            }
        }

        internal static bool IsSafeVersion(string version)
        {
            // Null or blank input and anything over 64 characters are rejected outright.
            if (string.IsNullOrWhiteSpace(version) || version.Length > 64)
                return false;

            foreach (var character in version)
            {
                // Excluding separators keeps the version a single path segment: "1.2_rc" passes,
                // but "1.2/rc" and "a\b" fail.
                var safe = char.IsAsciiLetterOrDigit(character)
                    || character == '-'
                    || character == '.'
                    || character == '_';
                if (!safe)
                    return false;
            }

            // "." and ".." consist only of allowed characters yet would point at the packages root
            // or its parent.
            return version != "." && version != "..";
        }

        internal static bool IsUnderRoot(string candidate, string root)
        {
            // The trailing separator stops a sibling such as "...\packages2" from matching the
            // root "...\packages". It also means the root itself does not count as under itself.
            var fullRoot = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // The comparison ignores case, so a candidate whose letters differ only in case from
            // the root still counts as inside it.
            return Path.GetFullPath(candidate).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }
    }
}
