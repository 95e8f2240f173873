/*
 * Draws the copy, save and present buttons as one pill-shaped group and forwards each click
 * straight to the matching callback the parent passes in, keeping no state of its own. The
 * parent's Busy flag disables copy and save and swaps the copy label to a drawing message, while
 * present stays clickable either way. In this document, PictureShare supplies Busy from its own
 * flag and routes copy and save into its picture-making method.
 */
using CodeConstellation.App.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Share;

/// <summary>
/// Copy, save and present, as one group of buttons. Save and present are icon-only; their
/// tooltips say what each does.
/// </summary>
public class ShareMenu : ComponentBase
{
    /// <summary>
    /// Shared by the labelled copy button only; the pill has room for an icon plus text, and
    /// hovering changes only the background.
    /// </summary>
    private const string Item = "flex h-8 items-center gap-2 whitespace-nowrap rounded-full px-3.5 text-small font-medium text-ink transition-colors duration-200 ease-fluid hover:bg-select";
    /// <summary>
    /// A fixed 8 by 8 square keeps the lone icon centred; hovering also lifts the icon colour from
    /// mist to ink.
    /// </summary>
    private const string IconOnly = "flex h-8 w-8 items-center justify-center rounded-full text-mist transition-colors duration-200 ease-fluid hover:bg-select hover:text-ink";

    /// <summary>
    /// True while a picture is being made; it defaults to false, so every button starts enabled.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback OnCopy { get; set; }
    [Parameter] public EventCallback OnSave { get; set; }
    [Parameter] public EventCallback OnPresent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex shrink-0 items-center rounded-full bg-glass p-0.5 ring-1 ring-line-soft");
        __builder.AddAttribute(2, "role", "group");
        __builder.AddAttribute(3, "aria-label", "Show this to someone");

        __builder.OpenElement(4, "button");
        __builder.AddAttribute(5, "type", "button");
        // Passing an EventCallback through the factory keeps the parent as the receiver, so a
        // click runs the parent's handler and re-renders the parent, not this menu.
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCopy));
        // Blazor leaves a boolean attribute out when its value is false and writes it when true,
        // so the button is disabled only while Busy.
        __builder.AddAttribute(7, "disabled", Busy);
        __builder.AddAttribute(8, "title", "Copy this as a picture that explains itself (Ctrl Shift C)");
        __builder.AddAttribute(9, "class", Item);
        __builder.OpenComponent<Icon>(10);
        __builder.AddComponentParameter(11, "Name", "copy");
        __builder.AddComponentParameter(12, "Size", 13);
        __builder.CloseComponent();
        __builder.AddMarkupContent(13, "\r\n        ");
        __builder.OpenElement(14, "span");
        // The label is the only visible sign of progress, since the icon stays the same.
        __builder.AddContent(15, Busy ? "Drawing…" : "Copy picture");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(16, "\r\n    ");

        __builder.OpenElement(17, "button");
        __builder.AddAttribute(18, "type", "button");
        __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
        __builder.AddAttribute(20, "disabled", Busy);
        __builder.AddAttribute(21, "title", "Save this as a picture");
        // With no visible text, the aria-label is what screen readers announce; the title gives
        // sighted users the same information on hover.
        __builder.AddAttribute(22, "aria-label", "Save picture");
        __builder.AddAttribute(23, "class", IconOnly);
        __builder.OpenComponent<Icon>(24);
        __builder.AddComponentParameter(25, "Name", "download");
        __builder.AddComponentParameter(26, "Size", 14);
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.AddMarkupContent(27, "\r\n    ");

        __builder.OpenElement(28, "button");
        __builder.AddAttribute(29, "type", "button");
        // No disabled binding here, unlike copy and save, so present can be used even while a
        // picture is being drawn.
        __builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPresent));
        __builder.AddAttribute(31, "title", "Present: hide the controls and fill the window");
        __builder.AddAttribute(32, "aria-label", "Present");
        __builder.AddAttribute(33, "class", IconOnly);
        __builder.OpenComponent<Icon>(34);
        __builder.AddComponentParameter(35, "Name", "present");
        __builder.AddComponentParameter(36, "Size", 14);
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();
    }
}
