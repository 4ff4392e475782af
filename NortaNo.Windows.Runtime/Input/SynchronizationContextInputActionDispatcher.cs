/*
 * Queues callbacks onto a SynchronizationContext, so they run wherever and whenever that context
 * dispatches them, not inline.
 */
using System.Threading;

namespace NortaNo.Windows.Runtime.Input;

public sealed class SynchronizationContextInputActionDispatcher : IInputActionDispatcher
{
    private readonly SynchronizationContext _synchronizationContext;

    public SynchronizationContextInputActionDispatcher(SynchronizationContext synchronizationContext)
    {
        _synchronizationContext = synchronizationContext;
    }

    public void Post(Action action)
    {
        // The static lambda captures nothing; the action travels as the state argument, so no
        // closure is allocated per call.
        _synchronizationContext.Post(static state => ((Action)state!)(), action);
    }
}
