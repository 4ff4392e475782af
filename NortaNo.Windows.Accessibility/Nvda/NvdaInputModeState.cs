using System.Text.Json;
using NortaNo.Windows.Diagnostics;

namespace NortaNo.Windows.Accessibility.Nvda;

/// <summary>
/// What the NVDA add-on is told: whether NortaNo owns keyboard input, and about the focused control.
/// </summary>
public sealed record NvdaInputModeState(
    bool NortaNoOwnsInput,
    int ProcessId,
    DateTimeOffset TimestampUtc,
    string? FocusProcessName,
    string? FocusControlType,
    bool FocusIsEditable,
    bool? FocusIsSecure);

public interface INvdaInputModeStatePublisher
{
    void Publish(NvdaInputModeState state);
}

/// <summary>
/// Writes the state as JSON to the folder that this program and its NVDA add-on share.
/// </summary>
public sealed class FileNvdaInputModeStatePublisher(IDiagnosticLog? log = null) : INvdaInputModeStatePublisher
{
    /// <summary>The folder shared with the NVDA add-on, which holds this file and its heartbeat.</summary>
    public static string BridgeDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NortaNoWindows",
        "nvda-bridge");

    public static string FilePath { get; } = Path.Combine(BridgeDirectory, "input-mode.json");

    internal static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    public void Publish(NvdaInputModeState state)
    {
        try
        {
            Directory.CreateDirectory(BridgeDirectory);
            // Written beside the target and then moved over it, so the add-on never reads half a file.
            var temporaryPath = FilePath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, JsonOptions));
            if (File.Exists(FilePath))
            {
                File.Replace(temporaryPath, FilePath, null);
            }
            else
            {
                File.Move(temporaryPath, FilePath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log?.Error(exception, "Could not publish the NVDA input mode state.");
        }
    }
}

public sealed class NullNvdaInputModeStatePublisher : INvdaInputModeStatePublisher
{
    public static NullNvdaInputModeStatePublisher Instance { get; } = new();

    public void Publish(NvdaInputModeState state)
    {
    }
}
