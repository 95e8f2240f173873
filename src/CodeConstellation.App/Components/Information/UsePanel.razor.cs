using CodeConstellation.App.Components.Endpoints;
using CodeConstellation.App.Components.Shared;
using CodeConstellation.Core.Endpoints;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Information;

public partial class UsePanel : ComponentBase
{
    /// <summary>
    /// Parts are looked up by key with an ordinal comparer, so keys differing only in case or
    /// culture rules name different parts.
    /// </summary>
    private Dictionary<string, StoredPart> _parts = new(StringComparer.Ordinal);

    /// <summary>The thing being used.</summary>
    [Parameter, EditorRequired] public StoredThing Thing { get; set; } = null!;

    /// <summary>
    /// True when the parts of the thing can be named, in which case the panel lists the details
    /// the relationship sets and reads.
    /// </summary>
    [Parameter] public bool Named { get; set; } = true;

    /// <summary>The relationship being described.</summary>
    [Parameter, EditorRequired] public ThingUse Use { get; set; } = null!;

    /// <summary>
    /// The piece of the thing being looked for. Its chip is drawn as chosen.
    /// </summary>
    [Parameter] public string? PartKey { get; set; }

    /// <summary>
    /// True when the panel is describing the code itself, in which case it uses the technical
    /// wording and shows the qualified names of the endpoint and of what it sets and reads.
    /// </summary>
    [Parameter] public bool Technical { get; set; }

    /// <summary>Asked which part to look for, or with null to look at the thing as a whole again.</summary>
    [Parameter] public EventCallback<string?> OnPart { get; set; }

    /// <summary>Asks to open the story of the endpoint in this relationship.</summary>
    [Parameter] public EventCallback<ThingUse> OnOpenStory { get; set; }

    /// <summary>Closes the panel.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// The lookup is rebuilt on every parameter change so names follow the current thing; a
    /// duplicate key across flattened parts makes ToDictionary throw.
    /// </summary>
    protected override void OnParametersSet()
    {
        _parts = StoredCatalog.Flatten(Thing.Parts).ToDictionary(p => p.Key, StringComparer.Ordinal);
    }

    /// <summary>
    /// The main name of a part, joined with each part it lies in, so a nested field is named with
    /// the one around it.
    /// </summary>
    private string NameOf(string key)
    {
        var names = new List<string>();
        // Walks from the full key up through each dotted prefix, e.g. "a.b.c" visits "a.b.c",
        // "a.b", then "a", and stops once the empty string is reached.
        for (var current = key; current.Length > 0;
             current = current.Contains('.') ? current[..current.LastIndexOf('.')] : "")
        {
            // Inserting at the front puts the outermost part first; a prefix with no known part
            // falls back to its raw key text.
            names.Insert(0, _parts.TryGetValue(current, out var part) ? part.Name : current);
        }
        // For "address.city" with names Address and City this yields "Address › City".
        return string.Join(" › ", names);
    }

    /// <summary>Renders the pieces of the thing a relationship touches, each one chosen.</summary>
    private RenderFragment Chips(IReadOnlyList<string> keys, string colour) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-2.5 flex flex-wrap gap-1.5");
        foreach (var key in keys)
        {
            // Comparison is ordinal; a null PartKey never matches, so no chip is chosen.
            var picked = key == PartKey;
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => OnPart.InvokeAsync(picked ? null : key)));
            builder.AddAttribute(5, "title", "Show only the endpoints that change or read this");
            builder.AddAttribute(6, "class",
                "inline-flex items-center gap-1.5 rounded-full px-3 py-1 text-caption ring-1 transition-transform duration-400 ease-fluid hover:scale-[1.04] active:scale-95 " +
                (picked ? "bg-accent/15 text-ink ring-accent/40" : "bg-glass text-ink/90 ring-line-soft"));
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "h-1.5 w-1.5 rounded-full");
            builder.AddAttribute(9, "style", $"background: {colour}");
            builder.CloseElement();
            builder.AddContent(10, NameOf(key));
            builder.CloseElement();
        }
        builder.CloseElement();
    };
}
