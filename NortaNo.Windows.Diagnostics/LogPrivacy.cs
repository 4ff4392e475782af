namespace NortaNo.Windows.Diagnostics;

/// <summary>
/// Controls what reaches the on-disk diagnostic log. Text and characters
/// appear as a length, titles as a placeholder and URLs without their query
/// or fragment. <c>BLW_LOG_CONTENT=1</c> includes the literal content.
/// </summary>
public static class LogPrivacy
{
    /// <summary>
    /// Environment variable that enables content in local diagnostic builds.
    /// </summary>
    public const string EnvironmentVariableName = "BLW_LOG_CONTENT";

    /// <summary>
    /// Indicates whether the current process may write content to the
    /// diagnostic log.
    /// </summary>
    /// <remarks>
    /// Read once from the environment variable when the process starts.
    /// </remarks>
    public static bool IncludeContent { get; } = Environment.GetEnvironmentVariable(EnvironmentVariableName) == "1";

    /// <summary>
    /// Returns <paramref name="value" /> when content may be logged, or only its
    /// length when it may not.
    /// </summary>
    /// <param name="value">The text to represent.</param>
    /// <returns>The literal text or its length marker.</returns>
    public static string Text(string value) => Text(value, IncludeContent);

    /// <summary>
    /// Returns <paramref name="value" /> when content may be logged, or only its
    /// length when it may not.
    /// </summary>
    /// <param name="value">The character to represent.</param>
    /// <returns>The literal character or its length marker.</returns>
    public static string Text(char value) => Text(value, IncludeContent);

    /// <summary>
    /// Returns <paramref name="value" /> when content may be logged, or only its
    /// length when it may not.
    /// </summary>
    /// <param name="value">The text to represent.</param>
    /// <param name="includeContent">Whether to include the literal text.</param>
    /// <returns>The literal text or its length marker.</returns>
    public static string Text(string value, bool includeContent)
        => includeContent ? $"'{value}'" : $"<{value?.Length ?? 0} chars>";

    /// <summary>
    /// Returns <paramref name="value" /> when content may be logged, or only its
    /// length when it may not.
    /// </summary>
    /// <param name="value">The character to represent.</param>
    /// <param name="includeContent">Whether to include the literal character.</param>
    /// <returns>The literal character or its length marker.</returns>
    public static string Text(char value, bool includeContent)
        => includeContent ? $"'{value}'" : "<1 chars>";

    /// <summary>
    /// Returns <paramref name="value" /> when content may be logged, or a
    /// constant placeholder when it may not.
    /// </summary>
    /// <param name="value">The window title to represent.</param>
    /// <returns>The literal title or a placeholder.</returns>
    /// <remarks>
    /// A title is usually the page's own name, so it can identify an account
    /// or a recipient just as strongly as a URL can.
    /// </remarks> 
    public static string Title(string value) => Title(value, IncludeContent);

    /// <summary>
    /// Returns <paramref name="value" /> when content may be logged, or a
    /// constant placeholder when it may not.
    /// </summary>
    /// <param name="value">The window title to represent.</param>
    /// <param name="includeContent">Whether to include the literal title.</param>
    /// <returns>The literal title or a placeholder.</returns>
    /// <remarks>
    /// Separate so a test can assert both behaviours deterministically rather
    /// than depending on the environment in which the suite happens to run.
    /// </remarks>
    public static string Title(string value, bool includeContent)
    {
        // Null and empty titles return an empty string in both modes. Nothing in the log then
        // tells them apart, and a placeholder appears only when there was a title to hide.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // Any placeholder is acceptable: the point is that the content never
        // reaches the log, and an empty title has none to reach it.
        return includeContent ? value : "<hidden>";
    }

    /// <summary>
    /// Returns <paramref name="value" /> when content may be logged, or only
    /// its scheme, host and path otherwise.
    /// </summary>
    /// <param name="value">The URL to represent.</param>
    /// <returns>The literal URL or a URL without its query or fragment.</returns>
    public static string Url(string value) => Url(value, IncludeContent);

    /// <summary>
    /// Returns <paramref name="value" /> when content may be logged, or only
    /// its scheme, host and path otherwise.
    /// </summary>
    /// <param name="value">The URL to represent.</param>
    /// <param name="includeContent">Whether to include the literal text.</param>
    /// <returns>The literal URL or a URL without its query or fragment.</returns>
    /// <remarks>
    /// A query often carries the session token for the page. Keeping the shape
    /// is enough to see how a shortcut behaved on a site, which is the reason
    /// these URLs are recorded at all.
    /// </remarks> 
    public static string Url(string value, bool includeContent)
    {
        // Null or empty gives an empty string whatever the setting, matching Title.
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // In content mode the value is returned as given, without parsing, so even an unparseable
        // string is logged literally.
        if (includeContent)
            return value;

        // An unparseable value carries no shape worth keeping, so it is
        // hidden rather than guessed at.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return "<hidden>";

        // Built from its parts, so user info before the host (a name and password) is left out.
        return uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
    }
}
