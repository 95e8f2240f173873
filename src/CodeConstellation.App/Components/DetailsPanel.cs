/*
 * Renders the side panel for one selected graph node in Blazor: its name and chips, signature,
 * summary, facts, metrics, findings, action buttons, editor choice, a short source preview and its
 * incoming and outgoing relations. OnInitializedAsync fills the private fields once, partly from
 * the injected IMediator. The render methods then read those fields together with the Node, Graph
 * and Report parameters. Blazor renders after the first incomplete await, so the editor and
 * preview sections show spinners until their queries return. The buttons perform no action
 * themselves: each raises one of the EventCallback parameters, and the parent decides what
 * happens.
 */
namespace CodeConstellation.App.Components;

#region Imports

using CodeConstellation.App.Components.Shared;
using CodeConstellation.App.Features.Editors;
using CodeConstellation.App.Features.Endpoints;
using CodeConstellation.App.Features.Views;
using CodeConstellation.Core.Editors;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Insights;
using CodeConstellation.Core.Source;
using CodeConstellation.Core.Views;
using MediatR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

#endregion

/// <summary>The panel that opens when a node is selected.</summary>
public class DetailsPanel : ComponentBase
{
    /// <summary>
    /// Caps the source preview. It sets the last line requested, decides whether the truncation
    /// note is shown, and supplies the number printed in that note.
    /// </summary>
    private const int PreviewLines = 60;
    /// <summary>
    /// Shared Tailwind class strings. Chip styles the header chips. Primary and PrimaryIcon style
    /// PrimaryButton and its round icon. Secondary styles SecondaryButton.
    /// </summary>
    private const string Chip = "rounded-full bg-glass px-3 py-1 text-label text-mist ring-1 ring-line";
    private const string Primary = "group inline-flex items-center gap-4 rounded-full bg-ink py-1 pl-5 pr-1 text-body leading-normal font-medium text-void transition-transform duration-400 ease-fluid hover:scale-[1.02] active:scale-[0.98]";
    private const string PrimaryIcon = "flex h-8 w-8 items-center justify-center rounded-full bg-black/10 transition-transform duration-400 ease-fluid group-hover:translate-x-0.5 group-hover:scale-105";
    private const string Secondary = "rounded-full bg-glass px-4 py-2 text-small font-medium text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.03] hover:bg-select active:scale-[0.98]";

    /// <summary>
    /// The selected node. Every derived field, title and section is computed from it.
    /// </summary>
    [Parameter, EditorRequired] public GraphNode Node { get; set; } = null!;
    [Parameter, EditorRequired] public CodeGraph Graph { get; set; } = null!;
    [Parameter, EditorRequired] public GraphSlice Slice { get; set; } = null!;
    /// <summary>
    /// Defaults to InsightReport.Empty, so Metrics and Findings can read Metrics, Cycles,
    /// Violations and DeadCode without a null check.
    /// </summary>
    [Parameter] public InsightReport Report { get; set; } = InsightReport.Empty;
    /// <summary>
    /// Passed only to the KindGlyph in the header.
    /// </summary>
    [Parameter] public string Color { get; set; } = "#9a9aaa";
    /// <summary>
    /// Relation rows raise OnNavigate with the related node. The action and editor buttons raise
    /// their callbacks with Node itself. OnClose carries no argument.
    /// </summary>
    [Parameter] public EventCallback<GraphNode> OnNavigate { get; set; }
    [Parameter] public EventCallback<GraphNode> OnDrill { get; set; }
    [Parameter] public EventCallback<GraphNode> OnOpen { get; set; }
    [Parameter] public EventCallback<GraphNode> OnFocus { get; set; }
    [Parameter] public EventCallback<GraphNode> OnPathFrom { get; set; }
    [Parameter] public EventCallback<GraphNode> OnCallGraph { get; set; }
    [Parameter] public EventCallback<GraphNode> OnExplain { get; set; }
    [Parameter] public EventCallback<GraphNode> OnShowThing { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Both relation lists are assigned before the first await in OnInitializedAsync, so even the
    /// first render already shows them.
    /// </summary>
    private List<Relation> _outgoing = [];
    private List<Relation> _incoming = [];
    /// <summary>
    /// Stays null until its query completes. RenderEditors and RenderPreview treat null as still
    /// loading.
    /// </summary>
    private EditorOptions? _editors;
    private SourcePreview? _preview;
    /// <summary>
    /// True when the node's span is longer than PreviewLines. Only the first PreviewLines lines are
    /// requested in that case.
    /// </summary>
    private bool _truncated;
    /// <summary>
    /// Set only for type nodes whose id appears in the stored catalog. It gates the "See everything
    /// that uses it" button.
    /// </summary>
    private bool _stored;

    [Inject] private IMediator Mediator { get; set; } = null!;

    /// <summary>
    /// Needs a file path, a positive line number, and a type, member or entry node. The same test
    /// gates both source queries and the editor and preview sections, so those sections never
    /// render without their queries being sent.
    /// </summary>
    private bool HasSource => Node.FilePath is not null && Node.Line > 0
        && (Node.IsType || Node.IsMember || Node.IsEntry);
    /// <summary>
    /// The kind checks come before IsMember, so an HTTP endpoint gets "Runs" even if it also counts
    /// as a member.
    /// </summary>
    private string OutgoingTitle => Node.Kind is NodeKind.Package ? "References"
        : Node.Kind is NodeKind.HttpEndpoint or NodeKind.Entrypoint ? "Runs"
        : Node.IsMember ? "Calls"
        : "Outgoing";
    /// <summary>
    /// For HTTP endpoints and entry points this falls through to "Called by" or "Incoming", unlike
    /// OutgoingTitle.
    /// </summary>
    private string IncomingTitle => Node.Kind is NodeKind.Package ? "Referenced by"
        : Node.IsMember ? "Called by"
        : "Incoming";

    /// <summary>
    /// Blazor runs this only when the component is first initialized. The relations, stored flag,
    /// editors and preview are therefore computed once per instance, and later parameter changes do
    /// not recompute them.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Namespace nodes take nodes and edges from Slice. Every other kind uses the whole Graph.
        // The lookup below is built from the same set, so an edge whose other end is outside that
        // set is dropped from the lists.
        var (nodes, edges) = Node.Kind != NodeKind.Namespace
            ? (Graph.Nodes, Graph.Edges)
            : (Slice.Nodes, Slice.Edges);
        // ToDictionary throws on a duplicate key, so node ids must be unique within the chosen
        // set.
        var byId = nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);

        // Outgoing rows come from edges leaving the node and show their targets. Incoming rows
        // come from edges arriving at it and show their sources.
        _outgoing = Relations(edges.Where(e => e.SourceId == Node.Id), e => e.TargetId, byId);
        _incoming = Relations(edges.Where(e => e.TargetId == Node.Id), e => e.SourceId, byId);

        // Only type nodes check the stored catalog. For every other kind _stored stays false and
        // its button is never drawn.
        if (Node.IsType)
        {
            // The query gets the whole graph with GraphFilter.None. Only the presence of this
            // node's id among the returned Things is used.
            var stored = await Mediator.Send(new GetStoredCatalogQuery(Graph, GraphFilter.None));
            _stored = stored.Things.Any(t => t.Id == Node.Id);
        }

        if (HasSource)
        {
            var end = Node.EndLine > 0 ? Node.EndLine : Node.Line + (Node.IsEntry ? 11 : 59);
            _truncated = end - Node.Line + 1 > PreviewLines;

            // The editor list is awaited first. The preview spinner therefore keeps showing until
            // both queries have returned.
            _editors = await Mediator.Send(new GetEditorsQuery());
            _preview = await Mediator.Send(new GetSourcePreviewQuery(Node.FilePath!, Node.Line, Math.Min(end, Node.Line + PreviewLines - 1)));
        }
    }

    /// <summary>
    /// Keeps only edges whose other end is a known node. It sorts by edge kind, then direct edges
    /// before inferred ones (false sorts before true), then by name using ordinal order. Several
    /// edges to the same node stay as separate rows. Each row carries the maps' name for its kind.
    /// </summary>
    private List<Relation> Relations(IEnumerable<GraphEdge> edges, Func<GraphEdge, string> other, Dictionary<string, GraphNode> byId) =>
        edges.Where(e => byId.ContainsKey(other(e)))
            .Select(e => new Relation(byId[other(e)], GraphProjector.Display(e, Graph), e.Weight, e.Inferred))
            .OrderBy(r => r.Kind).ThenBy(r => r.Inferred).ThenBy(r => r.Node.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>The metadata chips shown under the title.</summary>
    private IEnumerable<string> Chips()
    {
        // Chips appear in this order: kind, accessibility when non-empty, each set role, layer,
        // then the async, test and generated markers.
        yield return Node.Kind.ToString();
        if (Node.Accessibility.Length > 0) yield return Node.Accessibility;
        // None is skipped because HasFlag with a zero flag always returns true. Without the
        // filter, a "None" chip would appear on every node.
        foreach (var role in Enum.GetValues<NodeRoles>()
            .Where(r => r != NodeRoles.None && Node.Roles.HasFlag(r)))
            yield return role.ToString();
        if (Node.Layer is not null) yield return Node.Layer!;
        if (Node.IsAsync) yield return "Async";
        if (Node.IsTest) yield return "Test";
        if (Node.IsGenerated) yield return "Generated";
    }

    /// <summary>The per-node measurements.</summary>
    private (string Label, int Value, string Hint)[] Metrics()
    {
        // Packages, HTTP endpoints and entry points get no metrics, and neither does a node with
        // no entry in Report.Metrics. The empty array makes RenderMetrics draw nothing.
        if (Node.Kind is NodeKind.Package or NodeKind.HttpEndpoint or NodeKind.Entrypoint
            || !Report.Metrics.TryGetValue(Node.Id, out var metrics))
            return [];

        // Only the hints for non-member nodes use this word. For example, a type's "Used by" hint
        // reads "Distinct types elsewhere that depend on it".
        var kind = Node.IsMember ? "members" : "types";
        return
        [
            ("Lines", metrics.Lines, "Lines of code"),
            ("Used by", metrics.FanIn, Node.IsMember ? "Distinct members that call it" : $"Distinct {kind} elsewhere that depend on it"),
            ("Uses", metrics.FanOut, Node.IsMember ? "Distinct members it calls" : $"Distinct {kind} elsewhere it depends on"),
            ("Complexity", metrics.Complexity, "Cyclomatic complexity" + (Node.IsMember ? "" : ", summed over members")),
        ];
    }

    /// <summary>Cycles, rule violations and dead-code flags this node is part of.</summary>
    private IEnumerable<(string Colour, string Text)> Findings()
    {
        // One red finding per cycle that contains this node. A node in three cycles gets three
        // lines.
        foreach (var cycle in Report.Cycles.Where(c => c.Members.Contains(Node.Id)))
        {
            // The node itself is left out of the names. NodeName falls back to the id, minus a
            // leading "N:", when the graph has no such node. A six-member cycle yields five names,
            // shown as "with A, B, C and 2 more."
            var names = cycle.Members.Where(m => m != Node.Id).Select(NodeName).ToList();
            yield return ("#fb5a74",
                names.Count <= 3 ? $"In a dependency cycle with {string.Join(", ", names)}."
                : $"In a dependency cycle with {string.Join(", ", names.Take(3))} and {names.Count - 3} more.");
        }

        // Only violations where this node is the source count. Grouping by rule gives one amber
        // line per rule, however many edges break it.
        foreach (var group in Report.Violations.Where(v => v.SourceId == Node.Id).GroupBy(v => v.Rule))
        {
            // Distinct works on names. Two targets with the same name but different ids are listed
            // once, and the "more" count uses the reduced list.
            var targets = group.Select(v => NodeName(v.TargetId)).Distinct().ToList();
            yield return ("#fbbf24",
                $"Breaks “{group.Key.From} must not use {group.Key.To}” by using "
                + (targets.Count <= 3 ? string.Join(", ", targets) : $"{string.Join(", ", targets.Take(3))} and {targets.Count - 3} more") + ".");
        }

        // Only the first dead-code entry for this id is used. Any confidence other than Certain
        // gets the softer wording.
        var dead = Report.DeadCode.FirstOrDefault(c => c.Id == Node.Id);
        if (dead is not null)
            yield return ("#e6e9f2", dead.Confidence == DeadCodeConfidence.Certain
                ? "Dead-code candidate: nothing in this codebase refers to it."
                : "Nothing in this codebase refers to it, but it is public or a type a framework could find by convention.");
    }

    /// <summary>The name a node id refers to, whether or not the graph still knows the node.</summary>
    private string NodeName(string id) =>
        Graph.Nodes.FirstOrDefault(n => n.Id == id)?.Name
        ?? (id.StartsWith("N:", StringComparison.Ordinal) ? id[2..] : id);

    /// <summary>
    /// Yields label, value and mono triples for the facts list. Mono switches the value to a
    /// wrapped monospace style. Which rows appear depends only on the node kind.
    /// </summary>
    private IEnumerable<(string Label, string Value, bool Mono)> Facts()
    {
        // GetDirectoryName gives null for a root or missing path, and Relative then shows the full
        // path unchanged.
        var solutionDirectory = Path.GetDirectoryName(Graph.SolutionPath);

        // Paths become relative to the directory that holds the solution file.
        string Relative(string path) =>
            solutionDirectory is null ? path : Path.GetRelativePath(solutionDirectory, path);

        // Where the file lives, shown relative to the solution.
        var source = Node.FilePath is null ? "Unknown" : $"{Relative(Node.FilePath)}:{Node.Line}";

        // Every branch below yields at least one row. Packages show only a version.
        switch (Node.Kind)
        {
            case NodeKind.Project:
                if (Node.TargetFramework is not null) yield return ("Framework", Node.TargetFramework, true);
                if (Node.FilePath is not null) yield return ("File", Relative(Node.FilePath), true);
                // Types are counted by comparing each type node's Project string with this
                // project's Name. This recounts the whole graph on every render.
                yield return ("Types", Graph.Nodes.Count(n => n.IsType && n.Project == Node.Name).ToString(), false);
                break;
            case NodeKind.Package:
                yield return ("Version", Node.Version ?? "Unknown", true);
                break;
            case NodeKind.Namespace:
                yield return ("Project", Node.Project, false);
                // Namespaces use the stored TypeCount instead of counting graph nodes.
                yield return ("Types", Node.TypeCount.ToString(), false);
                break;
            case NodeKind.Entrypoint:
                // With a Start value, this shows the text from StartWords.Describe, passed through
                // PlainLanguage.Sentence. Without one, it shows a fixed placeholder.
                yield return ("Starts", Node.Start is { } start
                    ? PlainLanguage.Sentence(StartWords.Describe(start, Graph).Text)
                    : "Not worked out", false);
                yield return ("Project", Node.Project, false);
                yield return ("Source", source, true);
                break;
            case NodeKind.HttpEndpoint:
                // A missing verb or route shows as an empty value rather than dropping the row.
                yield return ("Verb", Node.HttpVerb ?? "", true);
                yield return ("Route", Node.Route ?? "", true);
                yield return ("Project", Node.Project, false);
                yield return ("Source", source, true);
                break;
            default:
                // Covers types, members and any other kind not listed above. The "Type" row
                // appears only when ContainerId resolves to a node in the graph.
                var container = Node.ContainerId is not null
                    ? Graph.Nodes.FirstOrDefault(n => n.Id == Node.ContainerId)
                    : null;
                if (container is not null) yield return ("Type", container.Name, false);
                // An empty namespace string is shown as "(global)".
                yield return ("Namespace", Node.Namespace.Length == 0 ? "(global)" : Node.Namespace, false);
                yield return ("Project", Node.Project, false);
                yield return ("Source", source, true);
                break;
        }
    }

    /// <summary>
    /// Saves the choice, then queries again so Selected and the highlighted toggle come from the
    /// stored setting. Because the click callback is created with this component as receiver,
    /// Blazor re-renders once the task finishes.
    /// </summary>
    private async Task ChooseEditor(EditorKind kind)
    {
        await Mediator.Send(new SetEditorCommand(kind));
        _editors = await Mediator.Send(new GetEditorsQuery());
    }

    /// <summary>The colour a token of this kind is drawn in.</summary>
    private static string TokenClass(SourceTokenKind kind) => kind switch
    {
        SourceTokenKind.Keyword => "text-accent",
        SourceTokenKind.Type => "text-sky-300",
        SourceTokenKind.String => "text-aurora",
        SourceTokenKind.Number => "text-amber-300",
        SourceTokenKind.Comment => "italic text-haze",
        _ => "text-[#c9c9d6]",
    };

    /// <summary>
    /// Renames six edge kinds for the relation rows. Any other kind shows its enum name. Inferred
    /// rows never use this label; they read "may reach".
    /// </summary>
    private static string KindLabel(EdgeKind kind) => kind switch
    {
        EdgeKind.ProjectReference => "Project",
        EdgeKind.PackageReference => "Package",
        EdgeKind.InjectedInto => "Injected",
        EdgeKind.RegisteredAs => "Registered",
        EdgeKind.HandledBy => "Handles",
        EdgeKind.PublishedTo => "Publishes",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Wraps the content in a fixed aside and a Bezel. RenderContent is passed as the Bezel's
    /// ChildContent, so it has its own sequence numbers starting at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "fixed bottom-6 right-6 top-[var(--panel-top,7.5rem)] z-20 flex w-[24rem] animate-panel-right flex-col justify-start");
        builder.OpenComponent<Bezel>(2);
        builder.AddComponentParameter(3, "Class", "flex max-h-full min-h-0 flex-col backdrop-blur-2xl");
        builder.AddComponentParameter(4, "InnerClass", "scroll-thin min-h-0 overflow-y-auto p-6");
        // The cast is needed because AddComponentParameter takes an object, and a method group has
        // no type until it is converted to a delegate.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // Each helper is wrapped in a region so it can number its frames from 0 without clashing.
        // The conditional regions 5 and 6 also keep fixed numbers for diffing.
        builder.OpenRegion(0);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenRegion(1);
        RenderDescription(builder);
        builder.CloseRegion();

        builder.OpenRegion(2);
        RenderMetrics(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderFindings(builder);
        builder.CloseRegion();

        builder.OpenRegion(4);
        RenderActions(builder);
        builder.CloseRegion();

        // This is the same test that sent the editor and preview queries, so these sections appear
        // only for nodes that had them loaded.
        if (HasSource)
        {
            builder.OpenRegion(5);
            RenderEditors(builder);
            builder.CloseRegion();

            builder.OpenRegion(6);
            RenderPreview(builder);
            builder.CloseRegion();
        }

        // Both relation lists are always drawn, even when empty. RelationList returns fragments,
        // which are added here as content.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mt-5 space-y-5 border-t border-line-soft pt-5");
        builder.AddContent(9, RelationList(OutgoingTitle, _outgoing));
        builder.AddContent(10, RelationList(IncomingTitle, _incoming));
        builder.CloseElement();
    }

    /// <summary>
    /// The row holds three parts: the kind glyph, then the name with its chips, then the close
    /// button.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-start gap-4");

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "mt-1.5");
        builder.OpenComponent<KindGlyph>(4);
        builder.AddComponentParameter(5, "Kind", Node.Kind);
        builder.AddComponentParameter(6, "Color", Color);
        builder.AddComponentParameter(7, "Size", 16);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "min-w-0 flex-1");
        builder.OpenElement(10, "h2");
        builder.AddAttribute(11, "class", "selectable break-words text-heading");
        builder.AddContent(12, Node.Name);
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "mt-3 flex flex-wrap gap-2");
        // Every chip reuses sequences 15 to 17 with no key, so Blazor matches chips by position
        // when it re-renders.
        foreach (var chip in Chips())
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", Chip);
            builder.AddContent(17, chip);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        // Wraps the OnClose callback so the button's onclick raises it directly.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddAttribute(21, "aria-label", "Close details");
        builder.AddAttribute(22, "class", "flex h-8 w-8 shrink-0 items-center justify-center rounded-full bg-glass text-mist transition-transform duration-400 ease-fluid hover:scale-110 hover:text-ink active:scale-95");
        builder.OpenComponent<Icon>(23);
        builder.AddComponentParameter(24, "Name", "close");
        builder.AddComponentParameter(25, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the signature and summary only when present, then the facts list from Facts.
    /// </summary>
    private void RenderDescription(RenderTreeBuilder builder)
    {
        if (Node.Signature is not null)
        {
            builder.OpenElement(0, "pre");
            builder.AddAttribute(1, "class", "selectable mt-5 whitespace-pre-wrap break-words rounded-card bg-wash px-4 py-3 font-mono text-caption leading-relaxed text-ink ring-1 ring-line-soft");
            builder.AddContent(2, Node.Signature);
            builder.CloseElement();
        }

        if (Node.Summary is not null)
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "selectable mt-4 text-body leading-relaxed text-mist");
            builder.AddContent(5, Node.Summary);
            builder.CloseElement();
        }

        builder.OpenElement(6, "dl");
        builder.AddAttribute(7, "class", "mt-5 space-y-3 border-t border-line-soft pt-5 text-small");
        foreach (var (label, value, mono) in Facts())
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "flex gap-4");
            builder.OpenElement(10, "dt");
            builder.AddAttribute(11, "class", "w-20 shrink-0 text-haze");
            builder.AddContent(12, label);
            builder.CloseElement();
            builder.OpenElement(13, "dd");
            // Mono values add break-all, so long paths and routes wrap anywhere instead of
            // overflowing the 24rem panel.
            builder.AddAttribute(14, "class", "selectable min-w-0 break-words text-mist " + (mono ? "break-all font-mono text-caption leading-relaxed" : ""));
            builder.AddContent(15, value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws a two-column grid of label and value cards. Each card's hint becomes its hover title.
    /// </summary>
    private void RenderMetrics(RenderTreeBuilder builder)
    {
        var metrics = Metrics();
        if (metrics.Length == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-5 grid grid-cols-2 gap-2");
        foreach (var (label, value, hint) in metrics)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex items-baseline justify-between gap-3 rounded-card bg-wash px-4 py-2.5 ring-1 ring-line-soft");
            builder.AddAttribute(4, "title", hint);
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "text-label text-haze");
            builder.AddContent(7, label);
            builder.CloseElement();
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "font-mono text-subhead font-normal leading-none");
            builder.AddContent(10, value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// ToList runs the Findings iterator once, so it can be tested for emptiness and then looped
    /// over.
    /// </summary>
    private void RenderFindings(RenderTreeBuilder builder)
    {
        var findings = Findings().ToList();
        if (findings.Count == 0) return;

        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "mt-4 space-y-1.5");
        foreach (var (colour, text) in findings)
        {
            builder.OpenElement(2, "li");
            builder.AddAttribute(3, "class", "flex items-start gap-3 rounded-card bg-wash px-3.5 py-2.5 text-small leading-normal text-mist ring-1 ring-line-soft");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "mt-[0.4rem] h-1.5 w-1.5 shrink-0 rounded-full");
            // Each finding's colour fills both the dot's background and its glow.
            builder.AddAttribute(6, "style", $"background: {colour}; box-shadow: 0 0 8px {colour}");
            builder.CloseElement();
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "selectable min-w-0 break-words");
            builder.AddContent(9, text);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Which buttons appear depends on the node: entry points, stored types, projects and
    /// namespaces get primary buttons. Every kind except namespaces gets Focus and Path. Types also
    /// get Call graph. The sequence passed to each button helper is its region number.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-5 flex flex-wrap gap-2");

        if (Node.IsEntry)
            PrimaryButton(builder, 2, "See what it does", "What this does, step by step, in plain words", "chevron-right",
                () => OnExplain.InvokeAsync(Node));

        if (_stored)
            PrimaryButton(builder, 3, "See everything that uses it", "Every endpoint that reads or changes this stored information", "chevron-right",
                () => OnShowThing.InvokeAsync(Node));

        // Projects drill down to namespaces and namespaces drill down to types. Both raise
        // OnDrill.
        if (Node.Kind is NodeKind.Namespace or NodeKind.Project)
            PrimaryButton(builder, 4, Node.Kind == NodeKind.Project ? "Show namespaces" : "Show types", null, "chevron-right",
                () => OnDrill.InvokeAsync(Node));

        if (Node.Kind != NodeKind.Namespace)
        {
            SecondaryButton(builder, 5, "Focus", "This node and everything within a few steps of it",
                () => OnFocus.InvokeAsync(Node));
            SecondaryButton(builder, 6, "Path from here", "How does this reach something else?",
                () => OnPathFrom.InvokeAsync(Node));
        }

        if (Node.IsType)
            SecondaryButton(builder, 7, "Call graph", "This type's members with their callers and callees",
                () => OnCallGraph.InvokeAsync(Node));

        builder.CloseElement();
    }

    /// <summary>
    /// Has three states: still loading (null), no editor found (Selected is null), or an Open
    /// button with an optional switcher.
    /// </summary>
    private void RenderEditors(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-5 border-t border-line-soft pt-5");

        if (_editors is null)
        {
            builder.OpenComponent<Spinner>(2);
            builder.AddComponentParameter(3, "Label", "Looking for editors…");
            builder.AddComponentParameter(4, "Class", "text-small");
            builder.CloseComponent();
        }
        else if (_editors.Selected is null)
        {
            // Fixed text, so it is added as markup rather than built element by element.
            builder.AddMarkupContent(5, "<p class=\"text-small leading-relaxed text-mist\">No supported editor was found on this machine (VS Code, Rider or Visual Studio).</p>");
        }
        else
        {
            var selected = _editors.Selected;

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "flex flex-wrap items-center gap-3");
            // Raises OnOpen with the node. Opening the file in the chosen editor is left to the
            // parent.
            PrimaryButton(builder, 8, "Open in " + selected.DisplayName, null, "arrow-up-right",
                () => OnOpen.InvokeAsync(Node));

            // The switcher appears only when more than one editor is available.
            if (_editors.Available.Count > 1)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "flex rounded-full bg-black/30 p-0.5 ring-1 ring-line-soft");
                foreach (var editor in _editors.Available)
                {
                    builder.OpenElement(11, "button");
                    builder.AddAttribute(12, "type", "button");
                    // Each button captures its own loop variable, so a click passes that editor's
                    // kind to ChooseEditor.
                    builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseEditor(editor.Kind)));
                    builder.AddAttribute(14, "title", "Use " + editor.DisplayName);
                    // The button whose kind matches Selected is drawn as active.
                    builder.AddAttribute(15, "class", "rounded-full px-3 py-1.5 text-caption font-medium transition-colors duration-200 ease-fluid "
                        + (editor.Kind == selected.Kind ? "bg-select text-ink" : "text-mist hover:text-ink"));
                    builder.AddContent(16, editor.DisplayName);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Has three states: loading (null), a message when UnavailableReason is set, or a table of
    /// numbered lines with coloured tokens.
    /// </summary>
    private void RenderPreview(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-5");
        builder.AddMarkupContent(2, "<p class=\"text-label text-haze\">Source</p>");

        if (_preview is null)
        {
            builder.OpenComponent<Spinner>(3);
            builder.AddComponentParameter(4, "Label", "Loading…");
            builder.AddComponentParameter(5, "Class", "mt-2 text-small");
            builder.CloseComponent();
        }
        else if (_preview.UnavailableReason is not null)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "mt-2 text-small text-mist");
            builder.AddContent(8, _preview.UnavailableReason);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "scroll-thin selectable mt-3 max-h-[16rem] overflow-auto rounded-card bg-black/40 py-3 ring-1 ring-line-soft");
            builder.OpenElement(11, "table");
            builder.AddAttribute(12, "class", "border-collapse font-mono text-caption leading-relaxed");
            foreach (var line in _preview.Lines)
            {
                builder.OpenElement(13, "tr");
                builder.OpenElement(14, "td");
                // select-none keeps line numbers out of copied text, so only the code is copied.
                builder.AddAttribute(15, "class", "select-none whitespace-nowrap px-3 text-right align-top text-haze/70");
                builder.AddContent(16, line.Number);
                builder.CloseElement();
                builder.OpenElement(17, "td");
                builder.AddAttribute(18, "class", "whitespace-pre pr-4");
                foreach (var token in line.Tokens)
                {
                    builder.OpenElement(19, "span");
                    // TokenClass maps each token kind to a colour class. Unlisted kinds get the
                    // default grey.
                    builder.AddAttribute(20, "class", TokenClass(token.Kind));
                    builder.AddContent(21, token.Text);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The note sits inside the scroll box, below the table.
            if (_truncated)
            {
                builder.OpenElement(22, "p");
                builder.AddAttribute(23, "class", "px-3 pt-2 font-sans text-caption text-haze");
                builder.AddContent(24, $"Showing the first {PreviewLines} lines.");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The region at the given sequence lets every call reuse inner numbers 0 to 10. The title
    /// attribute is added only when title is non-null.
    /// </summary>
    private void PrimaryButton(RenderTreeBuilder builder, int sequence, string label, string? title, string icon, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "class", Primary);
        if (title is not null) builder.AddAttribute(4, "title", title);
        builder.AddContent(5, label);
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", PrimaryIcon);
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Name", icon);
        builder.AddComponentParameter(10, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Like PrimaryButton but without an icon, and the title is required.
    /// </summary>
    private void SecondaryButton(RenderTreeBuilder builder, int sequence, string label, string title, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "class", Secondary);
        builder.AddAttribute(4, "title", title);
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment with a header showing the title and row count, then either a "none"
    /// message or one button per relation.
    /// </summary>
    private RenderFragment RelationList(string title, List<Relation> relations) => builder =>
    {
        builder.OpenElement(0, "section");
        builder.OpenElement(1, "p");
        builder.AddAttribute(2, "class", "flex items-center justify-between text-label text-haze");
        builder.AddContent(3, title);
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "font-mono tracking-normal");
        builder.AddContent(6, relations.Count);
        builder.CloseElement();
        builder.CloseElement();

        if (relations.Count == 0)
        {
            builder.AddMarkupContent(7, "<p class=\"mt-2 text-small text-mist\">None within this solution.</p>");
        }
        else
        {
            builder.OpenElement(8, "ul");
            builder.AddAttribute(9, "class", "mt-2 space-y-0.5");
            foreach (var relation in relations)
            {
                builder.OpenElement(10, "li");
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "type", "button");
                // Each row raises OnNavigate with the related node, not with the selected one.
                builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigate.InvokeAsync(relation.Node)));
                builder.AddAttribute(14, "class", "group flex w-full items-center gap-3 rounded-full px-3 py-1.5 text-left text-small transition-colors duration-200 ease-fluid hover:bg-glass hover:text-ink "
                    + (relation.Inferred ? "text-haze" : "text-mist"));
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "min-w-0 flex-1 truncate");
                builder.AddAttribute(17, "title", relation.Node.Name);
                builder.AddContent(18, relation.Node.Name);
                builder.CloseElement();
                // A weight badge appears only above 1. A weight of 3 shows "×3", and a weight of 1
                // shows nothing.
                if (relation.Weight > 1)
                {
                    builder.OpenElement(19, "span");
                    builder.AddAttribute(20, "class", "font-mono text-micro text-haze");
                    builder.AddContent(21, "×" + relation.Weight);
                    builder.CloseElement();
                }
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "text-label text-haze");
                builder.AddContent(24, relation.Inferred ? "may reach" : KindLabel(relation.Kind));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Node is the other end of the edge, Kind is the display kind from GraphProjector.Display, and
    /// Weight and Inferred come from the edge.
    /// </summary>
    private sealed record Relation(GraphNode Node, EdgeKind Kind, int Weight, bool Inferred);
}
