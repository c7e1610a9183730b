/*
 * Decides whether this installed build is still supported by comparing its version with a minimum
 * version. The minimum is fetched from a remote JSON policy and kept in a text file under the
 * user's application data folder. The saved minimum is loaded when the class initialises.
 * RefreshIfNeeded starts at most one background fetch every five minutes, merges the result so the
 * stored minimum can only rise, and rewrites the file. RequiredUpdate reports the minimum while
 * the installed version is older than it, and RequirementChanged fires after a fetch that raised
 * the minimum above the installed version.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace QuickSet.Components;

internal static class ComponentReleasePolicy
{
    /// <summary>
    /// Guards running, nextCheck and minimum, which are read and written both by calling threads
    /// and by the background fetch.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly string PolicyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuickSet", "minimum-component-version.txt");
    /// <summary>
    /// The informational version with any '+' build suffix removed, so that Compare can handle it.
    /// The literal is used when the attribute is absent.
    /// </summary>
    private static readonly string Installed = typeof(ComponentReleasePolicy).Assembly
        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "0.9.0-beta";
    private static bool running;
    private static DateTime nextCheck;
    private static string? minimum = ReadSaved(PolicyPath);

    internal static event Action? RequirementChanged;

    internal static string? RequiredUpdate
    {
        get
        {
            lock (Sync)
                return minimum is not null && Compare(Installed, minimum) < 0 ? minimum : null;
        }
    }

    internal static string? ReadSaved(string path)
    {
        try
        {
            var value = File.ReadAllText(path).Trim();
            return IsVersion(value) ? value : null;
        }
        catch
        {
            // A missing or unreadable file counts as having no saved minimum.
            return null;
        }
    }

    /// <summary>
    /// Accepts three numeric parts and an optional dot-separated alphanumeric suffix after '-'. A
    /// '+' build suffix does not match.
    /// </summary>
    private static bool IsVersion(string value) =>
        Regex.IsMatch(value, @"^\d+\.\d+\.\d+(?:-[0-9A-Za-z]+(?:\.[0-9A-Za-z]+)*)?$");

    internal static int Compare(string left, string right)
    {
        // The numeric core is compared first. A version without a suffix then ranks above the same
        // core with one, so 1.2.0 > 1.2.0-beta.
        var leftParts = left.Split('-', 2);
        var rightParts = right.Split('-', 2);
        var result = Version.Parse(leftParts[0]).CompareTo(Version.Parse(rightParts[0]));
        if (result != 0) return result;
        if (leftParts.Length != rightParts.Length) return leftParts.Length == 1 ? 1 : -1;
        if (leftParts.Length == 1) return 0;
        var leftNames = leftParts[1].Split('.');
        var rightNames = rightParts[1].Split('.');
        for (var index = 0; index < Math.Min(leftNames.Length, rightNames.Length); index++)
        {
            // Two numeric identifiers compare by value, a numeric one ranks below a textual one,
            // and two textual ones compare ordinally. For example, beta.2 < beta.10 because 2 <
            // 10.
            var leftNumeric = long.TryParse(leftNames[index], out var leftNumber);
            var rightNumeric = long.TryParse(rightNames[index], out var rightNumber);
            result = leftNumeric && rightNumeric
                ? leftNumber.CompareTo(rightNumber)
                : leftNumeric != rightNumeric ? leftNumeric ? -1 : 1
                : string.CompareOrdinal(leftNames[index], rightNames[index]);
            if (result != 0) return result;
        }
        // When one identifier list is a prefix of the other, the shorter one ranks lower, so alpha
        // < alpha.1.
        return leftNames.Length.CompareTo(rightNames.Length);
    }

    internal static string HighestMinimum(string? remembered, string received) =>
        remembered is not null && Compare(received, remembered) <= 0 ? remembered : received;

    internal static void RefreshIfNeeded()
    {
        lock (Sync)
        {
            // nextCheck moves forward before the fetch starts, so a failed fetch also waits five
            // minutes before the next try.
            if (running || DateTime.UtcNow < nextCheck) return;
            running = true;
            nextCheck = DateTime.UtcNow.AddMinutes(5);
        }

        _ = Task.Run(async () =>
        {
            var changed = false;
            try
            {
                // The environment variable, when set, replaces the default address. The no-cache
                // header asks caches along the way for a fresh response.
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    Environment.GetEnvironmentVariable("QUICKSET_RELEASE_POLICY_URL") ?? "https://release-policy.example/quickset-native-policy.json");
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using var response = await Http.SendAsync(request);
                response.EnsureSuccessStatusCode();
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // A missing property throws and is swallowed below. A null or malformed value
                // returns early and leaves the saved state untouched.
                if (document.RootElement.GetProperty("minimumSupportedVersion").GetString() is not { } received
                    || !IsVersion(received)) return;
                lock (Sync)
                {
                    var effective = HighestMinimum(minimum, received);
                    if (effective != minimum)
                    {
                        minimum = effective;
                        // Only a raised minimum that the installed version does not meet sets the
                        // flag that raises the event.
                        changed = Compare(Installed, received) < 0;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(PolicyPath)!);
                    // The value is written to a temporary file that is then moved over the saved
                    // one, so the file is replaced in one step rather than rewritten in place.
                    File.WriteAllText(PolicyPath + ".tmp", minimum);
                    File.Move(PolicyPath + ".tmp", PolicyPath, true);
                }
            }
            catch
            {
            }
            finally
            {
                // The event fires after running is cleared, outside the lock and on a thread-pool
                // thread.
                lock (Sync) running = false;
                if (changed) RequirementChanged?.Invoke();
            }
        });
    }
}
