using System;
using System.IO;

namespace QuickSet {
  // Diagnostics log for the QuickSet Rhino plug-in. Messages are appended to
  // %APPDATA%\QuickSet\Logs\QuickSet.log, which is bounded: once it reaches ~2 MB it is
  // rolled to QuickSet.log.previous, so at most ~4 MB is ever used. Writes never throw —
  // a broken log file must not break the plug-in. QUICKSET_VERBOSE_LOG=1 adds routine traces.
  public static class Logger {
    private const long MaxBytes = 2 * 1024 * 1024;

    private static readonly object Sync = new object();
    private static readonly string LogFile = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickSet", "Logs", "QuickSet.log");
    /// <summary>
    /// Read once when the class is first used, so changing the variable later has no effect until
    /// the process restarts.
    /// </summary>
    private static readonly bool VerboseEnabled = string.Equals(
      Environment.GetEnvironmentVariable("QUICKSET_VERBOSE_LOG"), "1", StringComparison.Ordinal);

    /// <summary>Appends a timestamped line, rolling the file when it grows too large.</summary>
    public static void Log(string message) {
      // Keeps the size check, roll and append together against other threads in this process.
      lock (Sync) {
        try {
          Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
          // The size is checked before appending, so the file can pass 2 MB by one message.
          // Rolling overwrites any older .previous file, which is then lost.
          if (File.Exists(LogFile) && new FileInfo(LogFile).Length >= MaxBytes)
            File.Move(LogFile, LogFile + ".previous", overwrite: true);
          File.AppendAllText(LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
        } catch { }
      }
    }

    /// <summary>
    /// Traces that only matter when diagnosing a problem.
    /// Set QUICKSET_VERBOSE_LOG=1 to include them in the log.
    /// </summary>
    public static void Verbose(string message) {
      if (VerboseEnabled) Log(message);
    }

    public static void Clear() {
      lock (Sync) {
        try {
          File.Delete(LogFile);
          File.Delete(LogFile + ".previous");
        } catch { }
      }
    }
  }
}
