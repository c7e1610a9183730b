/*
 * Keeps a capped, newest-first list of past script runs in one JSON file under the user's
 * application data folder. Every public call takes the same process-wide lock, reads the whole
 * file through ReadStore, changes the list in memory and writes it back through WriteStore. A
 * missing file or one with another version number reads as empty and is replaced on the next
 * write. A file that fails to parse comes back marked Unreadable, and then writes to it are
 * skipped.
 */
using System.Text.Json;

namespace QuickSet.Runtime;

public sealed class HistoryRecord
{
  public string Id { get; set; } = string.Empty;
  public DateTime CreatedUtc { get; set; }
  public string ScriptPath { get; set; } = string.Empty;
  public string ScriptName { get; set; } = string.Empty;
  public BakeSettingsSnapshot BakeSettings { get; set; } = new();
  public PresetRecord State { get; set; } = new();
}

internal sealed class HistoryStore
{
  /// <summary>
  /// Starts at the current version, so a freshly created store passes the version check in
  /// ReadStore when read back.
  /// </summary>
  public int Version { get; set; } = HistoryManager.CurrentVersion;
  public List<HistoryRecord> Records { get; set; } = [];

  /// <summary>The file was there but could not be read: it is never written over.</summary>
  internal bool Unreadable { get; set; }
}

public static class HistoryManager
{
  internal const int CurrentVersion = 2;
  private const int MaximumRecords = 50;
  private static readonly object SyncRoot = new();
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    WriteIndented = true,
    PropertyNameCaseInsensitive = true,
  };

  /// <summary>
  /// The folder is created on each call, so callers can write to the returned path without checking
  /// it first.
  /// </summary>
  private static string GetStorePath()
  {
    var folder = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      "QuickSet",
      "HistoryV2");
    Directory.CreateDirectory(folder);
    return Path.Combine(folder, "history.json");
  }

  private static HistoryStore ReadStore()
  {
    var path = GetStorePath();
    if (!File.Exists(path))
    {
      return new HistoryStore();
    }

    try
    {
      var store = JsonSerializer.Deserialize<HistoryStore>(File.ReadAllText(path), JsonOptions);
      // A store of another version is treated as empty and not as unreadable, so the next Add or
      // Delete replaces it.
      if (store is null || store.Version != CurrentVersion)
      {
        return new HistoryStore();
      }

      // The JSON can hold a null records list, and Add, Delete and the queries all assume a list.
      store.Records ??= [];
      return store;
    }
    catch (Exception exception)
    {
      Logger.Log($"History store read failed: {exception}");
      return new HistoryStore { Unreadable = true };
    }
  }

  private static void WriteStore(HistoryStore store)
  {
    if (store.Unreadable)
    {
      Logger.Log("History store left as it is: it could not be read.");
      return;
    }

    var path = GetStorePath();
    var temporary = path + ".tmp";
    // Writing to a side file and then moving it over the target means a failed write leaves the
    // previous history file whole.
    File.WriteAllText(temporary, JsonSerializer.Serialize(store, JsonOptions));
    File.Move(temporary, path, overwrite: true);
  }

  public static HistoryRecord Add(
    string scriptPath,
    string scriptName,
    BakeSettingsSnapshot bakeSettings,
    IEnumerable<PresetParameterState> parameters)
  {
    var record = new HistoryRecord
    {
      Id = Guid.NewGuid().ToString("N"),
      CreatedUtc = DateTime.UtcNow,
      ScriptPath = scriptPath,
      ScriptName = scriptName,
      BakeSettings = bakeSettings,
      State = new PresetRecord
      {
        Name = "History",
        UpdatedUtc = DateTime.UtcNow,
        Parameters = [.. parameters.Where(parameter => parameter.Id != Guid.Empty && !string.IsNullOrWhiteSpace(parameter.Type))],
      },
    };

    lock (SyncRoot)
    {
      var store = ReadStore();
      // The newest record goes at index 0, so trimming from the end drops the oldest. With 50
      // stored, adding one gives 51, and RemoveRange(50, 1) removes the last.
      store.Records.Insert(0, record);
      if (store.Records.Count > MaximumRecords)
      {
        store.Records.RemoveRange(MaximumRecords, store.Records.Count - MaximumRecords);
      }

      WriteStore(store);
    }

    Logger.Log($"History recorded: '{scriptName}' ({record.State.Parameters.Count} parameters)");
    return record;
  }

  public static List<HistoryRecord> GetAll()
  {
    lock (SyncRoot)
    {
      // Results are re-sorted by creation time and returned as a new list, so callers can change
      // it without touching the store.
      return [.. ReadStore().Records.OrderByDescending(record => record.CreatedUtc)];
    }
  }

  public static HistoryRecord? Get(string id)
  {
    lock (SyncRoot)
    {
      // Ids are written as 32 lowercase hex digits, and the comparison ignores case so an
      // upper-case id still matches.
      return ReadStore().Records.FirstOrDefault(record => string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase));
    }
  }

  public static bool Delete(string id)
  {
    lock (SyncRoot)
    {
      var store = ReadStore();
      var removed = store.Records.RemoveAll(record => string.Equals(record.Id, id, StringComparison.OrdinalIgnoreCase));
      // When nothing matched, the file is not rewritten.
      if (removed == 0)
      {
        return false;
      }

      WriteStore(store);
      return true;
    }
  }

  public static void Clear()
  {
    lock (SyncRoot)
    {
      // No read happens first, so this replaces the file whatever it held, including one that
      // could not be parsed.
      WriteStore(new HistoryStore());
    }
  }
}
