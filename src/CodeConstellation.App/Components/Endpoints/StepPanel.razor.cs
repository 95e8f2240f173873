/*
 * Renders the detail panel for one selected step of an endpoint flow, building the Blazor render
 * tree by hand inside a Bezel frame. BuildRenderTree hands Body to Bezel as its child content.
 * Body reads Step and Flow and adds each section only when its data is present, splitting between
 * the request step (the flow's inputs and item tracing) and every other kind (arms, received and
 * produced items). Items draws a nested list of data items and is the only place a row can be
 * clicked to trace. The panel keeps no state of its own: each action raises a callback, and the
 * traced item comes back in through TraceKey, so the highlight always follows what the parent
 * passes in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CodeConstellation.App.Components.Shared;
using CodeConstellation.Core.Endpoints;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Endpoints;

/// <summary>One step's story: what it does, what it takes, what it changes, and the way onward.</summary>
public class StepPanel : ComponentBase
{
    /// <summary>A section's heading label.</summary>
    private const string Heading = "text-label text-haze";

    /// <summary>The whole map, so a branch can say which story comes next.</summary>
    [Parameter, EditorRequired]
    public EndpointFlow Flow { get; set; } = default!;

    /// <summary>The step whose story this is.</summary>
    [Parameter, EditorRequired]
    public FlowStep Step { get; set; } = default!;

    /// <summary>
    /// Where the code behind the step lives, or null when it has no single place.
    /// </summary>
    [Parameter]
    public (string File, int Line)? Source { get; set; }

    /// <summary>Whether to show the names the code itself uses.</summary>
    [Parameter]
    public bool Technical { get; set; }

    /// <summary>
    /// The item whose journey is drawn, or null for none. Tapping an input sets it; tapping the same
    /// one again, or the clear line, sets it back to null.
    /// </summary>
    [Parameter]
    public string? TraceKey { get; set; }

    /// <summary>Raised with an item's key to draw its journey, or with null to take the line back off.</summary>
    [Parameter]
    public EventCallback<string?> OnTrace { get; set; }

    /// <summary>Raised with a file and a line to open in the configured editor.</summary>
    [Parameter]
    public EventCallback<(string File, int Line)> OnOpen { get; set; }

    /// <summary>Raised to close the panel.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>Raised with a shown type's identity so the map can open its panel.</summary>
    [Parameter]
    public EventCallback<string> OnShowThing { get; set; }

    /// <summary>Raised with a background entry's id to take the reader to its own screen.</summary>
    [Parameter]
    public EventCallback<string> OnOpenEntry { get; set; }

    /// <summary>
    /// Raised to ask for the access-requirements panel itself rather than this step's account of it.
    /// The panel is reached from the step that carries it.
    /// </summary>
    [Parameter]
    public EventCallback OnShowAccess { get; set; }

    /// <summary>The colour the shared meaning gives an outcome.</summary>
    private static string OutcomeColour(OutcomeKind kind) => Semantic.Of(kind);

    /// <summary>
    /// Sequence numbers are hand-written constants and are unique across BuildRenderTree (0–3),
    /// Body (4–183) and Items (184–209). Blazor's diff matches frames by these numbers, so a loop
    /// that reuses the same number on each pass is fine, but computing them or reusing one at two
    /// different places would break updates.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Bezel>(0);
        builder.AddComponentParameter(1, "Class", "flex h-full min-h-0 flex-col");
        builder.AddComponentParameter(2, "InnerClass", "scroll-thin h-full min-h-0 overflow-y-auto p-5");
        // The cast turns the Body method group into a RenderFragment delegate. Body therefore runs
        // when Bezel renders its content, and reads the current Step and Flow at that moment.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)Body);
        builder.CloseComponent();
    }

    private void Body(RenderTreeBuilder builder)
    {
        // One lookup on the step's kind gives the icon, the colour used inline on both the icon
        // badge and the kind label, and the label text itself.
        var (icon, colour, label) = FlowStyle.Of(Step.Kind);

        // Heading: the step's kind, its label and the close button.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex items-start gap-3");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "mt-0.5 flex h-8 w-8 shrink-0 items-center justify-center rounded-full bg-glass ring-1 ring-line");
        builder.AddAttribute(8, "style", "color: " + colour);
        builder.OpenComponent<Icon>(9);
        builder.AddComponentParameter(10, "Name", icon);
        builder.AddComponentParameter(11, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "min-w-0 flex-1");
        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "text-label");
        builder.AddAttribute(16, "style", "color: " + colour);
        builder.AddContent(17, label);
        builder.CloseElement();
        builder.OpenElement(18, "h3");
        builder.AddAttribute(19, "class", "selectable mt-1 break-words text-subhead");
        builder.AddContent(20, Step.Label);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        // The parent's OnClose callback is wrapped so it can be bound directly to the button's
        // click event.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddAttribute(24, "aria-label", "Close step details");
        builder.AddAttribute(25, "class", "flex h-8 w-8 shrink-0 items-center justify-center rounded-full bg-glass text-mist transition-transform duration-400 ease-fluid hover:scale-110 hover:text-ink active:scale-95");
        builder.OpenComponent<Icon>(26);
        builder.AddComponentParameter(27, "Name", "close");
        builder.AddComponentParameter(28, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "p");
        builder.AddAttribute(30, "class", "selectable mt-4 text-body leading-relaxed text-mist");
        builder.AddContent(31, Step.Explanation);
        builder.CloseElement();

        // Only the step whose id is "access" gets a button that opens the full access panel. Any
        // other step flagged DecidesAccess gets a plain note with no action. Because this is an
        // else-if, the access step never shows both.
        if (Step.Id == "access")
        {
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "type", "button");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnShowAccess));
            builder.AddAttribute(35, "class", "mt-3 inline-flex items-center gap-2 rounded-full bg-lift px-3.5 py-1 text-caption font-medium text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.03] active:scale-[0.98]");
            builder.OpenComponent<Icon>(36);
            builder.AddComponentParameter(37, "Name", "key");
            builder.AddComponentParameter(38, "Size", 12);
            builder.CloseComponent();
            builder.AddMarkupContent(39, " See who is allowed, and where that is set");
            builder.CloseElement();
        }
        else if (Step.DecidesAccess)
        {
            builder.OpenElement(40, "p");
            builder.AddAttribute(41, "class", "mt-3 inline-flex items-center gap-1.5 rounded-full bg-glass px-3 py-1 text-caption text-mist ring-1 ring-line-soft");
            builder.OpenComponent<Icon>(42);
            builder.AddComponentParameter(43, "Name", "key");
            builder.AddComponentParameter(44, "Size", 11);
            builder.CloseComponent();
            builder.AddMarkupContent(45, " decides who is allowed to continue");
            builder.CloseElement();
        }

        // The section is left out entirely when the step starts no background work.
        if (Step.Starts.Count > 0)
        {
            builder.OpenElement(46, "section");
            builder.AddAttribute(47, "class", "mt-5 border-t border-line-soft pt-5");
            builder.OpenElement(48, "p");
            builder.AddAttribute(49, "class", Heading);
            // The heading says "Starts" only when every entry is Certain. For example, with one
            // Certain entry and one uncertain entry the heading reads "May start", and only the
            // second entry carries a marker.
            builder.AddContent(50, Step.Starts.All(s => s.Certainty == Certainty.Certain) ? "Starts" : "May start");
            builder.CloseElement();
            builder.AddMarkupContent(51, "<p class=\"mt-2 text-caption leading-normal text-haze\">Work the application then does on its own, after this story has moved on.</p>");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "mt-3 flex flex-col items-start gap-2");
            foreach (var started in Step.Starts)
            {
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "type", "button");
                // The foreach variable is fresh on each pass, so each button's lambda opens its
                // own entry's id rather than the last one in the list.
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenEntry.InvokeAsync(started.EntryId)));
                builder.AddAttribute(57, "title", "See what that work does");
                builder.AddAttribute(58, "class", "group inline-flex max-w-full items-center gap-3 rounded-full bg-lift py-1 pl-4 pr-1 text-left text-small font-medium text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.02] active:scale-[0.98]");
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "min-w-0 truncate");
                builder.AddAttribute(61, "title", started.Title);
                builder.AddContent(62, started.Title);
                builder.CloseElement();
                // Only uncertain entries get the "may" marker. Its hint explains that the link was
                // inferred rather than read directly from the code.
                if (started.Certainty != Certainty.Certain)
                {
                    builder.OpenComponent<Marker>(63);
                    builder.AddComponentParameter(64, "Kind", MarkerKind.May);
                    builder.AddComponentParameter(65, "Hint", "Worked out from the kind of message or item, not read from a line that names the work");
                    builder.CloseComponent();
                }
                builder.OpenElement(66, "span");
                builder.AddAttribute(67, "class", "flex h-7 w-7 shrink-0 items-center justify-center rounded-full bg-lift transition-transform duration-400 ease-fluid group-hover:translate-x-0.5");
                builder.OpenComponent<Icon>(68);
                builder.AddComponentParameter(69, "Name", "arrow-right");
                builder.AddComponentParameter(70, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // A request step lists the whole flow's inputs, not the step's own Receives. The arms,
        // received and produced sections in the else branch are never shown for it.
        if (Step.Kind == StepKind.Request)
        {
            builder.OpenElement(71, "section");
            builder.AddAttribute(72, "class", "mt-5 border-t border-line-soft pt-5");
            builder.OpenElement(73, "p");
            builder.AddAttribute(74, "class", Heading);
            builder.AddContent(75, "What must be provided");
            builder.CloseElement();
            // With no inputs the section still appears, holding just "Nothing.", so a reader can
            // see the request needs nothing.
            if (Flow.Inputs.Count == 0)
            {
                builder.AddMarkupContent(76, "<p class=\"mt-2 text-small text-mist\">Nothing.</p>");
            }
            else
            {
                builder.AddMarkupContent(77, "<p class=\"mt-2 text-caption leading-normal text-haze\">Choose one to see where it goes.</p>");
                // Inputs are the only list passed traceable true. Rows start at depth 0, so
                // top-level inputs and their direct parts can be clicked.
                builder.AddContent(78, Items(Flow.Inputs, true, 0));
            }
            // The summary appears only when a key is set and Flow.Traces holds a trace with that
            // key. A key with no matching trace shows nothing here, and if there are duplicate
            // keys the first trace wins.
            if (TraceKey != null)
            {
                var trace = Flow.Traces.FirstOrDefault(t => t.ItemKey == TraceKey);
                if (trace != null)
                {
                    // The count drives the wording: 1 gives "Used by 1 step", 3 gives "Used by 3
                    // steps", and 0 gives the sentence about no followable step.
                    var used = trace.StepIds.Count;
                    builder.OpenElement(79, "div");
                    builder.AddAttribute(80, "class", "mt-4 rounded-card bg-glass px-4 py-3 ring-1 ring-line-soft");
                    builder.OpenElement(81, "p");
                    builder.AddAttribute(82, "class", "text-small leading-relaxed text-ink");
                    builder.AddContent(83, used != 0
                        ? $"Used by {used} {(used == 1 ? "step" : "steps")}, lit in the picture."
                        : "No step that could be followed uses it.");
                    builder.AddMarkupContent(84, " ");
                    // The sentence describing what finally happens to the item comes after the
                    // usage count, separated by a single space.
                    builder.AddContent(85, FlowStyle.FateSentence(trace.Fate));
                    builder.CloseElement();
                    builder.OpenElement(86, "button");
                    builder.AddAttribute(87, "type", "button");
                    // This sends the same null that clicking the traced row again would send, so
                    // both ways of clearing the trace behave the same.
                    builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTrace.InvokeAsync(null)));
                    builder.AddAttribute(89, "class", "mt-2 rounded-full bg-lift px-3 py-1 text-caption font-medium text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.03]");
                    builder.AddMarkupContent(90, "Show everything again");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        else
        {
            if (Step.Arms.Count > 0)
            {
                builder.OpenElement(91, "section");
                builder.AddAttribute(92, "class", "mt-5 border-t border-line-soft pt-5");
                builder.OpenElement(93, "p");
                builder.AddAttribute(94, "class", Heading);
                // The heading is chosen from the first arm's kind only. If the first arm is a
                // Reaction the list is titled "What reacts", even when later arms are of another
                // kind.
                builder.AddContent(95, Step.Arms[0].Kind == ArmKind.Reaction ? "What reacts" : "The possibilities");
                builder.CloseElement();
                builder.OpenElement(96, "ul");
                builder.AddAttribute(97, "class", "mt-2 space-y-1.5");
                foreach (var arm in Step.Arms)
                {
                    builder.OpenElement(98, "li");
                    builder.AddAttribute(99, "class", "rounded-card bg-wash px-3.5 py-2 text-small leading-normal text-mist ring-1 ring-line-soft");
                    builder.OpenElement(100, "span");
                    builder.AddAttribute(101, "class", "selectable");
                    builder.AddContent(102, arm.Label);
                    builder.CloseElement();
                    // An arm's code name appears only when technical mode is on and the arm has
                    // one.
                    if (Technical && arm.Technical != null)
                    {
                        builder.OpenElement(103, "code");
                        builder.AddAttribute(104, "class", "selectable mt-1 block break-all font-mono text-caption text-haze");
                        builder.AddContent(105, arm.Technical);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            if (Step.Receives.Count > 0)
            {
                builder.OpenElement(106, "section");
                builder.AddAttribute(107, "class", "mt-5 border-t border-line-soft pt-5");
                builder.OpenElement(108, "p");
                builder.AddAttribute(109, "class", Heading);
                // Response steps call their items "Sends back". Every other non-request kind says
                // "Is given".
                builder.AddContent(110, Step.Kind == StepKind.Response ? "Sends back" : "Is given");
                builder.CloseElement();
                // Passed traceable false, so these rows never take part in tracing.
                builder.AddContent(111, Items(Step.Receives, false, 0));
                builder.CloseElement();
            }
            if (Step.Produces.Count > 0)
            {
                builder.OpenElement(112, "section");
                builder.AddAttribute(113, "class", "mt-5 border-t border-line-soft pt-5");
                builder.OpenElement(114, "p");
                builder.AddAttribute(115, "class", Heading);
                builder.AddContent(116, "Hands on");
                builder.CloseElement();
                builder.AddContent(117, Items(Step.Produces, false, 0));
                builder.CloseElement();
            }
        }

        // Only Response and End steps list the flow's possible endings. Other step kinds skip the
        // section even when Flow.Outcomes is non-empty.
        var ends = Step.Kind is StepKind.Response or StepKind.End;
        if (ends && Flow.Outcomes.Count > 0)
        {
            builder.OpenElement(118, "section");
            builder.AddAttribute(119, "class", "mt-5 border-t border-line-soft pt-5");
            builder.OpenElement(120, "p");
            builder.AddAttribute(121, "class", Heading);
            builder.AddContent(122, "How this can end");
            builder.CloseElement();
            builder.OpenElement(123, "ul");
            builder.AddAttribute(124, "class", "mt-2 space-y-1.5");
            foreach (var outcome in Flow.Outcomes)
            {
                // A row is highlighted when its kind equals this step's Outcome. If several
                // outcomes share that kind, all of them are highlighted.
                var reached = outcome.Kind == Step.Outcome;
                builder.OpenElement(125, "li");
                builder.AddAttribute(126, "class", "flex items-start gap-3 rounded-card px-3.5 py-2 text-small leading-normal ring-1 " + (reached ? "bg-lift text-ink ring-line" : "bg-wash text-mist ring-line-soft"));
                builder.OpenElement(127, "span");
                builder.AddAttribute(128, "class", "mt-[0.4rem] h-1.5 w-1.5 shrink-0 rounded-full");
                // The dot's colour comes from the shared outcome palette through OutcomeColour.
                builder.AddAttribute(129, "style", "background: " + OutcomeColour(outcome.Kind));
                builder.CloseElement();
                builder.OpenElement(130, "span");
                builder.AddAttribute(131, "class", "selectable min-w-0");
                builder.AddContent(132, outcome.Description);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Step.Things.Count > 0)
        {
            builder.OpenElement(133, "section");
            builder.AddAttribute(134, "class", "mt-5 border-t border-line-soft pt-5");
            builder.OpenElement(135, "p");
            builder.AddAttribute(136, "class", Heading);
            builder.AddContent(137, "Stored information");
            builder.CloseElement();
            builder.OpenElement(138, "p");
            builder.AddAttribute(139, "class", "mt-2 text-small leading-relaxed text-mist");
            builder.AddMarkupContent(140, "This step ");
            // A Save step is described as changing the stored data. Every other kind is described
            // as reading it.
            builder.AddContent(141, Step.Kind == StepKind.Save ? "changes" : "reads");
            builder.AddContent(142, " the ");
            // The names of all the stored things are joined into one phrase for the sentence.
            builder.AddContent(143, PlainLanguage.List(Step.Things.Select(t => t.Name).ToList()));
            builder.AddMarkupContent(144, " the application keeps.");
            builder.CloseElement();
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "mt-3 flex flex-col items-start gap-2");
            foreach (var thing in Step.Things)
            {
                builder.OpenElement(147, "button");
                builder.AddAttribute(148, "type", "button");
                // Each button passes its own thing's TypeId, so the parent can open the panel for
                // that type.
                builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowThing.InvokeAsync(thing.TypeId)));
                builder.AddAttribute(150, "title", "Every endpoint that reads or changes it");
                builder.AddAttribute(151, "class", "group inline-flex items-center gap-3 rounded-full bg-lift py-1 pl-4 pr-1 text-small font-medium text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.02] active:scale-[0.98]");
                builder.AddMarkupContent(152, "See everything that uses the ");
                builder.AddContent(153, thing.Name);
                builder.AddMarkupContent(154, " ");
                builder.OpenElement(155, "span");
                builder.AddAttribute(156, "class", "flex h-7 w-7 items-center justify-center rounded-full bg-lift transition-transform duration-400 ease-fluid group-hover:translate-x-0.5 group-hover:-translate-y-px");
                builder.OpenComponent<Icon>(157);
                builder.AddComponentParameter(158, "Name", "arrow-up-right");
                builder.AddComponentParameter(159, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Technical)
        {
            builder.OpenElement(160, "section");
            builder.AddAttribute(161, "class", "mt-5 border-t border-line-soft pt-5");
            builder.OpenElement(162, "p");
            builder.AddAttribute(163, "class", Heading);
            builder.AddContent(164, "In the code");
            builder.CloseElement();
            // An empty technical name is skipped rather than drawn as a blank line.
            if (Step.TechnicalName.Length > 0)
            {
                builder.OpenElement(165, "p");
                builder.AddAttribute(166, "class", "selectable mt-2 break-all font-mono text-caption leading-relaxed text-mist");
                builder.AddContent(167, Step.TechnicalName);
                builder.CloseElement();
            }
            // The pattern binds the tuple only when Source has a value. A null Source falls
            // through to the "no single place" message.
            if (Source is { } source)
            {
                builder.OpenElement(168, "p");
                builder.AddAttribute(169, "class", "selectable mt-1 break-all font-mono text-caption leading-relaxed text-haze");
                // Only the file name is shown, while the full path is what gets sent to OnOpen.
                // For example, ("/src/App/Orders.cs", 42) displays as "Orders.cs:42".
                builder.AddContent(170, Path.GetFileName(source.File));
                builder.AddContent(171, ":");
                builder.AddContent(172, source.Line);
                builder.CloseElement();
                builder.OpenElement(173, "button");
                builder.AddAttribute(174, "type", "button");
                builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(source)));
                builder.AddAttribute(176, "class", "group mt-3 inline-flex items-center gap-3 rounded-full bg-ink py-1 pl-4 pr-1 text-small font-medium text-void transition-transform duration-400 ease-fluid hover:scale-[1.02] active:scale-[0.98]");
                builder.AddMarkupContent(177, "Open in editor ");
                builder.OpenElement(178, "span");
                builder.AddAttribute(179, "class", "flex h-7 w-7 items-center justify-center rounded-full bg-black/10 transition-transform duration-400 ease-fluid group-hover:translate-x-0.5");
                builder.OpenComponent<Icon>(180);
                builder.AddComponentParameter(181, "Name", "arrow-up-right");
                builder.AddComponentParameter(182, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(183, "<p class=\"mt-2 text-small text-mist\">This step has no single place in the code to open.</p>");
            }
            builder.CloseElement();
        }
    }

    /// <summary>A list of data items, nested parts indented under their owner.</summary>
    private RenderFragment Items(IReadOnlyList<DataItem> items, bool traceable, int depth) => builder =>
    {
        builder.OpenElement(184, "ul");
        // The top-level list sits flush. Each nested list is indented with a left border, so parts
        // line up under their owner.
        builder.AddAttribute(185, "class", depth == 0 ? "mt-2 space-y-1" : "ml-3 mt-1 space-y-1 border-l border-line-soft pl-3");
        foreach (var item in items)
        {
            // A row can be traced only when the list is traceable, the row is at depth 0 or 1, and
            // a trace with its key exists. A part at depth 2 is never clickable, even when a trace
            // exists for it.
            var canTrace = traceable && depth <= 1 && Flow.Traces.Any(t => t.ItemKey == item.Key);
            // Traced marks the row whose key matches the current TraceKey; it gets the accent
            // background.
            var traced = canTrace && TraceKey == item.Key;

            builder.OpenElement(186, "li");
            builder.OpenElement(187, "div");
            builder.AddAttribute(188, "class", "flex items-start gap-2 rounded-chip px-2.5 py-1.5 text-small leading-normal "
                + (traced ? "bg-accent/15 ring-1 ring-accent/40" : canTrace ? "transition-colors duration-200 ease-fluid hover:bg-glass" : ""));
            // Every row gets a handler, but only traceable rows act on a click. Clicking the
            // traced row sends null to clear the trace; clicking any other traceable row sends
            // that row's key.
            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                canTrace ? OnTrace.InvokeAsync(traced ? null : item.Key) : Task.CompletedTask));
            // Blazor leaves out attributes whose value is null, so rows that cannot be traced get
            // no role and no tooltip.
            builder.AddAttribute(190, "role", canTrace ? "button" : null);
            builder.AddAttribute(191, "title", canTrace ? "Show where this goes" : null);

            builder.OpenElement(192, "span");
            builder.AddAttribute(193, "class", "min-w-0 flex-1");
            builder.OpenElement(194, "span");
            builder.AddAttribute(195, "class", "selectable font-medium text-ink");
            builder.AddContent(196, item.Name);
            builder.CloseElement();
            // The kind is shown only when it is non-empty, differs from the name, and the item has
            // no parts. An item with parts shows those parts listed below it instead.
            if (item.Kind.Length > 0 && item.Kind != item.Name && item.Parts.Count == 0)
            {
                builder.OpenElement(197, "span");
                builder.AddAttribute(198, "class", "text-haze");
                builder.AddMarkupContent(199, " · ");
                builder.AddContent(200, item.Kind);
                builder.CloseElement();
            }
            // Any item not marked Required is labelled optional.
            if (!item.Required)
            {
                builder.AddMarkupContent(201, "<span class=\"text-haze\"> · optional</span>");
            }
            if (item.Repeats)
            {
                builder.AddMarkupContent(202, "<span class=\"text-haze\"> · the same again inside</span>");
            }
            if (item.Description != null)
            {
                builder.OpenElement(203, "span");
                builder.AddAttribute(204, "class", "selectable mt-0.5 block text-caption text-mist");
                builder.AddContent(205, item.Description);
                builder.CloseElement();
            }
            if (Technical && item.TechnicalName.Length > 0)
            {
                builder.OpenElement(206, "span");
                builder.AddAttribute(207, "class", "selectable mt-0.5 block break-all font-mono text-micro text-haze");
                builder.AddContent(208, item.TechnicalName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Parts are drawn inside the owner's li, after its row, by calling Items again one
            // level deeper with the same traceable flag. Each nested call returns its own
            // fragment, so reusing the same sequence numbers there causes no clash, and the
            // recursion stops at items whose Parts list is empty.
            if (item.Parts.Count > 0)
            {
                builder.AddContent(209, Items(item.Parts, traceable, depth + 1));
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    };
}
