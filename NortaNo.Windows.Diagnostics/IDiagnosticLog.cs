namespace NortaNo.Windows.Diagnostics;

/// <summary>
/// A sink for the one thing a user has of a long-running daemon that is not
/// in the foreground: the record of what it did and why it stopped.
/// </summary>
public interface IDiagnosticLog
{
    /// <summary>Records a normal event.</summary>
    /// <param name="message">The event to record.</param>
    void Info(string message);

    /// <summary>Records something unexpected that the daemon survived.</summary>
    /// <param name="message">What was unexpected, and what was done about it.</param>
    void Warning(string message);

    /// <summary>Records an exception the daemon caught rather than crashed on.</summary>
    /// <param name="exception">The exception.</param>
    /// <param name="message">The context in which it was caught.</param>
    void Error(Exception exception, string message);
}
