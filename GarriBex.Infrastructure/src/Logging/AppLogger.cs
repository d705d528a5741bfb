/*
 * Appends one-line entries to a per-UTC-day file in a configured directory, and silently drops
 * entries until Configure has set that directory. Configure and Write share one lock, so writes
 * and cleanup never overlap. Any failure while writing or cleaning up is swallowed.
 */
namespace GarriBex.Infrastructure.Logging;

/// <summary>Logger pequeno e síncrono que o usuário também pode ler fora do app.</summary>
public static class AppLogger
{
    private static readonly object Gate = new();
    /// <summary>
    /// Stays null until Configure runs; Write checks it under the lock.
    /// </summary>
    private static string? _directory;

    public static void Configure(string directory)
    {
        lock (Gate)
        {
            _directory = directory;
            Directory.CreateDirectory(directory);
            // Old files are pruned only when Configure is called, keeping roughly ten days.
            CleanupOldFiles(directory, 10);
        }
    }

    public static void Info(string source, string message) => Write("INFO", source, message, null);
    public static void Warning(string source, string message) => Write("WARN", source, message, null);
    public static void Error(string source, string message, Exception? exception = null) => Write("ERROR", source, message, exception);

    private static void Write(string level, string source, string message, Exception? exception)
    {
        try
        {
            lock (Gate)
            {
                if (string.IsNullOrWhiteSpace(_directory)) return;
                // The directory is created again on every write in case it was removed after
                // Configure.
                Directory.CreateDirectory(_directory);
                // The file name comes from the UTC date, so a new file starts at UTC midnight.
                var file = Path.Combine(_directory, $"garribex-{DateTime.UtcNow:yyyy-MM-dd}.log");
                // Carriage returns and line breaks become spaces, and exception line breaks become
                // " | ", so each entry stays on one line.
                var line = new System.Text.StringBuilder()
                    .Append(DateTimeOffset.UtcNow.ToString("O")).Append(" [").Append(level).Append("] [")
                    .Append(source).Append("] ").Append(message.Replace("\r", " ").Replace("\n", " "));
                if (exception is not null)
                    line.Append(" | ").Append(exception.ToString().Replace("\r", " ").Replace("\n", " | "));
                File.AppendAllText(file, line.AppendLine().ToString(), System.Text.Encoding.UTF8);
            }
        }
        catch { /* Log nunca deve derrubar o app. */ }
    }

    private static void CleanupOldFiles(string directory, int keepDays)
    {
        try
        {
            // Math.Max keeps at least one day; with 10, files last written more than ten days ago
            // are deleted, judged by write time, not by file name.
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, keepDays));
            foreach (var file in Directory.EnumerateFiles(directory, "garribex-*.log"))
                if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
        }
        catch { /* Recurso oportunista. */ }
    }
}
