/*
 * Writes timestamped, level-tagged lines to one log file under the app's log folder, masks
 * registered secret strings, and rolls the file over once it passes 5 MiB. Initialise must run
 * first to set the path; before that, each write fails inside Write and is dropped. AddSecret and
 * Write share one lock, so the secret list and the file are used by one thread at a time.
 */
namespace LanmeFen.CryoRadio;

internal static class AppLogger
{
    /// <summary>
    /// Guards both Secrets and file appends; Redact reads Secrets without locking, so it must only
    /// run while this is held.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly List<string> Secrets = new();
    private static string _currentLogPath = string.Empty;

    internal static void Initialise(string fileName)
    {
        AppPaths.EnsureBaseDirectories();
        _currentLogPath = Path.Combine(AppPaths.LogDirectory, fileName);
        RotateIfNeeded();
        Info("CryoRadio Receiver 0.5.15-unified-pz-dayz-r22-signed-game-compatibility starting.");
    }

    internal static void AddSecret(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        lock (Sync)
        {
            if (!Secrets.Contains(value, StringComparer.Ordinal))
            {
                Secrets.Add(value);
            }
        }
    }

    internal static void Info(string message) => Write("INFO", message, null);
    internal static void Warning(string message) => Write("WARN", message, null);
    internal static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);
    internal static void Fatal(string message, Exception? exception = null) => Write("FATAL", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        // Any failure, such as a locked file or the empty path before Initialise, is swallowed so
        // logging never throws to its callers.
        try
        {
            lock (Sync)
            {
                // Size is checked before each append, so the file can pass 5 MiB by the single
                // line that pushed it over.
                RotateIfNeeded();
                var text = Redact(message ?? string.Empty);
                if (exception is not null)
                {
                    text += " | " + Redact(exception.ToString());
                }
#pragma warning disable CA1416
                var line = $"{DateTimeOffset.Now:o} [{level}] {text}{Environment.NewLine}";
                File.AppendAllText(_currentLogPath, line, new System.Text.UTF8Encoding(false));
#pragma warning restore CA1416
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Secrets are replaced in the order they were added, so with secrets "ab" then "abc", the text
    /// "abc" becomes "[REDACTED]c".
    /// </summary>
    private static string Redact(string value)
    {
        var redacted = value;
        foreach (var secret in Secrets)
        {
            redacted = redacted.Replace(secret, "[REDACTED]", StringComparison.Ordinal);
        }
        return redacted;
    }

    private static void RotateIfNeeded()
    {
        if (string.IsNullOrWhiteSpace(_currentLogPath))
        {
            return;
        }
#pragma warning disable CA1416
        var info = new FileInfo(_currentLogPath);
#pragma warning restore CA1416
        // 5 * 1024 * 1024 = 5,242,880 bytes; a smaller file, or no file yet, is left alone.
        if (!info.Exists || info.Length < 5L * 1024L * 1024L)
        {
            return;
        }
#pragma warning disable CA1416
        // Moves .4 to .5 down to .1 to .2, oldest first, so no copy is overwritten before it has
        // moved on; the old .5 is replaced, leaving at most five rolled files.
        for (var old = 4; old >= 1; old--)
        {
            var from = _currentLogPath + "." + old.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var to = _currentLogPath + "." + (old + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (File.Exists(from))
            {
                File.Move(from, to, overwrite: true);
            }
        }
        File.Move(_currentLogPath, _currentLogPath + ".1", overwrite: true);
#pragma warning restore CA1416
    }
}
