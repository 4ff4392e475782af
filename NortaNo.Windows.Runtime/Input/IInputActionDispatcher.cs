/*
 * Contract for running a callback; implementations decide when and on which thread.
 */
namespace NortaNo.Windows.Runtime.Input;

public interface IInputActionDispatcher
{
    void Post(Action action);
}
