namespace NortaNo.Windows.Input.Focus;

/// <summary>
/// The focused control as UI Automation reports it: ControlType is its window class and
/// UiaControlType its UI Automation control type.
/// </summary>
public sealed record FocusedControlInfo(
    IntPtr WindowHandle,
    string ProcessName,
    string ControlType,
    bool IsEditable,
    bool IsSecure,
    string? AutomationId = null,
    string? UiaControlType = null,
    bool IsKnownNonTextInput = false,
    bool IsNortaNoWebSurface = false,
    string? DocumentUrl = null);

public interface IFocusTracker
{
    FocusedControlInfo? Current { get; }

    event EventHandler<FocusedControlInfo>? FocusChanged;

    void Start();

    void Stop();
}
