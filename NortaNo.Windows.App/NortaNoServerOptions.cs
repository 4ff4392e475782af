namespace NortaNo.Windows.App;

/// <summary>
/// The NortaNo server that activation talks to, from the BLW_SERVER_URL setting; BaseUri is null
/// while the setting is missing or not an absolute address.
/// </summary>
internal sealed record NortaNoServerOptions(Uri? BaseUri)
{
    public const string EnvironmentVariableName = "BLW_SERVER_URL";

    public static NortaNoServerOptions FromEnvironment() => new(
        Uri.TryCreate(Environment.GetEnvironmentVariable(EnvironmentVariableName), UriKind.Absolute, out var uri) ? uri : null);
}
