using CodeConstellation.App.Services;
using MediatR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Share;

/// <summary>
/// One view drawn as a picture with its explanation in it, and the menu that copies,
/// saves or presents it. A picture that would be very large is confirmed first.
/// </summary>
public partial class PictureShare : ComponentBase
{
    /// <summary>
    /// Pixels on either side; a picture wider or taller than this is confirmed before it is made.
    /// </summary>
    private const int LargeSide = 8000;

    private ShareSheet _sheet;
    /// <summary>
    /// True while a picture is being made; the menu disables copy and save from it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The sheet is only in the tree while drawing, so the off-screen copy of the view is not laid
    /// out otherwise.
    /// </summary>
    private bool _drawing;

    // A size to confirm before going on: whether it was a save, and how large the picture would be.
    private (bool Save, PictureSize Size)? _ask;

    /// <summary>
    /// Completed after the next render, when the sheet's reference is set.
    /// </summary>
    private TaskCompletionSource _rendered;

    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string Subtitle { get; set; }
    [Parameter] public string Summary { get; set; }

    /// <summary>A view that defines its own width (e.g. a side by side pair): its bounds.</summary>
    [Parameter] public int? Width { get; set; }

    /// <summary>The name of the codebase, shown on the sheet.</summary>
    [Parameter, EditorRequired] public string Codebase { get; set; } = "";

    [Parameter] public RenderFragment ChildContent { get; set; }

    [Parameter] public EventCallback<string> OnNotice { get; set; }
    [Parameter] public EventCallback<string> OnProblem { get; set; }

    /// <summary>Presentation mode, handed to the menu. See <see cref="ShareMenu.OnPresent"/>.</summary>
    [Parameter] public EventCallback OnPresent { get; set; }

    [Inject] private IMediator Mediator { get; set; }
    [Inject] private ShareInterop Share { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // While a size awaits confirmation, the menu is replaced by the question, so no second
        // export can start from it.
        if (_ask is { } ask)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "flex shrink-0 items-center gap-2 rounded-full bg-glass py-1 pl-3.5 pr-1 text-small text-mist ring-1 ring-line");
            __builder.AddAttribute(2, "role", "alert");
            __builder.AddMarkupContent(3, "\r\n        This picture will be ");
            __builder.AddContent(4, ask.Size.Width.ToString("N0"));
            __builder.AddMarkupContent(5, " × ");
            __builder.AddContent(6, ask.Size.Height.ToString("N0"));
            __builder.AddMarkupContent(7, " pixels.\r\n        ");

            __builder.OpenElement(8, "button");
            __builder.AddAttribute(9, "type", "button");
            // Confirming repeats the same kind of export with the size check skipped.
            __builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MakeAsync(ask.Save, true)));
            __builder.AddAttribute(11, "class", "rounded-full bg-ink px-3 py-1 text-caption font-medium text-void transition-transform duration-400 ease-fluid hover:scale-[1.03] active:scale-[0.98]");
            __builder.AddContent(12, ask.Save ? "Save it" : "Copy it");
            __builder.CloseElement();

            __builder.AddMarkupContent(13, "\r\n        ");

            __builder.OpenElement(14, "button");
            __builder.AddAttribute(15, "type", "button");
            // Cancel only clears the question; nothing was drawn for it to undo.
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ask = null; }));
            __builder.AddAttribute(17, "class", "rounded-full bg-lift px-3 py-1 text-caption font-medium text-ink transition-transform duration-400 ease-fluid hover:scale-[1.03] active:scale-[0.98]");
            __builder.AddContent(18, "Cancel");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<ShareMenu>(19);
            __builder.AddComponentParameter(20, "Busy", _busy);
            __builder.AddComponentParameter(21, "OnCopy", EventCallback.Factory.Create(this, () => MakeAsync(false, false)));
            __builder.AddComponentParameter(22, "OnSave", EventCallback.Factory.Create(this, () => MakeAsync(true, false)));
            __builder.AddComponentParameter(23, "OnPresent", EventCallback.Factory.Create(this, OnPresent));
            __builder.CloseComponent();
        }

        if (_drawing)
        {
            __builder.OpenComponent<ShareSheet>(24);
            __builder.AddComponentParameter(25, "Title", Title);
            __builder.AddComponentParameter(26, "Subtitle", Subtitle);
            __builder.AddComponentParameter(27, "Summary", Summary);
            __builder.AddComponentParameter(28, "Codebase", Codebase);
            __builder.AddComponentParameter(29, "Width", Width);
            __builder.AddAttribute(30, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(31, ChildContent);
            }));
            // The reference is set during render, which is why the export waits on the rendered
            // signal before reading the sheet.
            __builder.AddComponentReferenceCapture(32, __value => _sheet = (ShareSheet)__value);
            __builder.CloseComponent();
        }
    }

    // Public so the two exports can be invoked directly.
    public Task CopyAsync() => MakeAsync(save: false, confirmed: false);
    public Task SaveAsync() => MakeAsync(save: true, confirmed: false);

    /// <summary>
    /// Completes whoever is waiting on the render that placed the sheet; TrySetResult keeps later
    /// renders from throwing on an already completed source.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        _rendered?.TrySetResult();
    }
}
