using CodeConstellation.App.Components.Shared;
using CodeConstellation.Core.Endpoints;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Endpoints;

// <summary>
// Who a request has to come from to reach a story. One is shown open for a chosen story.
// </summary>
public partial class AccessPanel
{
    /// <summary>
    /// Must always be set: Explanation and the markup read it without a null check, and the null!
    /// default only quiets the compiler.
    /// </summary>
    [Parameter, EditorRequired]
    public AccessStatement Statement { get; set; } = null!;

    /// <summary>
    /// Shows the technical heading text and rule names, and enables the open-in-editor buttons.
    /// </summary>
    [Parameter] public bool Technical { get; set; }

    // <summary>A further check along the story, by the id of the step it happens at.</summary>
    [Parameter]
    public IReadOnlyList<Check> FurtherChecks { get; set; } = [];

    /// <summary>
    /// Raised with a further check's StepId when that check is clicked.
    /// </summary>
    [Parameter] public EventCallback<string> OnSelectStep { get; set; }

    /// <summary>
    /// Raised only when a file path is known and its line is above zero, so handlers never receive
    /// line zero or a missing file.
    /// </summary>
    [Parameter] public EventCallback<(string File, int Line)> OnOpen { get; set; }

    /// <summary>
    /// Raised by the close button; the panel does not hide itself.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    // <summary>One further check, by where it happens along the story and what it tests.</summary>
    public sealed record Check(string StepId, int Position, string Label);

    // <summary>What the reader's permission amounts to, in one sentence.</summary>
    private string Explanation => Statement.Kind switch
    {
        AccessKind.Public => "The code says this is open to everyone, signed in or not.",
        AccessKind.Authenticated => "The code asks for the person to be signed in, and for nothing more.",
        AccessKind.NeedsSomething or AccessKind.Rule =>
            "The code limits this to the people described here. Everything listed is needed; where roles are given as alternatives, any one of them is enough.",
        AccessKind.Restricted => Statement.Note
            ?? "A check is made here, and what it requires could not be worked out from the code.",
        // Nothing said. That is not the same as open: a check may be made in code this app does not
        // read, and this says so rather than guessing what is there.
        AccessKind.Unspecified =>
            "Nothing in the code that was read restricts who may use this. That is not the same as the code saying it is open: a check may be made somewhere this app does not read.",
        _ => "Nobody asks for this: the application starts it by itself.",
    };
}
