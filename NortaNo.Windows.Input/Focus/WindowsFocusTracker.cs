/*
 * Start first describes the element that already has focus, then subscribes to UI Automation focus
 * events. Each element that can be described becomes Current and is raised through FocusChanged.
 * Elements that are null or vanish while being read are skipped, leaving the previous Current in
 * place. The started flag lets Start and Stop be called twice without subscribing or unsubscribing
 * twice; Dispose only stops.
 */
using System.Diagnostics;
using System.Windows.Automation;

namespace NortaNo.Windows.Input.Focus;

/// <summary>
/// Follows UI Automation's focus and describes each focused control.
/// </summary>
public sealed class WindowsFocusTracker : IFocusTracker, IDisposable
{
    private static readonly ControlType[] NonTextInputTypes =
        [ControlType.Button, ControlType.CheckBox, ControlType.RadioButton, ControlType.ComboBox, ControlType.Slider];

    /// <summary>
    /// Kept in a field because removing the handler needs the same delegate instance that was
    /// added.
    /// </summary>
    private readonly AutomationFocusChangedEventHandler focusChangedHandler;
    private bool started;

    public WindowsFocusTracker()
    {
        // The event's sender is the focused element; the event arguments are not read.
        focusChangedHandler = (sender, _) => Update(sender as AutomationElement);
    }

    public FocusedControlInfo? Current { get; private set; }

    public event EventHandler<FocusedControlInfo>? FocusChanged;

    public void Start()
    {
        if (started)
        {
            return;
        }

        started = true;
        // FocusChanged fires synchronously inside Start for the current focus, before any event
        // arrives.
        Update(AutomationElement.FocusedElement);
        Automation.AddAutomationFocusChangedEventHandler(focusChangedHandler);
    }

    public void Stop()
    {
        if (!started)
        {
            return;
        }

        started = false;
        Automation.RemoveAutomationFocusChangedEventHandler(focusChangedHandler);
    }

    public void Dispose() => Stop();

    private void Update(AutomationElement? element)
    {
        var focus = Describe(element);
        if (focus is null)
        {
            return;
        }

        Current = focus;
        FocusChanged?.Invoke(this, focus);
    }

    private static FocusedControlInfo? Describe(AutomationElement? element)
    {
        try
        {
            if (element is null)
            {
                return null;
            }

            var current = element.Current;
            var controlType = current.ControlType;
            // A browser reports the page address as the value of its document element.
            var documentUrl = controlType == ControlType.Document &&
                              element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern)
                ? ((ValuePattern)pattern).Current.Value
                : null;
            // Edit and Document both count as editable. The web-surface flag needs an absolute
            // document address whose host contains nortano in any case, so a null or relative
            // value gives false.
            return new FocusedControlInfo(
                new IntPtr(current.NativeWindowHandle),
                ProcessName(current.ProcessId),
                current.ClassName,
                IsEditable: controlType == ControlType.Edit || controlType == ControlType.Document,
                IsSecure: current.IsPassword,
                AutomationId: current.AutomationId,
                UiaControlType: controlType.ProgrammaticName,
                IsKnownNonTextInput: NonTextInputTypes.Contains(controlType),
                IsNortaNoWebSurface: Uri.TryCreate(documentUrl, UriKind.Absolute, out var uri) &&
                                     uri.Host.Contains("nortano", StringComparison.OrdinalIgnoreCase),
                DocumentUrl: documentUrl);
        }
        catch (ElementNotAvailableException)
        {
            // The element can disappear between the event and these reads; that focus is then
            // dropped.
            return null;
        }
    }

    private static string ProcessName(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.ProcessName;
        }
        catch (ArgumentException)
        {
            // A process that has already exited makes GetProcessById throw ArgumentException,
            // which gives an empty name.
            return string.Empty;
        }
    }
}
