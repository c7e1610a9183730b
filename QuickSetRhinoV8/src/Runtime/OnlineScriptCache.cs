using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuickSet.Runtime
{
    /// Keeps Patreon-supplied definitions on disk between uses.
    ///
    /// A supporter downloads a definition once; after that the script can
    /// open without a network connection.
    public static class OnlineScriptCache
    {
        /// Anything older is treated as missing and fetched again.
        static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

        /// <summary>
        /// One client serves every download. ConnectTimeout limits only connection setup; the
        /// overall limit comes from the linked token in DownloadAsync.
        /// </summary>
        static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(15),
        })
        {
            // Zip packages can take a while; every read still observes the
            // caller's cancellation token.
            Timeout = Timeout.InfiniteTimeSpan,
        };

        /// <summary>
        /// Under the temp folder, so it can vanish at any time; every reader treats a missing root
        /// as an empty cache.
        /// </summary>
        public static string RootDirectory => Path.Combine(
            Path.GetTempPath(), "QuickSet", "OnlineCache");

        /// <summary>The cached `.gh`/`.qsh` path for a script, whether or
        /// not it has been downloaded yet.</summary>
        public static string PathFor(string scriptId, string fileName)
        {
            // Both parts pass through SanitizeSegment, so each is a single name rather than a
            // path, e.g. "../x" becomes "_x".
            var folder = SanitizeSegment(scriptId, "script");
            var file = SanitizeSegment(fileName, "script.gh");
            return Path.Combine(RootDirectory, folder, file);
        }

        /// Whether `path` lies inside the online cache.
        public static bool IsCached(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;

            try
            {
                // The trailing separator stops a sibling such as ".../OnlineCacheOld/a.gh" from
                // matching the prefix ".../OnlineCache".
                var root = Path.GetFullPath(RootDirectory).TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                // GetFullPath resolves ".." first, and the test ignores case.
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A malformed path counts as not cached rather than throwing.
                return false;
            }
        }

        /// Deletes the cached copy of a script.
        public static void Forget(string scriptId)
        {
            try
            {
                var folder = Path.Combine(RootDirectory, SanitizeSegment(scriptId, "script"));
                // access.json goes with the folder, so NeedsAccessCheck returns true for this
                // script afterwards.
                if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to clear the cached copy of {scriptId}: {exception.Message}");
            }
        }

        // --- Access record --------------------------------------------------
        //
        // Every script fetched records the tier it was granted at, so the
        // lock can be applied without a second round trip when the
        // definition opens.

        private sealed class AccessRecord
        {
            /// "free" or "patreon".
            public string Tier { get; set; } = "free";

            /// When the pass was last proven valid. Drives the offline grace.
            public DateTime VerifiedUtc { get; set; }
        }

        /// <summary>
        /// The record sits in the script's own folder, so Forget, ForgetPaidScripts and
        /// SweepExpired remove it along with the definition.
        /// </summary>
        private static string AccessFile(string scriptId) => Path.Combine(
            RootDirectory, SanitizeSegment(scriptId, "script"), "access.json");

        public static void RecordAccess(string scriptId, string tier)
        {
            try
            {
                var path = AccessFile(scriptId);
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                // A blank tier is stored as "free". Readers treat any tier other than "patreon"
                // (ignoring case) as free.
                var record = new AccessRecord
                {
                    Tier = string.IsNullOrWhiteSpace(tier) ? "free" : tier,
                    VerifiedUtc = DateTime.UtcNow,
                };
                File.WriteAllText(path, JsonSerializer.Serialize(record));
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to record access for {scriptId}: {exception.Message}");
            }
        }

        public static void MarkVerified(string scriptId)
        {
            // Keeps the stored tier. When no record can be read, a new one with the default tier
            // "free" is written.
            var record = ReadAccess(scriptId) ?? new AccessRecord();
            record.VerifiedUtc = DateTime.UtcNow;

            try
            {
                var path = AccessFile(scriptId);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(record));
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to update access for {scriptId}: {exception.Message}");
            }
        }

        private static AccessRecord ReadAccess(string scriptId)
        {
            try
            {
                var path = AccessFile(scriptId);
                // A missing file and unparseable JSON both give null, which callers treat as "no
                // record".
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<AccessRecord>(File.ReadAllText(path))
                    : null;
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to read access for {scriptId}: {exception.Message}");
                return null;
            }
        }

        /// The ID a cached definition was filed under: its directory name.
        public static string ScriptIdFor(string path)
        {
            if (!IsCached(path)) return null;

            try
            {
                // The first segment below the root is the script folder, e.g. root/abc/sub/x.gh
                // gives "abc". Both separator kinds are split on.
                var folder = Path.Combine(RootDirectory, Path.GetRelativePath(RootDirectory, path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0]);
                return folder == null ? null : Path.GetFileName(folder);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// Whether this run should check access for a cached script at all.
        /// A script without a record always needs a check; a free script never
        /// does; a Patreon script does once the offline grace window has
        /// passed since it was last verified.
        public static bool NeedsAccessCheck(string scriptId)
        {
            var record = ReadAccess(scriptId);
            // No record, or an unreadable one, always needs a check.
            if (record == null) return true;

            if (!string.Equals(record.Tier, "patreon", StringComparison.OrdinalIgnoreCase))
                return false;

            // With the 7-day grace, a pass verified 8 days ago needs a check and one verified 6
            // days ago does not.
            return DateTime.UtcNow - record.VerifiedUtc > OfflineGrace;
        }

        /// Whether a cached supporter script may open right now.
        public static bool MayOpen(string path, out string reason)
        {
            reason = "not cached";

            var scriptId = ScriptIdFor(path);
            // Paths outside the cache are never gated.
            if (scriptId == null) return true;

            var record = ReadAccess(scriptId);
            // Only a readable record with tier "patreon" is gated here; a missing record opens.
            if (record == null || !string.Equals(record.Tier, "patreon", StringComparison.OrdinalIgnoreCase))
            {
                reason = "free";
                return true;
            }

            // IsValid fills reason. On success it is prefixed; on failure it is kept for the log
            // line below.
            if (AccessPass.IsValid(out reason))
            {
                reason = "pass " + reason;
                return true;
            }

            // An explicit sign-out lapses the pass, but it is still the
            // supporter's act.
            if (AccessPass.SignedOut) return false;

            // An explicit refusal is final. Drop the pass and everything that
            // came down on it.
            var cleared = ForgetPaidScripts();
            AccessPass.Forget();
            Logger.Log($"Supporter access refused ({reason}); cleared {cleared} cached script(s).");
            return false;
        }

        /// Deletes every cached script that has no access record or whose
        /// record says it needs a Patreon pass.
        public static int ForgetPaidScripts()
        {
            var removed = 0;

            try
            {
                if (!Directory.Exists(RootDirectory)) return 0;

                foreach (var folder in Directory.GetDirectories(RootDirectory))
                {
                    var scriptId = Path.GetFileName(folder);
                    var record = ReadAccess(scriptId);

                    // Only a folder with a readable non-"patreon" record is kept; a folder without
                    // access.json is removed too.
                    if (record != null && !string.Equals(record.Tier, "patreon", StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        Directory.Delete(folder, recursive: true);
                        removed++;
                    }
                    catch (Exception exception)
                    {
                        Logger.Log($"Unable to clear {scriptId}: {exception.Message}");
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to clear supporter scripts: {exception.Message}");
            }

            // Logged even when the count is zero or enumeration stopped early; the count covers
            // only folders actually deleted.
            Logger.Log($"Cleared {removed} supporter script(s) from the cache.");
            return removed;
        }

        /// The fresh cached definition for a script, or `null` when it has
        /// never been downloaded or has aged past `Lifetime`.
        public static string TryGetFresh(string scriptId, string fileName)
        {
            try
            {
                var path = PathFor(scriptId, fileName);
                // A package's zip is deleted after unpacking, so the definition found in its
                // folder stands in for it.
                if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) path = FindDefinition(Path.GetDirectoryName(path));
                if (path == null || !File.Exists(path)) return null;

                var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
                // Age runs from the last write, which DownloadAsync and Unpack refresh. A copy
                // reused on day 29 stays fresh until day 59.
                return age < Lifetime ? path : null;
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to inspect the online cache: {exception.Message}");
                return null;
            }
        }

        /// How long a verified Patreon pass is trusted before access is
        /// checked again.
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

        /// Streams a download to disk and returns the path of the resulting
        /// definition. Reuses a copy that has not aged past `Lifetime`.
        ///
        /// `onProgress` receives a 0-100 percentage; it is called on a
        /// thread-pool thread, so the caller marshals it onto the UI.
        ///
        /// `cancellationToken` aborts the download; it governs the whole
        /// transfer rather than just the request headers.
        public static async Task<string> DownloadAsync(
            string scriptId, string fileName, string url,
            Action<int>? onProgress = null,
            CancellationToken cancellationToken = default, bool force = false)
        {
            // force skips the cached copy and always downloads.
            var cached = force ? null : TryGetFresh(scriptId, fileName);
            if (cached != null)
            {
                onProgress?.Invoke(100);
                // Touching the file restarts Lifetime; a failure here is only logged.
                try { File.SetLastWriteTimeUtc(cached, DateTime.UtcNow); }
                catch (Exception exception) { Logger.Log($"Unable to refresh online cache timestamp: {exception.Message}"); }
                return cached;
            }

            var destination = PathFor(scriptId, fileName);
            var folder = Path.GetDirectoryName(destination);
            // Bytes go to ".partial" and are moved into place only when complete. "x.gh.partial"
            // ends in neither .gh nor .qsh, so FindDefinition never picks it up.
            var partial = destination + ".partial";

            Directory.CreateDirectory(folder);

            try
            {
                // The caller's token or 5 minutes, whichever comes first, covers headers and body
                // alike.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                var cancellation = timeout.Token;

                // The body is streamed as it arrives, not buffered in memory first.
                using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                using var source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
                // The using block closes the file before File.Move needs it.
                using (var target = File.Create(partial))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    var contentLength = response.Content.Headers.ContentLength;
                    var lastPercent = -1;

                    while (true)
                    {
                        var read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false);
                        if (read == 0) break;

                        await target.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
                        total += read;

                        // Progress is reported only with a positive Content-Length; otherwise the
                        // caller sees only the final 100.
                        if (contentLength > 0)
                        {
                            // 40,960 of 81,920 bytes gives 50. A report fires only when the whole
                            // percent changes, so at most 101 calls.
                            var percent = (int)(total * 100 / contentLength.Value);
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                onProgress?.Invoke(percent);
                            }
                        }
                    }
                }
                onProgress?.Invoke(100);

                // overwrite replaces the result of any earlier download.
                File.Move(partial, destination, overwrite: true);
                return Unpack(destination);
            }
            catch (Exception exception)
            {
                Logger.Log(exception.ToString());
                // Removing the partial file is best effort. The original exception is rethrown,
                // cancellation included.
                try { File.Delete(partial); } catch { }
                throw;
            }
        }

        /// Expands a `.zip` package and returns the definition inside it.
        /// Anything that is not a zip is handed back unchanged.
        static string Unpack(string path)
        {
            if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) return path;

            var folder = Path.GetDirectoryName(path);
            try
            {
                // A definition left by an earlier package would be found before the new one.
                for (var old = FindDefinition(folder); old != null; old = FindDefinition(folder)) File.Delete(old);
                // overwriteFiles lets the new package replace other files, such as models, left by
                // an earlier one.
                ZipFile.ExtractToDirectory(path, folder, overwriteFiles: true);
                // Only the unpacked files remain; TryGetFresh finds the definition through
                // FindDefinition.
                File.Delete(path);
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to unpack {Path.GetFileName(path)}: {exception.Message}");
                throw new InvalidOperationException(
                    $"The downloaded package could not be unpacked. Please try again.", exception);
            }

            var definition = FindDefinition(folder);
            if (definition == null)
            {
                Logger.Log($"No .gh or .qsh found inside {Path.GetFileName(path)}");
                throw new InvalidOperationException("The downloaded package holds no script.");
            }
            // Extracted entries keep the archive's timestamps, so without this touch an old entry
            // could look expired at once.
            File.SetLastWriteTimeUtc(definition, DateTime.UtcNow);
            return definition;
        }

        /// The definition a cached script should open: the `.gh` or `.qsh`
        /// with the shortest path anywhere under `folder`.
        public static string FindDefinition(string folder)
        {
            if (!Directory.Exists(folder)) return null;

            // The shortest full path wins, so a top-level file beats a nested one.
            return Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".gh", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".qsh", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Length)
                .FirstOrDefault();
        }

        /// The model a definition was authored against.
        ///
        /// When more than one `.3dm` is present the one matching the
        /// definition's own name is chosen; a lone `.3dm` is used otherwise.
        public static string FindExampleModel(string definitionPath)
        {
            try
            {
                var folder = Path.GetDirectoryName(definitionPath);
                if (!Directory.Exists(folder)) return null;

                var baseName = Path.GetFileNameWithoutExtension(definitionPath);

                // Subfolders are searched as well.
                var models = Directory.GetFiles(folder, "*.3dm", SearchOption.AllDirectories)
                    // Rhino's own lock files are not candidates.
                    .Where(f => !Path.GetFileName(f).StartsWith("~", StringComparison.Ordinal))
                    .ToList();

                if (models.Count == 0) return null;

                var match = models.FirstOrDefault(f =>
                    string.Equals(Path.GetFileNameWithoutExtension(f), baseName, StringComparison.OrdinalIgnoreCase));

                // A name match comes first. With several models and no match, null is returned
                // rather than a guess.
                return match ?? (models.Count == 1 ? models[0] : null);
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to look for an example model: {exception.Message}");
                return null;
            }
        }

        /// Cached scripts that are still fresh, keyed by script ID.
        public static Dictionary<string, string> GetCachedEntries()
        {
            var entries = new Dictionary<string, string>();

            try
            {
                if (!Directory.Exists(RootDirectory)) return entries;

                foreach (var folder in Directory.GetDirectories(RootDirectory))
                {
                    var definition = FindDefinition(folder);
                    // The same Lifetime test as TryGetFresh. Folders without a definition are left
                    // out, and keys are the sanitized folder names.
                    if (definition != null &&
                        DateTime.UtcNow - File.GetLastWriteTimeUtc(definition) >= Lifetime)
                    {
                        definition = null;
                    }

                    if (definition != null) entries[Path.GetFileName(folder)] = definition;
                }
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to read the online cache: {exception.Message}");
            }

            return entries;
        }

        /// Removes folders whose every file has aged past `Lifetime`
        /// (may run on a background thread).
        public static void SweepExpired()
        {
            try
            {
                if (!Directory.Exists(RootDirectory)) return;

                foreach (var folder in Directory.GetDirectories(RootDirectory))
                {
                    // Only files directly in the folder count, access.json included, so a recent
                    // access record keeps the folder alive.
                    var files = Directory.GetFiles(folder);
                    if (files.Length == 0 || files.All(file =>
                        DateTime.UtcNow - File.GetLastWriteTimeUtc(file) >= Lifetime))
                    {
                        Directory.Delete(folder, true);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log($"Unable to sweep the online cache: {exception.Message}");
            }
        }

        /// <summary>
        /// Invalid file-name characters become '_' and surrounding dots and spaces are trimmed;
        /// blank results fall back, e.g. ".." gives the fallback.
        /// </summary>
        static string SanitizeSegment(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;

            var segment = new string(value
                .Select(character => System.IO.Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)
                .ToArray())
                .Trim('.', ' ');

            return string.IsNullOrWhiteSpace(segment) ? fallback : segment;
        }
    }
}
