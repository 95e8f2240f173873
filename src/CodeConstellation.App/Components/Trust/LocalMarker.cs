/*
 * Shows a dot and an "On this machine" label, with a tooltip promising that the code is read
 * locally. It reads State.IsRefreshing and State.ReadAt, but they change the output only when Live
 * is true: refreshing swaps the label for "reading again…" and animates the dot, and otherwise the
 * read time is added as relative text through Ago, on wide viewports only.
 */
using CodeConstellation.App.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CodeConstellation.App.Components.Trust;

/// <summary>
/// The privacy promise, said once, here. The helper boxes say where the word "may" came
/// from; this says where the code went. The answer is that it didn't go anywhere, and
/// that a person should be able to tell.
/// </summary>
public class LocalMarker : StateComponent
{
    [Parameter] public bool Live { get; set; }
    [Parameter] public string Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        // Adds the caller's classes after the built-in ones; a null Class adds nothing.
        __builder.AddAttribute(1, "class", "inline-flex items-center gap-2 text-caption text-mist " + (Class ?? ""));
        __builder.AddAttribute(2, "title", "Your code is read on this machine. Nothing is sent anywhere.");

        __builder.OpenElement(3, "span");
        // Uses the same condition as the branch below, so the twinkle and the "reading again…"
        // label always appear together.
        __builder.AddAttribute(4, "class", $"h-1.5 w-1.5 shrink-0 rounded-full bg-aurora {(Live && State.IsRefreshing ? "animate-twinkle" : "")}");
        __builder.CloseElement();

        if (Live && State.IsRefreshing)
        {
            __builder.AddMarkupContent(5, "<span class=\"whitespace-nowrap\">reading again…</span>");
        }
        else
        {
            __builder.AddMarkupContent(6, "<span class=\"whitespace-nowrap\">On this machine</span>");

            // With no ReadAt, or when Live is false, no time is added.
            if (Live && State.ReadAt is { } when)
            {
                __builder.OpenElement(7, "span");
                // Hidden below a 1360px viewport and shown inline from there up.
                __builder.AddAttribute(8, "class", "hidden whitespace-nowrap text-haze min-[1360px]:inline");
                __builder.AddMarkupContent(9, "· read ");
                __builder.AddContent(10, Ago(when));
                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Picks the coarsest unit that fits. For example, 90 seconds has TotalMinutes of 1.5, giving
    /// "1 min ago"; 150 minutes gives "2 h ago"; 30 hours falls through to a local date and time.
    /// Casting to int truncates, and a future time produces a negative span, which reads "just
    /// now".
    /// </summary>
    internal static string Ago(DateTimeOffset when)
    {
        // DateTimeOffset subtraction compares instants, so differing offsets don't skew the span.
        var span = DateTimeOffset.Now - when;

        return span.TotalMinutes < 1
            ? "just now"
            : span.TotalHours < 1
                ? $"{(int)span.TotalMinutes} min ago"
                : span.TotalDays < 1
                    ? $"{(int)span.TotalHours} h ago"
                    : when.LocalDateTime.ToString("d MMM, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
}
