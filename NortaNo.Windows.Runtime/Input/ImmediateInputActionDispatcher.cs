/*
 * Runs each posted callback synchronously on the caller's thread before Post returns.
 */
namespace NortaNo.Windows.Runtime.Input;

public sealed class ImmediateInputActionDispatcher : IInputActionDispatcher
{
    public void Post(Action action)
    {
        action();
    }
}
