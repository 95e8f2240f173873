using Microsoft.AspNetCore.Components;

namespace CodeConstellation.App.Components.Shared;

/// <summary>A component that renders again whenever the app state changes.</summary>
public abstract class StateComponent : ComponentBase, IDisposable
{
    [Inject] protected AppState State { get; set; } = default!;

    protected override void OnInitialized() => State.Changed += OnStateChanged;

    private void OnStateChanged() => _ = InvokeAsync(StateHasChanged);

    public virtual void Dispose() => State.Changed -= OnStateChanged;
}
