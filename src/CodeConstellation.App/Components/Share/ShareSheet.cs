/*
 * Lays out the picture that gets exported: a header with the title, an optional subtitle, the
 * codebase name and the read date, then an optional summary, the caller's content, and a footer
 * that explains the markers. The outer wrapper sits far off to the left of the viewport and is
 * hidden from pointers and assistive technology, so the sheet lays out at full size without being
 * seen. Element exposes the inner div for capture, but it is filled in only when a render is
 * applied, which is why PictureShare waits for OnAfterRender before reading it.
 */
using CodeConstellation.App.Components.Shared;
using CodeConstellation.App.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CodeConstellation.App.Components.Share;

/// <summary>
/// The picture that leaves with the explanation in it: the header, then the drawn view,
/// then where "may", "not worked out" and "no check found" come from. It is laid out off
/// screen and captured from there.
/// </summary>
public class ShareSheet : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string Subtitle { get; set; }
    [Parameter] public string Summary { get; set; }
    /// <summary>
    /// Shown at the top right of the header, above the read date.
    /// </summary>
    [Parameter, EditorRequired] public string Codebase { get; set; } = "";

    /// <summary>
    /// A fixed width in pixels. Absent, the sheet takes the width of its content, at least 46rem.
    /// </summary>
    [Parameter] public int? Width { get; set; }

    [Parameter] public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// Used only for ReadAt, the time the code was read.
    /// </summary>
    [Inject] private AppState State { get; set; }

    /// <summary>The element that is captured. Only meaningful after a render.</summary>
    public ElementReference Element => _sheet;

    private ElementReference _sheet;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // Fixed at 400vw to the left, the sheet is still laid out and measurable but is off
        // screen, and pointer-events-none stops it from taking clicks.
        __builder.AddAttribute(1, "class", "pointer-events-none fixed left-[-400vw] top-0");
        __builder.AddAttribute(2, "aria-hidden", "true");

        __builder.OpenElement(3, "div");
        // w-max lets the sheet grow to the natural width of its content instead of filling the
        // off-screen wrapper.
        __builder.AddAttribute(4, "class", "share-sheet w-max bg-surface p-10 text-ink");
        // With Width 1200, this gives "min-width: 46rem; width: 1200px"; with no Width, only the
        // min-width applies. If Width is narrower than 46rem, CSS lets min-width win.
        __builder.AddAttribute(5, "style", "min-width: 46rem; " + (Width is { } w ? $"width: {w}px" : ""));
        // Fires when the render is applied, so Element is valid only after that.
        __builder.AddElementReferenceCapture(6, __value => _sheet = __value);

        __builder.OpenElement(7, "header");
        __builder.AddAttribute(8, "class", "flex items-start justify-between gap-12");

        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "min-w-0");

        __builder.OpenElement(11, "p");
        // Capitalises the first letter only on screen; the Title string itself is unchanged.
        __builder.AddAttribute(12, "class", "text-title first-letter:uppercase");
        __builder.AddContent(13, Title);
        __builder.CloseElement();

        // Only null leaves the pill out; an empty string still draws an empty pill.
        if (Subtitle is not null)
        {
            __builder.OpenElement(14, "p");
            __builder.AddAttribute(15, "class", "mt-3 inline-flex rounded-full bg-accent/15 px-3.5 py-1.5 text-small text-ink ring-1 ring-accent/40");
            __builder.AddContent(16, Subtitle);
            __builder.CloseElement();
        }

        __builder.CloseElement();

        __builder.AddMarkupContent(17, "\r\n            ");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "shrink-0 text-right");

        __builder.OpenElement(20, "p");
        __builder.AddAttribute(21, "class", "text-subhead");
        __builder.AddContent(22, Codebase);
        __builder.CloseElement();

        __builder.AddMarkupContent(23, "\r\n                ");

        __builder.OpenElement(24, "p");
        __builder.AddAttribute(25, "class", "mt-2 text-figure text-haze");
        __builder.AddContent(26, "read ");
        // With no ReadAt, the current time is shown instead. The instant is converted to this
        // machine's time zone, and the invariant culture keeps month abbreviations in English
        // whatever the user's locale.
        __builder.AddContent(27, (State.ReadAt ?? DateTimeOffset.Now).LocalDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Unlike Subtitle, a summary that is empty or only whitespace is skipped entirely.
        if (!string.IsNullOrWhiteSpace(Summary))
        {
            __builder.OpenElement(28, "p");
            __builder.AddAttribute(29, "class", "mt-5 max-w-[62rem] text-body text-mist");
            __builder.AddContent(30, Summary);
            __builder.CloseElement();
        }

        __builder.OpenElement(31, "div");
        __builder.AddAttribute(32, "class", "mt-8");
        // The view being shared, drawn at the size the sheet allows; a null fragment renders
        // nothing.
        __builder.AddContent(33, ChildContent);
        __builder.CloseElement();

        __builder.AddMarkupContent(34, "\r\n\r\n        ");
        __builder.OpenElement(35, "footer");
        __builder.AddAttribute(36, "class", "mt-8 flex items-center gap-4 border-t border-line pt-5");

        __builder.OpenElement(37, "span");
        __builder.AddAttribute(38, "class", "flex h-8 w-8 shrink-0 items-center justify-center rounded-full bg-select");
        __builder.OpenComponent<Icon>(39);
        __builder.AddComponentParameter(40, "Name", "constellation");
        __builder.AddComponentParameter(41, "Size", 16);
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.AddMarkupContent(42, "\r\n            ");
        __builder.AddMarkupContent(43, "<span class=\"shrink-0 text-subhead\">CodeConstellation</span>\r\n            ");

        __builder.OpenElement(44, "span");
        __builder.AddAttribute(45, "class", "text-small leading-normal text-mist");
        __builder.AddContent(46, "Read from the code on this machine. Dashed and “may”: likely, not certain. “Not worked out”: the code could not be followed there. “No check found”: nothing in the code read restricts it.");
        __builder.CloseElement();

        __builder.AddMarkupContent(47, "\r\n            ");
        __builder.OpenElement(48, "span");
        __builder.AddAttribute(49, "class", "ml-auto flex shrink-0 items-center gap-2");
        // Only the May and NotWorkedOut samples are drawn; "no check found" is explained in the
        // footer text alone.
        __builder.OpenComponent<Marker>(50);
        __builder.AddComponentParameter(51, "Kind", MarkerKind.May);
        __builder.CloseComponent();
        __builder.OpenComponent<Marker>(52);
        __builder.AddComponentParameter(53, "Kind", MarkerKind.NotWorkedOut);
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
