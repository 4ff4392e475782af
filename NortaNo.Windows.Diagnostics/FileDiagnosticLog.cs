namespace NortaNo.Windows.Diagnostics;

/// <summary>
/// A small durable diagnostic log that appends to a file and rotates it once
/// when it grows past a size limit.
/// </summary>
public sealed class FileDiagnosticLog : IDiagnosticLog
{
    /// <summary>The size past which the log is rotated once.</summary>
    public const long DefaultMaxBytes = 1024 * 1024;

    /// <summary>
    /// The rotation check, the move and the append all run under this lock, so two threads cannot
    /// both rotate or write into a file that is being moved.
    /// </summary>
    private readonly object syncRoot = new();
    private long maxBytes;

    /// <summary>
    /// Creates a log at <paramref name="path" />.
    /// </summary>
    /// <param name="path">The log file to append to.</param>
    /// <param name="maxBytes">The size past which the log is rotated once.</param>
    public FileDiagnosticLog(string path, long maxBytes = DefaultMaxBytes)
    {
        this.maxBytes = maxBytes;
        Path = path;
    }

    /// <summary>The log file.</summary>
    public string Path { get; }

    /// <inheritdoc />
    public void Info(string message) => Write("INFO", message);

    /// <inheritdoc />
    public void Warning(string message) => Write("WARN", message);

    /// <inheritdoc />
    public void Error(Exception exception, string message) => Write("ERROR", $"{message} {exception.GetType().Name}: {exception.Message}");

    private void Write(string level, string message)
    {
        // The line is built before taking the lock. The "O" format gives the local time with its
        // offset in round-trip form.
        var line = $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}";
        lock (syncRoot)
        {
            // GetDirectoryName returns null for a root path, so the current directory is used
            // instead.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path) ?? ".");
            // Rotating before the append sends the new line into a fresh file. Only one older
            // generation ".1" is kept, so with the 1 MiB default the disk holds at most about 2
            // MiB plus one line.
            RotateIfNeeded();
            File.AppendAllText(Path, line);
        }
    }

    private void RotateIfNeeded()
    {
        try
        {
            var info = new FileInfo(Path);
            if (info.Exists && info.Length >= maxBytes)
            {
                var previous = Path + ".1";
                // File.Move without overwrite throws if the target exists, so the old generation
                // is removed first.
                if (File.Exists(previous))
                    File.Delete(previous);
                File.Move(Path, previous);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A diagnostic log must never fail the work it is recording.
        }
    }

}
