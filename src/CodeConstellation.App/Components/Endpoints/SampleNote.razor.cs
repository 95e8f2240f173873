/*
 * Renders a floating panel with three numbered hints and a "Got it" button, all placed inside a
 * shared Bezel frame through its ChildContent fragment. The component keeps no state of its own,
 * so a click only runs the parent's OnDismiss callback. Hiding or removing the panel is left to
 * whoever renders it.
 */
using Microsoft.AspNetCore.Components;

namespace CodeConstellation.App.Components.Endpoints;

public class SampleNote : ComponentBase
{
    /// <summary>
    /// Set by the parent to react to the dismiss button. If it is left unset, the default
    /// EventCallback has no delegate and a click does nothing.
    /// </summary>
    [Parameter]
    public EventCallback OnDismiss { get; set; }

    /// <summary>
    /// The tree is built by hand. Each Open call must be matched by its Close in nested order, or
    /// the renderer's frame structure breaks.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Blazor diffs renders by these sequence numbers, so each must stay a fixed literal and
        // unique within this method. Reusing or computing them would break matching between
        // renders.
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "absolute bottom-20 right-4 z-10 w-[19rem] animate-rise [animation-delay:400ms]");
        builder.AddAttribute(2, "aria-label", "Things to try");
        builder.OpenComponent<CodeConstellation.App.Components.Shared.Bezel>(3);
        builder.AddComponentParameter(4, "InnerClass", "bg-raised p-5");
        // The hint list and button are passed as Bezel's ChildContent, so they render wherever
        // Bezel places its content, here inside a wrapper styled by InnerClass.
        builder.AddAttribute(5, "ChildContent", (RenderFragment)((contentBuilder) =>
        {
            contentBuilder.AddMarkupContent(6, "<p class=\"text-label text-haze\">Three things to try</p>\r\n        ");
            contentBuilder.OpenElement(7, "ol");
            contentBuilder.AddAttribute(8, "class", "mt-3.5 space-y-2.5 text-small leading-normal text-mist");
            contentBuilder.OpenElement(9, "li");
            contentBuilder.AddAttribute(10, "class", "flex items-start gap-3");
            contentBuilder.OpenElement(11, "span");
            contentBuilder.AddAttribute(12, "class", "mt-px text-accent");
            contentBuilder.OpenComponent<CodeConstellation.App.Components.Shared.Icon>(13);
            contentBuilder.AddComponentParameter(14, "Name", "play");
            contentBuilder.AddComponentParameter(15, "Size", 14);
            contentBuilder.CloseComponent();
            contentBuilder.CloseElement();
            contentBuilder.AddMarkupContent(16, "<span><span class=\"font-medium text-ink\">Press play</span> to walk through it step by step.</span>");
            contentBuilder.CloseElement();
            // Whitespace text nodes between list items keep the same spacing as hand-written
            // markup.
            contentBuilder.AddMarkupContent(17, "\r\n            ");
            contentBuilder.OpenElement(18, "li");
            contentBuilder.AddAttribute(19, "class", "flex items-start gap-3");
            contentBuilder.OpenElement(20, "span");
            contentBuilder.AddAttribute(21, "class", "mt-px text-accent");
            contentBuilder.OpenComponent<CodeConstellation.App.Components.Shared.Icon>(22);
            contentBuilder.AddComponentParameter(23, "Name", "search");
            contentBuilder.AddComponentParameter(24, "Size", 14);
            contentBuilder.CloseComponent();
            contentBuilder.CloseElement();
            contentBuilder.AddMarkupContent(25, "<span><span class=\"font-medium text-ink\">Click a step</span> to see what it is given and what it hands on.</span>");
            contentBuilder.CloseElement();
            contentBuilder.AddMarkupContent(26, "\r\n            ");
            contentBuilder.OpenElement(27, "li");
            contentBuilder.AddAttribute(28, "class", "flex items-start gap-3");
            contentBuilder.OpenElement(29, "span");
            contentBuilder.AddAttribute(30, "class", "mt-px text-accent");
            contentBuilder.OpenComponent<CodeConstellation.App.Components.Shared.Icon>(31);
            contentBuilder.AddComponentParameter(32, "Name", "branch");
            contentBuilder.AddComponentParameter(33, "Size", 14);
            contentBuilder.CloseComponent();
            contentBuilder.CloseElement();
            contentBuilder.AddMarkupContent(34, "<span><span class=\"font-medium text-ink\">Pick a piece of incoming information</span> in that panel to see where it ends up.</span>");
            contentBuilder.CloseElement();
            contentBuilder.CloseElement();
            contentBuilder.AddMarkupContent(35, "\r\n        ");
            contentBuilder.OpenElement(36, "button");
            contentBuilder.AddAttribute(37, "type", "button");
            // Clicks are forwarded to the parent's OnDismiss, with this component given as the
            // callback's receiver.
            contentBuilder.AddAttribute(38, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnDismiss));
            contentBuilder.AddAttribute(39, "class", "mt-4 rounded-full bg-lift px-4 py-2 text-small font-medium text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.03] active:scale-[0.98]");
            contentBuilder.AddMarkupContent(40, "\r\n            Got it\r\n        ");
            contentBuilder.CloseElement();
        }));
        // Closes Bezel first and then the aside, the reverse of the order they were opened in.
        builder.CloseComponent();
        builder.CloseElement();
    }
}
