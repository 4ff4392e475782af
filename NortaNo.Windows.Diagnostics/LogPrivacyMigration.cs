/*
 * Deletes the log and its rotated copy (the path plus ".1") once per directory, then writes a
 * marker file beside them so later calls return 0 without deleting anything. The marker is written
 * only if every deletion succeeded, so a locked or denied file is retried on the next call.
 */
namespace NortaNo.Windows.Diagnostics;

/// <summary>
/// Removes old diagnostics created before release logs had redaction.
/// </summary>
public static class LogPrivacyMigration
{
    /// <summary>Marker file stored beside the log.</summary>
    public const string MarkerFileName = ".log-privacy-v1";

    /// <summary>Deletes current and rotated logs once.</summary>
    public static int ScrubLegacyLogsOnce(string logPath)
    {
        var directory = Path.GetDirectoryName(logPath);
        // A bare file name has no directory, so nothing is deleted and no marker is written.
        if (string.IsNullOrEmpty(directory))
            return 0;
        var marker = Path.Combine(directory, MarkerFileName);
        if (File.Exists(marker))
            return 0;

        var deleted = 0;
        var complete = true;
        foreach (var path in new[] { logPath, logPath + ".1" })
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    deleted++;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                complete = false;
            }
        }

        if (complete)
        {
            try
            {
                Directory.CreateDirectory(directory);
                File.WriteAllText(marker, "Older logs were deleted once by the log privacy fix.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Counts only files that existed and were removed, e.g. 2 when both were present.
        return deleted;
    }
}
