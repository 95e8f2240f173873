/*
 * Renders the app's backdrop and picks a screen view from State.Screen. OnInitialized may start
 * opening a solution from the launch options, then OnInitializedAsync loads reader preferences,
 * and no screen view renders until that load finishes.
 */
using System.Threading.Tasks;
using CodeConstellation.App.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CodeConstellation.App.Components;

public class Shell : Shared.StateComponent
{
    private bool _loaded;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "relative h-full overflow-hidden");
        __builder.AddMarkupContent(2, "<div class=\"pointer-events-none fixed inset-0\"><div class=\"absolute -left-[12%] -top-[28%] h-[78vh] w-[78vh] animate-drift rounded-full bg-accent/20 blur-[130px]\"></div>\r\n        <div class=\"absolute -bottom-[32%] -right-[8%] h-[70vh] w-[70vh] animate-drift rounded-full bg-aurora/10 blur-[140px] [animation-delay:-9s]\"></div></div>\r\n    <div class=\"starfield\"></div>");
        // Blazor renders while OnInitializedAsync is awaiting, so that first pass shows only the
        // backdrop and grain layers.
        if (_loaded)
            switch (State.Screen)
            {
                case Screen.Analysing:
                    __builder.OpenComponent<AnalysisProgressView>(3);
                    __builder.CloseComponent();
                    break;
                case Screen.Workspace:
                    __builder.OpenComponent<Workspace>(4);
                    // Keying on the root path makes Blazor rebuild Workspace, rather than reuse
                    // it, when a different root is opened.
                    __builder.SetKey(State.RootPath);
                    __builder.CloseComponent();
                    break;
                // Any screen value other than Analysing or Workspace falls back to Welcome.
                default:
                    __builder.OpenComponent<Welcome>(5);
                    __builder.CloseComponent();
                    break;
            }
        __builder.AddMarkupContent(6, "<div class=\"grain\"></div>");
        __builder.CloseElement();
    }

    [Inject] private ReaderPreferences Preferences { get; set; } = default!;
    [Inject] private LaunchOptions Launch { get; set; } = default!;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Launch options may supply a solution to open on start.
        if (!string.IsNullOrWhiteSpace(Launch.SolutionPath))
            _ = State.OpenAsync(Launch.SolutionPath);
    }

    protected override async Task OnInitializedAsync()
    {
        await Preferences.LoadAsync();
        // The render that follows the completed task then includes the chosen screen view.
        _loaded = true;
    }
}
