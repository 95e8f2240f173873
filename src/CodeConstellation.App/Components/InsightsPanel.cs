/*
 * Renders a fixed panel that switches one insight overlay at a time and lists its findings:
 * dependency cycles, architecture rule breaks, a per-measure ranking and unreferenced symbols. The
 * parent owns the overlay choice and the rule list. The panel only raises OnOverlay, OnRules,
 * OnResetRules and OnNavigate, then redraws from whatever parameters come back. OnParametersSet
 * keeps two local caches: an id-to-node index over Graph, used to resolve finding ids into names
 * and navigation targets, and an editable draft copy of Rules. Each cache is rebuilt only when its
 * source reference changes. Rule edits go through the draft and are trimmed, filtered and
 * de-duplicated before being handed to OnRules.
 */
namespace CodeConstellation.App.Components;

using System.Globalization;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Insights;
using CodeConstellation.Core.Views;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CodeConstellation.App.Components.Shared;

/// <summary>
/// Overlays computed over the current view: cycles, rule breaks, hotspots and dead-code
/// candidates. One is active at a time and stays on until it is switched off, so the graph
/// stays readable and the overlay reflects later changes of view, filter or drill-down.
/// </summary>
public class InsightsPanel : ComponentBase
{
    /// <summary>
    /// Each entry pairs a hotspot measure with the label on its radio button and the short text
    /// shown on the Hotspots tile; MetricShort looks entries up here, so every HotspotMetric the
    /// overlay can carry needs a row.
    /// </summary>
    private static readonly (HotspotMetric Metric, string Label, string Short)[] Metrics =
    [
        (HotspotMetric.FanIn, "Depended on by", "Fan-in"),
        (HotspotMetric.FanOut, "Depends on", "Fan-out"),
        (HotspotMetric.Lines, "Lines", "Lines"),
        (HotspotMetric.Complexity, "Complexity", "Complexity")
    ];

    /// <summary>
    /// Caps how many cycles, rows per broken rule and dead-code candidates are drawn; anything past
    /// it is summarised as an "and N more" line instead, so a large report cannot flood the panel.
    /// </summary>
    private const int ListLimit = 60;

    // Shared shape for the clickable findings: they open the code at that symbol, so they
    // read as buttons without borrowing the pill-navigation glass language.
    private const string Row =
        "group flex w-full items-center gap-3 rounded-full px-3 py-1.5 text-left text-small " +
        "text-mist transition-colors duration-200 ease-fluid hover:bg-glass hover:text-ink";

    /// <summary>
    /// Shared class list for the two rule text inputs in edit mode; min-w-0 with flex-1 lets both
    /// sides shrink evenly around the arrow and the remove button.
    /// </summary>
    private const string Input =
        "selectable min-w-0 flex-1 rounded-full bg-glass px-3 py-1.5 font-mono text-caption " +
        "text-ink outline-none ring-1 ring-line transition-shadow duration-400 ease-fluid " +
        "placeholder:text-haze focus:ring-line-strong";

    /// <summary>
    /// Index from node id to node over the whole Graph, not just the visible slice, so findings
    /// anywhere in the codebase can be named and navigated to; rebuilt in OnParametersSet when
    /// Graph changes.
    /// </summary>
    private Dictionary<string, GraphNode> _nodes = new(StringComparer.Ordinal);
    /// <summary>
    /// Working copy of Rules that the inputs edit in place; it can hold blank or half-filled rows
    /// that have not been committed to the parent yet.
    /// </summary>
    private List<ArchitectureRule> _draft = [];
    /// <summary>
    /// The Graph instance _nodes was built from, compared by reference to decide whether reindexing
    /// is needed.
    /// </summary>
    private CodeGraph? _indexed;
    /// <summary>
    /// The Rules list _draft was copied from, compared by reference so a re-render with the same
    /// list keeps local draft rows intact.
    /// </summary>
    private IReadOnlyList<ArchitectureRule>? _draftOf;
    /// <summary>
    /// Whether the rules list shows text inputs; purely local, so it survives parameter changes but
    /// not a fresh component instance.
    /// </summary>
    private bool _editing;

    [Parameter, EditorRequired] public CodeGraph Graph { get; set; } = null!;
    [Parameter, EditorRequired] public InsightReport Report { get; set; } = InsightReport.Empty;
    [Parameter, EditorRequired] public IReadOnlyList<ArchitectureRule> Rules { get; set; } = Array.Empty<ArchitectureRule>();
    [Parameter, EditorRequired] public OverlayRequest Overlay { get; set; } = OverlayRequest.None;
    [Parameter, EditorRequired] public GraphSlice Slice { get; set; } = null!;
    [Parameter] public EventCallback<OverlayRequest> OnOverlay { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<ArchitectureRule>> OnRules { get; set; }
    [Parameter] public EventCallback OnResetRules { get; set; }
    [Parameter] public EventCallback<GraphNode> OnNavigate { get; set; }

    /// <summary>
    /// Number shown on the Dead code tile: private-confidence candidates only, or every candidate
    /// once the overlay's include-public switch is on.
    /// </summary>
    private int DeadCount
        => Report.DeadCode.Count(c => Overlay.IncludePublic || c.Confidence == DeadCodeConfidence.Private);

    /// <summary>
    /// Sequence numbers throughout are fixed literals per call site, which lets the renderer's diff
    /// match frames between renders; inside loops the same numbers repeat for each item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The top edge follows the --panel-top CSS variable, falling back to 7.5rem; justify-end
        // pins the glass card to the bottom when its content is short.
        builder.AddAttribute(1, "class", "fixed bottom-6 left-6 top-[var(--panel-top,7.5rem)] z-30 flex w-[23rem] flex-col justify-end");
        builder.OpenComponent<Bezel>(2);
        builder.AddComponentParameter(3, "Class", "flex max-h-full min-h-0 animate-panel-left flex-col backdrop-blur-2xl");
        builder.AddComponentParameter(4, "InnerClass", "scroll-thin min-h-0 overflow-y-auto p-6");
        // PanelContent is passed as the Bezel's child content, so the whole panel body renders
        // inside the scrolling inner container.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)PanelContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void PanelContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex items-center justify-between");
        builder.AddMarkupContent(8, "<p class=\"text-label text-haze\">Insights</p>");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        // Disabled while no overlay is active, since there is nothing to switch off.
        builder.AddAttribute(11, "disabled", Overlay.Kind == InsightKind.None);
        // Replaces the whole request with OverlayRequest.None, so the chosen metric and the
        // include-public switch revert to whatever None holds; switching through the tiles instead
        // keeps them.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOverlay.InvokeAsync(OverlayRequest.None)));
        builder.AddAttribute(13, "class", "rounded-full bg-glass px-4 py-1.5 text-caption font-medium ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.04] active:scale-[0.98]");
        builder.AddContent(14, "Overlay off");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "mt-5 grid grid-cols-2 gap-2");
        // Cycles and Rule breaks tiles show report-wide counts, while the Hotspots tile shows the
        // active measure's short name instead of a number.
        builder.AddContent(18, Tile(InsightKind.Cycles, "Cycles", Report.Cycles.Count.ToString(), "#fb5a74"));
        builder.AddContent(20, Tile(InsightKind.Rules, "Rule breaks", Report.Violations.Count.ToString(), "#fbbf24"));
        builder.AddContent(22, Tile(InsightKind.Hotspots, "Hotspots", MetricShort(Overlay.Metric), "#f97316"));
        builder.AddContent(24, Tile(InsightKind.DeadCode, "Dead code", DeadCount.ToString(), "#e6e9f2"));
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "mt-6 border-t border-line-soft pt-5");
        // Only the active overlay's detail section is built; with no overlay active a short hint
        // is shown in its place.
        switch (Overlay.Kind)
        {
            case InsightKind.Cycles:
                builder.AddContent(28, Cycles);
                break;
            case InsightKind.Rules:
                builder.AddContent(29, RuleFindings);
                break;
            case InsightKind.Hotspots:
                builder.AddContent(30, Hotspots);
                break;
            case InsightKind.DeadCode:
                builder.AddContent(31, DeadCode);
                break;
            default:
                builder.AddMarkupContent(32, "<p class=\"text-small leading-relaxed text-mist\">Choose one to lay it over the graph. It stays on while you change view, filter or drill down.</p>");
                break;
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter set, so both caches are guarded by reference checks: rebuilding the
    /// index or the draft on every render would cost a pass over all nodes and would wipe rows the
    /// user is still typing.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(_indexed, Graph))
        {
            _indexed = Graph;
            // Ordinal keys match ids exactly; ToDictionary throws if two nodes share an id.
            _nodes = Graph.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        }

        // Parameters land as the same list each render, so resync only when it actually changes.
        if (!ReferenceEquals(_draftOf, Rules))
        {
            _draftOf = Rules;
            // Copies into a new list so in-place draft edits never mutate the parameter list the
            // parent holds.
            _draft = [.. Rules];
        }
    }

    /// <summary>
    /// First throws if the metric has no row in Metrics; all four HotspotMetric values used here
    /// have one.
    /// </summary>
    private static string MetricShort(HotspotMetric metric)
        => Metrics.First(m => m.Metric == metric).Short;

    /// <summary>
    /// Turns a finding id into a node for display and navigation: the graph index first, then a
    /// synthesized namespace node for ids that start with "N:", otherwise null.
    /// </summary>
    private GraphNode? Resolve(string id)
    {
        if (_nodes.TryGetValue(id, out var node))
        {
            return node;
        }

        // Example: "N:Core.Graph" becomes a Namespace node named "Core.Graph"; a bare "N:" has no
        // remainder and gets the name "(global)". Namespaces absent from the index can still be
        // clicked this way.
        return id.StartsWith("N:", StringComparison.Ordinal)
            ? new GraphNode(id, NodeKind.Namespace, id.Length == 2 ? "(global)" : id[2..], id[2..], "", "", null, 0)
            : null;
    }

    /// <summary>
    /// Falls back to the raw id, so an unresolvable member still shows something rather than an
    /// empty chip.
    /// </summary>
    private string NameOf(string id) => Resolve(id)?.Name ?? id;
    /// <summary>
    /// Unresolvable ids do nothing when clicked, so OnNavigate only ever receives a real or
    /// synthesized node.
    /// </summary>
    private Task Go(string id) => Resolve(id) is { } node ? OnNavigate.InvokeAsync(node) : Task.CompletedTask;

    /// <summary>
    /// Builds the list sent to the parent: both sides trimmed, any rule with an empty side dropped,
    /// and repeats removed by ArchitectureRule's own equality. Example: draft [" Domain ",
    /// "Infrastructure"], ["Domain", "Infrastructure"], ["", "Tests"] commits a single rule Domain
    /// → Infrastructure. The draft itself is left untrimmed.
    /// </summary>
    private Task Commit()
        => OnRules.InvokeAsync(_draft
            .Select(r => new ArchitectureRule(r.From.Trim(), r.To.Trim()))
            .Where(r => r.From.Length > 0 && r.To.Length > 0)
            .Distinct()
            .ToList());

    /// <summary>
    /// A null side means that input did not change and keeps its current value; each input passes
    /// only its own side.
    /// </summary>
    private Task Edit(int index, string? from, string? to)
    {
        _draft[index] = new ArchitectureRule(from ?? _draft[index].From, to ?? _draft[index].To);
        // Commits only once both sides have text, so a half-filled new row stays local. A side of
        // just spaces passes this check but is then dropped by Commit's trim filter. If the parent
        // answers with a new Rules list, OnParametersSet replaces the draft with it.
        return _draft[index] is { From.Length: > 0, To.Length: > 0 } ? Commit() : Task.CompletedTask;
    }

    /// <summary>
    /// Removal commits at once, because the remaining rules are already complete or are filtered
    /// out by Commit.
    /// </summary>
    private Task Remove(int index)
    {
        _draft.RemoveAt(index);
        return Commit();
    }

    /// <summary>
    /// Appends a blank row without committing; Commit would drop it anyway until both sides are
    /// filled. Editing is forced on so the new row shows as inputs.
    /// </summary>
    private void Add()
    {
        _editing = true;
        _draft.Add(new ArchitectureRule(string.Empty, string.Empty));
    }

    // Every tile is its own radio in one group, so moving between overlays is never the
    // two clicks "switch off, switch on" would be.
    private RenderFragment Tile(InsightKind kind, string label, string value, string colour) => builder =>
    {
        // Clicking the active tile sends Kind None; clicking any other tile switches straight to
        // it. The `with` copy keeps the current metric and include-public setting across switches.
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "type", "button");
        // aria-pressed reflects whether this tile is the active overlay.
        builder.AddAttribute(35, "aria-pressed", Overlay.Kind == kind ? "true" : "false");
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => OnOverlay.InvokeAsync(Overlay with { Kind = Overlay.Kind == kind ? InsightKind.None : kind })));
        builder.AddAttribute(37, "class", "group rounded-core p-1 text-left ring-1 transition-transform duration-400 ease-fluid hover:scale-[1.02] active:scale-[0.98] "
            + (Overlay.Kind == kind ? "bg-lift ring-line-strong" : "bg-wash ring-line-soft"));
        builder.OpenElement(38, "span");
        builder.AddAttribute(39, "class", "block rounded-card bg-[#0a0a0e]/80 px-4 py-3.5 shadow-core");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "flex items-center justify-between");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "font-mono text-heading font-normal leading-none " + (Overlay.Kind == kind ? "text-ink" : "text-mist"));
        builder.AddContent(44, value);
        builder.CloseElement();
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "h-2 w-2 rounded-full transition-opacity duration-400 ease-fluid "
            + (Overlay.Kind == kind ? "opacity-100" : "opacity-40 group-hover:opacity-80"));
        // The colour dot doubles as a glow through box-shadow, matching the colour the overlay
        // uses on the graph.
        builder.AddAttribute(48, "style", "background: " + colour + "; box-shadow: 0 0 10px " + colour);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(50, "span");
        builder.AddAttribute(51, "class", "mt-2.5 block text-label text-haze");
        builder.AddContent(52, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Section label with an optional right-aligned count; omitting count leaves out the span
    /// entirely.
    /// </summary>
    private RenderFragment Heading(string title, string? count = null) => builder =>
    {
        builder.OpenElement(53, "p");
        builder.AddAttribute(54, "class", "flex items-center justify-between text-label text-haze");
        builder.AddContent(55, title);
        if (count is not null)
        {
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "font-mono tracking-normal");
            builder.AddContent(58, count);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Empty-state paragraph used when a section has nothing to list.
    /// </summary>
    private RenderFragment Empty(string text) => builder =>
    {
        builder.OpenElement(59, "p");
        builder.AddAttribute(60, "class", "mt-3 text-small leading-relaxed text-mist");
        builder.AddContent(61, text);
        builder.CloseElement();
    };

    private RenderFragment Cycles => builder =>
    {
        // The heading count covers every cycle, even those past ListLimit that are not drawn.
        builder.AddContent(62, Heading("Things that depend on each other", Report.Cycles.Count.ToString()));
        if (Report.Cycles.Count == 0)
        {
            builder.AddContent(63, Empty("No dependency cycles between types or between namespaces."));
        }

        foreach (var cycle in Report.Cycles.Take(ListLimit))
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "mt-3 rounded-card bg-wash p-3 ring-1 ring-line-soft");
            builder.OpenElement(66, "p");
            builder.AddAttribute(67, "class", "flex items-center gap-2 px-1 text-caption text-mist");
            builder.AddMarkupContent(68, "<span class=\"h-1.5 w-1.5 animate-twinkle rounded-full bg-[#fb5a74]\"></span>");
            // A cycle is either among types or among namespaces; its member count sits next to the
            // level label.
            builder.AddContent(69, cycle.Level == CycleLevel.Type ? "Types" : "Namespaces");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "font-mono text-haze");
            builder.AddContent(73, cycle.Members.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "mt-2 flex flex-wrap gap-1.5");
            // At most 24 member chips per cycle; example: a 30-member cycle shows 24 chips and
            // then "and 6 more".
            foreach (var member in cycle.Members.Take(24))
            {
                builder.OpenElement(77, "button");
                builder.AddAttribute(78, "type", "button");
                // foreach gives each iteration its own member, so every chip's handler navigates
                // to its own id.
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(member)));
                builder.AddAttribute(80, "title", NameOf(member));
                builder.AddAttribute(81, "class", "max-w-full truncate rounded-full bg-glass px-2.5 py-1 text-caption text-mist ring-1 ring-line-soft transition-colors duration-200 ease-fluid hover:bg-select hover:text-ink");
                builder.AddContent(82, NameOf(member));
                builder.CloseElement();
            }
            if (cycle.Members.Count > 24)
            {
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "class", "px-2 py-1 text-caption text-haze");
                builder.AddContent(85, "and ");
                builder.AddContent(86, cycle.Members.Count - 24);
                builder.AddContent(87, " more");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        // Cycles beyond the 60 drawn are only counted, not listed.
        if (Report.Cycles.Count > ListLimit)
        {
            builder.AddMarkupContent(74, $"<p class=\"px-3 pt-1 text-caption text-haze\">and {Report.Cycles.Count - ListLimit} more</p>");
        }
    };

    private RenderFragment RuleFindings => builder =>
    {
        // Heading count is all violations; the groups below split them by the rule they break.
        builder.AddContent(88, Heading("Broken rules", Report.Violations.Count.ToString()));
        if (Report.Violations.Count == 0)
        {
            builder.AddContent(89, Empty("Nothing breaks the rules below."));
        }

        // Grouping uses the rules' own equality, so each rule gets one card with its total count,
        // and at most ListLimit source → target rows.
        foreach (var group in Report.Violations.GroupBy(v => v.Rule))
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "mt-3 rounded-card bg-wash p-3 ring-1 ring-line-soft");
            builder.OpenElement(92, "p");
            builder.AddAttribute(93, "class", "flex items-center gap-2 px-1 text-caption text-ink");
            builder.AddMarkupContent(94, "<span class=\"h-1.5 w-1.5 rounded-full bg-[#fbbf24]\"></span>");
            builder.OpenElement(95, "span");
            builder.AddAttribute(96, "class", "truncate");
            builder.AddAttribute(97, "title", group.Key.From);
            builder.AddContent(98, group.Key.From);
            builder.CloseElement();
            builder.AddMarkupContent(100, "<span class=\"text-haze\">must not use</span>");
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "truncate");
            builder.AddAttribute(103, "title", group.Key.To);
            builder.AddContent(104, group.Key.To);
            builder.CloseElement();
            builder.OpenElement(106, "span");
            builder.AddAttribute(107, "class", "ml-auto font-mono text-haze");
            builder.AddContent(108, group.Count());
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(110, "ul");
            builder.AddAttribute(111, "class", "mt-1.5");
            foreach (var violation in group.Take(ListLimit))
            {
                builder.OpenElement(112, "li");
                builder.OpenElement(113, "button");
                builder.AddAttribute(114, "type", "button");
                // Clicking a violation navigates to its source, the side that does the forbidden
                // using; the title shows both ends.
                builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(violation.SourceId)));
                builder.AddAttribute(116, "class", Row);
                builder.AddAttribute(117, "title", NameOf(violation.SourceId) + " → " + NameOf(violation.TargetId));
                builder.OpenElement(118, "span");
                builder.AddAttribute(119, "class", "min-w-0 flex-1 truncate");
                builder.AddContent(120, NameOf(violation.SourceId));
                builder.CloseElement();
                builder.OpenComponent<Icon>(122);
                builder.AddComponentParameter(123, "Name", "chevron-right");
                builder.AddComponentParameter(124, "Size", 11);
                builder.AddComponentParameter(125, "Class", "shrink-0 text-haze");
                builder.CloseComponent();
                builder.OpenElement(127, "span");
                builder.AddAttribute(128, "class", "min-w-0 flex-1 truncate");
                builder.AddContent(129, NameOf(violation.TargetId));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            // group.Count() re-counts the grouping each time it is called here; the overflow line
            // shows how many rows past ListLimit were left out.
            if (group.Count() > ListLimit)
            {
                builder.OpenElement(130, "p");
                builder.AddAttribute(131, "class", "px-3 pt-1 text-caption text-haze");
                builder.AddContent(132, "and ");
                builder.AddContent(133, group.Count() - ListLimit);
                builder.AddContent(134, " more");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(135, "div");
        builder.AddAttribute(136, "class", "mt-6 flex items-center justify-between");
        builder.AddContent(137, Heading("Rules"));
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "flex gap-1.5");
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "type", "button");
        // Only toggles local edit mode; nothing is committed here, since edits already commit as
        // each input changes.
        builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editing = !_editing; }));
        builder.AddAttribute(144, "class", "rounded-full px-3 py-1 text-caption font-medium ring-1 transition-colors duration-200 ease-fluid "
            + (_editing ? "bg-select text-ink ring-line-strong" : "bg-glass text-mist ring-line hover:text-ink"));
        builder.AddContent(145, _editing ? "Done" : "Edit");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Both sides take either a layer name or a name pattern matching projects, namespaces or
        // packages; the list is only a shortcut, so free text is always accepted.
        builder.OpenElement(146, "datalist");
        builder.AddAttribute(147, "id", "rule-selectors");
        // Suggestions are the known layer names followed by the graph's project names; both rule
        // inputs point at this one datalist by its id.
        foreach (var layer in ArchitectureRules.Layers)
        {
            builder.OpenElement(148, "option");
            builder.AddAttribute(149, "value", layer);
            builder.CloseElement();
        }
        foreach (var project in Graph.Projects)
        {
            builder.OpenElement(150, "option");
            builder.AddAttribute(151, "value", project);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(152, "ul");
        builder.AddAttribute(153, "class", "mt-3 space-y-1.5");
        for (var index = 0; index < _draft.Count; index++)
        {
            // The for-loop index is shared across iterations, so each row's handlers capture this
            // copy; without it every handler would see the final index and edit or remove the
            // wrong row.
            var captured = index;
            var rule = _draft[index];
            // A rule the report lists as unmatched has a side that matches nothing in the
            // codebase; it is dimmed and tagged "no match" in read mode.
            var inert = Report.UnmatchedRules.Contains(rule);
            builder.OpenElement(154, "li");
            if (_editing)
            {
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "class", "flex items-center gap-1.5");

                builder.OpenElement(157, "input");
                builder.AddAttribute(158, "type", "text");
                builder.AddAttribute(159, "value", rule.From);
                builder.AddAttribute(160, "list", "rule-selectors");
                builder.AddAttribute(161, "placeholder", "Layer or pattern");
                builder.AddAttribute(162, "spellcheck", "false");
                builder.AddAttribute(163, "aria-label", "From");
                // onchange fires when the browser commits the input value, not on each keystroke,
                // so Edit runs once per finished change of the From side.
                builder.AddAttribute(164, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Edit(captured, e.Value?.ToString(), null)));
                builder.AddAttribute(165, "class", Input);
                builder.CloseElement();

                builder.AddMarkupContent(167, "<span class=\"shrink-0 text-micro text-haze\">↛</span>");

                builder.OpenElement(168, "input");
                builder.AddAttribute(169, "type", "text");
                builder.AddAttribute(170, "value", rule.To);
                builder.AddAttribute(171, "list", "rule-selectors");
                builder.AddAttribute(172, "placeholder", "Layer or pattern");
                builder.AddAttribute(173, "spellcheck", "false");
                builder.AddAttribute(174, "aria-label", "To");
                // Same as the From input but for the To side, passing null for From so it is kept.
                builder.AddAttribute(175, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Edit(captured, null, e.Value?.ToString())));
                builder.AddAttribute(176, "class", Input);
                builder.CloseElement();

                builder.OpenElement(178, "button");
                builder.AddAttribute(179, "type", "button");
                // Removes by captured index and commits the remaining rules immediately.
                builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(captured)));
                builder.AddAttribute(181, "aria-label", "Remove rule");
                builder.AddAttribute(182, "title", "Remove rule");
                builder.AddAttribute(183, "class", "hit flex h-7 w-7 shrink-0 items-center justify-center rounded-full bg-glass text-mist transition-transform duration-400 ease-fluid hover:scale-110 hover:text-ink active:scale-95");
                builder.OpenComponent<Icon>(184);
                builder.AddComponentParameter(185, "Name", "close");
                builder.AddComponentParameter(186, "Size", 11);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(187, "p");
                builder.AddAttribute(188, "class", "flex items-center gap-2 px-1 text-small " + (inert ? "text-haze" : "text-mist"));
                // A null title leaves the attribute off, so only inert rules get the explanatory
                // tooltip.
                builder.AddAttribute(189, "title", inert ? "One side of this rule matches nothing in this codebase." : null);
                builder.OpenElement(190, "span");
                builder.AddAttribute(191, "class", "truncate");
                builder.AddAttribute(192, "title", rule.From);
                builder.AddContent(193, rule.From);
                builder.CloseElement();
                builder.AddMarkupContent(195, "<span class=\"shrink-0 text-caption text-haze\">must not use</span>");
                builder.OpenElement(196, "span");
                builder.AddAttribute(197, "class", "truncate");
                builder.AddAttribute(198, "title", rule.To);
                builder.AddContent(199, rule.To);
                builder.CloseElement();
                if (inert)
                {
                    builder.AddMarkupContent(200, "<span class=\"ml-auto shrink-0 text-label text-haze\">no match</span>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_editing)
        {
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "mt-3 flex flex-wrap gap-2");

            builder.OpenElement(203, "button");
            builder.AddAttribute(204, "type", "button");
            // Add mutates the draft directly; the event callback re-renders the panel so the new
            // blank row appears.
            builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            builder.AddAttribute(206, "class", "group inline-flex items-center gap-3 rounded-full bg-ink py-1 pl-4 pr-1 text-small font-medium text-void transition-transform duration-400 ease-fluid hover:scale-[1.02] active:scale-[0.98]");
            builder.AddContent(207, "Add rule");
            builder.OpenElement(208, "span");
            builder.AddAttribute(209, "class", "flex h-6 w-6 items-center justify-center rounded-full bg-black/10 transition-transform duration-400 ease-fluid group-hover:rotate-90");
            builder.OpenComponent<Icon>(210);
            builder.AddComponentParameter(211, "Name", "plus");
            builder.AddComponentParameter(212, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(214, "button");
            builder.AddAttribute(215, "type", "button");
            // Resetting is left to the parent, which is expected to pass back a new Rules list;
            // the draft is only replaced if that list is a different instance.
            builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnResetRules.InvokeAsync()));
            builder.AddAttribute(217, "class", "rounded-full bg-glass px-4 py-1.5 text-small font-medium text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.03] active:scale-[0.98]");
            builder.AddContent(218, "Reset to defaults");
            builder.CloseElement();

            builder.CloseElement();
            // Describes the selectors Commit accepts; the layer names listed here are text,
            // separate from ArchitectureRules.Layers used for the suggestions.
            builder.AddMarkupContent(220,
                "<p class=\"mt-3 text-caption leading-relaxed text-haze\">" +
                "Each side is a layer (Domain, Application, Infrastructure, Presentation, Tests, Other) or a name pattern " +
                "such as <span class=\"font-mono\">*.Persistence</span>, matched against projects, namespaces and packages." +
                "</p>");
        }
    };

    private RenderFragment Hotspots
    {
        get
        {
            return builder =>
            {
                builder.AddContent(221, Heading("Measure"));
                builder.OpenElement(222, "div");
                builder.AddAttribute(223, "class", "mt-3 flex flex-wrap gap-1.5");
                // The measure buttons form a radiogroup; the Metric in the overlay request drives
                // aria-checked.
                builder.AddAttribute(224, "role", "radiogroup");
                builder.AddAttribute(225, "aria-label", "Hotspot measure");
                foreach (var (metric, label, _) in Metrics)
                {
                    builder.OpenElement(226, "button");
                    builder.AddAttribute(227, "type", "button");
                    builder.AddAttribute(228, "role", "radio");
                    builder.AddAttribute(229, "aria-checked", Overlay.Metric == metric ? "true" : "false");
                    // Changing the measure keeps Kind, so the Hotspots overlay stays active and
                    // only its colouring basis changes.
                    builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOverlay.InvokeAsync(Overlay with { Metric = metric })));
                    builder.AddAttribute(231, "class", "rounded-full px-3 py-1.5 text-small ring-1 transition-colors duration-200 ease-fluid "
                        + (Overlay.Metric == metric ? "bg-select text-ink ring-line-strong" : "bg-transparent text-mist ring-line-soft hover:text-ink"));
                    builder.AddContent(232, label);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Static legend for the low-to-high colour scale the hotspot overlay uses on the
                // graph.
                builder.AddMarkupContent(233, "<div class=\"mt-4 h-1.5 rounded-full\" style=\"background: linear-gradient(90deg, rgb(49,70,140), rgb(56,189,248), rgb(163,230,53), rgb(250,204,21), rgb(249,115,22), rgb(239,68,68))\"></div>");
                builder.AddMarkupContent(234, "<p class=\"mt-1.5 flex justify-between font-mono text-micro text-haze\"><span>low</span><span>high</span></p>");

                // Ranks only nodes in the current slice, so the list follows view, filter and
                // drill-down. Nodes with no metrics entry count as 0, and values of 0 or less are
                // dropped. Ties are broken by ordinal name so the order is stable. The top 12 are
                // kept.
                var ranking = Slice.Nodes
                    .Select(n => (Node: n, Value: Report.Metrics.TryGetValue(n.Id, out var m) ? m[Overlay.Metric] : 0))
                    .Where(r => r.Value > 0)
                    .OrderByDescending(r => r.Value)
                    .ThenBy(r => r.Node.Name, StringComparer.Ordinal)
                    .Take(12)
                    .ToList();

                builder.OpenElement(235, "div");
                builder.AddAttribute(236, "class", "mt-5");
                builder.AddContent(237, Heading("Highest in this view"));
                builder.CloseElement();
                // An empty ranking shows the hint, then still emits an empty list element below.
                if (ranking.Count == 0)
                {
                    builder.AddContent(238, Empty("Nothing in this view has a value for this measure."));
                }

                builder.OpenElement(239, "ul");
                builder.AddAttribute(240, "class", "mt-2");
                foreach (var (node, value) in ranking)
                {
                    builder.OpenElement(241, "li");
                    builder.OpenElement(242, "button");
                    builder.AddAttribute(243, "type", "button");
                    // Ranked nodes already come from the slice, so they navigate directly without
                    // going through Resolve.
                    builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(node)));
                    builder.AddAttribute(245, "class", Row);
                    builder.AddAttribute(246, "title", node.Name);
                    builder.OpenElement(247, "span");
                    builder.AddAttribute(248, "class", "min-w-0 flex-1 truncate");
                    builder.AddAttribute(249, "title", node.Name);
                    builder.AddContent(250, node.Name);
                    builder.CloseElement();
                    builder.OpenElement(252, "span");
                    builder.AddAttribute(253, "class", "h-1 w-14 shrink-0 overflow-hidden rounded-full bg-glass");
                    builder.OpenElement(254, "span");
                    builder.AddAttribute(255, "class", "block h-full origin-left rounded-full bg-[#f97316] transition-transform duration-400 ease-fluid");
                    // Bar length is relative to the top entry, which is the largest and always
                    // above 0 after the filter, so the division is safe. Example: values 40 and 10
                    // give scaleX(1) and scaleX(0.25). Invariant culture keeps a dot as the
                    // decimal separator, which CSS requires.
                    builder.AddAttribute(256, "style", "transform: scaleX(" + (value / (double)ranking[0].Value).ToString("0.###", CultureInfo.InvariantCulture) + ")");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(258, "span");
                    builder.AddAttribute(259, "class", "w-9 shrink-0 text-right font-mono text-caption text-haze");
                    builder.AddContent(260, value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            };
        }
    }

    private RenderFragment DeadCode
    {
        get
        {
            return builder =>
            {
                // Applies the same confidence filter as DeadCount and also drops ids missing from
                // the graph index, which guarantees the _nodes lookup in the loop below succeeds.
                var candidates = Report.DeadCode
                    .Where(c => (Overlay.IncludePublic || c.Confidence == DeadCodeConfidence.Private) && _nodes.ContainsKey(c.Id))
                    .ToList();

                builder.AddContent(261, Heading("Nothing refers to these", candidates.Count.ToString()));
                builder.OpenElement(262, "button");
                builder.AddAttribute(263, "type", "button");
                builder.AddAttribute(264, "role", "switch");
                builder.AddAttribute(265, "aria-checked", Overlay.IncludePublic ? "true" : "false");
                // Flips only IncludePublic and keeps the dead-code overlay active, so the graph
                // and list refresh from the new request.
                builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOverlay.InvokeAsync(Overlay with { IncludePublic = !Overlay.IncludePublic })));
                builder.AddAttribute(267, "class", "mt-3 flex items-center gap-3 rounded-full py-1.5 pl-1.5 pr-4 text-small font-medium ring-1 transition-colors duration-200 ease-fluid "
                    + (Overlay.IncludePublic ? "bg-accent/15 text-ink ring-accent/40" : "bg-glass text-mist ring-line hover:text-ink"));
                builder.OpenElement(268, "span");
                builder.AddAttribute(269, "class", "flex h-5 w-9 items-center rounded-full p-0.5 transition-colors duration-200 ease-fluid "
                    + (Overlay.IncludePublic ? "bg-nebula" : "bg-bright"));
                builder.OpenElement(270, "span");
                builder.AddAttribute(271, "class", "h-4 w-4 rounded-full bg-white transition-transform duration-400 ease-fluid "
                    + (Overlay.IncludePublic ? "translate-x-4" : ""));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddContent(272, "Include public symbols");
                builder.CloseElement();

                if (candidates.Count == 0)
                {
                    // The empty message depends on the switch: with public symbols excluded, it
                    // only claims non-public code is referenced.
                    builder.AddContent(273, Empty(Overlay.IncludePublic ? "Everything is referred to by something." : "Every non-public type and member is referred to by something."));
                }

                builder.OpenElement(274, "ul");
                builder.AddAttribute(275, "class", "mt-3");
                foreach (var candidate in candidates.Take(ListLimit))
                {
                    // Cannot miss: candidates were filtered to ids present in _nodes.
                    var node = _nodes[candidate.Id];
                    builder.OpenElement(276, "li");
                    builder.OpenElement(277, "button");
                    builder.AddAttribute(278, "type", "button");
                    builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(node)));
                    builder.AddAttribute(280, "class", Row);
                    builder.AddAttribute(281, "title", node.Name);
                    builder.OpenComponent<KindGlyph>(282);
                    builder.AddComponentParameter(283, "Kind", node.Kind);
                    builder.AddComponentParameter(284, "Size", 11);
                    // Private candidates get the bright glyph and public ones a muted grey,
                    // matching the dead-code tile colour for the more confident case.
                    builder.AddComponentParameter(285, "Color", candidate.Confidence == DeadCodeConfidence.Private ? "#e6e9f2" : "#7d8496");
                    builder.CloseComponent();
                    builder.OpenElement(287, "span");
                    builder.AddAttribute(288, "class", "min-w-0 flex-1 truncate");
                    builder.AddAttribute(289, "title", node.Name);
                    builder.AddContent(290, node.Name);
                    builder.CloseElement();
                    builder.OpenElement(292, "span");
                    builder.AddAttribute(293, "class", "shrink-0 text-label text-haze");
                    // Private candidates are labelled with their node kind; public ones just say
                    // "public".
                    builder.AddContent(294, candidate.Confidence == DeadCodeConfidence.Private ? node.Kind.ToString() : "public");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Counts the filtered candidates beyond the ListLimit shown, not the raw report.
                if (candidates.Count > ListLimit)
                {
                    builder.OpenElement(295, "p");
                    builder.AddAttribute(296, "class", "px-3 pt-1 text-caption text-haze");
                    builder.AddContent(297, "and ");
                    builder.AddContent(298, candidates.Count - ListLimit);
                    builder.AddContent(299, " more");
                    builder.CloseElement();
                }

                // Closing caveat that the list comes from static references only, so uses through
                // reflection or scanning do not show up.
                builder.AddMarkupContent(300, "<p class=\"mt-4 text-caption leading-relaxed text-haze\">Candidates, not verdicts: reflection, serialisation and container scanning are invisible to a static map.</p>");
            };
        }
    }
}
