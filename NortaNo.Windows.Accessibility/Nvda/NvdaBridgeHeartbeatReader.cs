using System.Text.Json;
using NortaNo.Windows.Diagnostics;

namespace NortaNo.Windows.Accessibility.Nvda;

/// <summary>
/// Read returns null when there is no heartbeat to read.
/// </summary>
public interface INvdaBridgeHeartbeatReader
{
    NvdaBridgeHeartbeat? Read();
}

/// <summary>
/// Reads the heartbeat that the NVDA add-on writes beside the input mode state.
/// </summary>
public sealed class FileNvdaBridgeHeartbeatReader(IDiagnosticLog? log = null) : INvdaBridgeHeartbeatReader
{
    public static string FilePath { get; } = Path.Combine(FileNvdaInputModeStatePublisher.BridgeDirectory, "heartbeat.json");

    public NvdaBridgeHeartbeat? Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<NvdaBridgeHeartbeat>(File.ReadAllText(FilePath), FileNvdaInputModeStatePublisher.JsonOptions)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            log?.Info($"NVDA bridge heartbeat unreadable: {exception.Message}");
            return null;
        }
    }
}

public sealed class NullNvdaBridgeHeartbeatReader : INvdaBridgeHeartbeatReader
{
    public static NullNvdaBridgeHeartbeatReader Instance { get; } = new();

    public NvdaBridgeHeartbeat? Read() => null;
}
