/*
 * Shows a fixed panel on the right, inside a Bezel, listing each entry of
 * ReadingAccount.Paragraphs as a title and detail pair, followed by samples of the May and
 * NotWorkedOut markers. The panel keeps no open or closed state: its close button only raises
 * OnClose, and hiding it is up to whoever renders it.
 */
using CodeConstellation.App.Components.Shared;
using CodeConstellation.Core.Endpoints;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Trust;

/// <summary>
/// Where "may", "not worked out", and "no check found" come from, on one screen.
/// </summary>
public class ReadingAccountPanel : ComponentBase
{
    /// <summary>
    /// Left unset, the default EventCallback has no delegate, so clicking close does nothing.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "aside");
        // Pinned 7.25rem from the top and 1.5rem from the bottom and right, so its height follows
        // the window; z-30 keeps it above content with lower z-index.
        __builder.AddAttribute(1, "class", "fixed bottom-6 right-6 top-[7.25rem] z-30 flex w-[25rem] animate-panel-right flex-col");
        __builder.AddAttribute(2, "aria-label", "How this was read");

        __builder.OpenComponent<Bezel>(3);
        // min-h-0 lets this flex child shrink below its content height, so the panel stays within
        // its top and bottom offsets.
        __builder.AddComponentParameter(4, "Class", "flex min-h-0 flex-col backdrop-blur-2xl");
        // Also shrinkable, so long content scrolls here through overflow-y-auto instead of
        // stretching the panel.
        __builder.AddComponentParameter(5, "InnerClass", "scroll-thin flex min-h-0 flex-col overflow-y-auto p-6");
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(7, "div");
            __builder2.AddAttribute(8, "class", "flex items-start justify-between gap-4");
            __builder2.AddMarkupContent(9, "<div><p class=\"text-label text-haze\">How this was read</p>\r\n                <h2 class=\"mt-2.5 text-heading\">Read from the code, on this machine.</h2></div>\r\n            ");

            __builder2.OpenElement(10, "button");
            __builder2.AddAttribute(11, "type", "button");
            // Raises the parent's callback, which re-renders the parent, not this panel.
            __builder2.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            __builder2.AddAttribute(13, "aria-label", "Close");
            __builder2.AddAttribute(14, "title", "Close");
            __builder2.AddAttribute(15, "class", "flex h-8 w-8 shrink-0 items-center justify-center rounded-full bg-glass text-mist transition-transform duration-400 ease-fluid hover:scale-110 hover:text-ink active:scale-95");
            __builder2.OpenComponent<Icon>(16);
            __builder2.AddComponentParameter(17, "Name", "close");
            __builder2.AddComponentParameter(18, "Size", 14);
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();

            __builder2.AddMarkupContent(19, "\r\n\r\n        ");
            __builder2.OpenElement(20, "dl");
            __builder2.AddAttribute(21, "class", "mt-5 space-y-3.5");

            // Each paragraph becomes a div holding one dt and one dd. The sequence numbers repeat
            // on every pass and there is no key, so Blazor matches entries by position between
            // renders. With no paragraphs, the list is empty.
            foreach (var line in ReadingAccount.Paragraphs)
            {
                __builder2.OpenElement(22, "div");
                __builder2.OpenElement(23, "dt");
                __builder2.AddAttribute(24, "class", "text-body font-medium leading-snug text-ink");
                __builder2.AddContent(25, line.Title);
                __builder2.CloseElement();

                __builder2.AddMarkupContent(26, "\r\n                    ");

                __builder2.OpenElement(27, "dd");
                __builder2.AddAttribute(28, "class", "selectable mt-1 text-small leading-relaxed text-mist");
                __builder2.AddContent(29, line.Detail);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            __builder2.CloseElement();

            __builder2.AddMarkupContent(30, "\r\n\r\n        ");
            __builder2.OpenElement(31, "div");
            __builder2.AddAttribute(32, "class", "mt-5 flex flex-wrap items-center gap-2 border-t border-line-soft pt-4");

            // The same marker component used elsewhere, which is what the caption after these
            // samples refers to.
            __builder2.OpenComponent<Marker>(33);
            __builder2.AddComponentParameter(34, "Kind", MarkerKind.May);
            __builder2.CloseComponent();

            __builder2.AddMarkupContent(35, "\r\n            ");
            __builder2.OpenComponent<Marker>(36);
            __builder2.AddComponentParameter(37, "Kind", MarkerKind.NotWorkedOut);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(38, "\r\n            ");
            __builder2.AddMarkupContent(39, "<span class=\"text-caption text-haze\">look the same wherever they appear.</span>");
            __builder2.CloseElement();
        }));

        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
