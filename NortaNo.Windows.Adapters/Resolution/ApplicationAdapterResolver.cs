/*
 * Picks the adapter for the focused control: the first registered adapter whose CanHandle accepts
 * it, otherwise a NullApplicationAdapter, so Resolve does not return null.
 */
using NortaNo.Windows.Input.Focus;

namespace NortaNo.Windows.Adapters.Resolution;

public sealed class ApplicationAdapterResolver : IApplicationAdapterResolver
{
    private readonly IReadOnlyList<IApplicationAdapter> adapters;
    private readonly IApplicationAdapter fallback;

    public ApplicationAdapterResolver(IEnumerable<IApplicationAdapter> adapters)
    {
        // Copied once, so the enumerable is evaluated a single time and the registration order
        // that Resolve scans stays fixed.
        this.adapters = adapters.ToArray();
        fallback = new NullApplicationAdapter();
    }

    public IApplicationAdapter Resolve(FocusedControlInfo focusedControl)
    {
        return adapters.FirstOrDefault(adapter => adapter.CanHandle(focusedControl)) ?? fallback;
    }
}
