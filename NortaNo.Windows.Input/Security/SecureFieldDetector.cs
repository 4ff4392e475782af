using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Input.Security;

public interface ISecureFieldDetector
{
    bool IsSecure(FocusedControlInfo? focusedControl);
}

/// <summary>
/// A control is secure when UI Automation reports it as a password field.
/// </summary>
public sealed class SecureFieldDetector : ISecureFieldDetector
{
    public bool IsSecure(FocusedControlInfo? focusedControl) => focusedControl?.IsSecure == true;
}
