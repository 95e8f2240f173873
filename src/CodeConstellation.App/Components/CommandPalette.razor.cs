/*
 * A Blazor command palette that builds its modal panel by hand through RenderTreeBuilder. It sends
 * the trimmed query to MediatR as a SearchWorkspaceQuery and flattens the results into a list of
 * Row records, ordered by section. Rendering walks that list, drawing a heading whenever the
 * section changes, and picks each row's icon and subtitle by which of the record's fields is set.
 * Keyboard and mouse move one shared highlight index, and Enter or a click sends the chosen row
 * through Choose to the callback for its kind. The search runs once on initialization and again on
 * every input, and each run replaces the rows and resets the highlight to the first row.
 */
using CodeConstellation.App.Components.Shared;
using CodeConstellation.App.Features.Views;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Search;
using CodeConstellation.Core.Views;
using MediatR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CodeConstellation.App.Components;

/// <summary>
/// The command palette: one search over the vertical and the graph. Typing finds what the
/// program does, what it keeps, who is allowed, and every name in the code; the commands sit
/// at the bottom and show while the query is empty or matches them. Enter opens the
/// highlighted row.
/// </summary>
public class CommandPalette : ComponentBase
{
    /// <summary>
    /// Used only by SearchAsync, which sends one query per search.
    /// </summary>
    [Inject] private IMediator Mediator { get; set; } = null!;

    /// <summary>
    /// Passed unchanged into every search query, together with Filter.
    /// </summary>
    [Parameter, EditorRequired] public CodeGraph Graph { get; set; } = null!;

    /// <summary>
    /// Defaults to GraphFilter.None and goes to the search as it stands.
    /// </summary>
    [Parameter] public GraphFilter Filter { get; set; } = GraphFilter.None;

    /// <summary>
    /// Set while the palette is asked to pick something from the code alone: the vertical
    /// sections and the commands are left out, only the code results are shown, and Prompt
    /// is the input's placeholder.
    /// </summary>
    [Parameter] public string? Prompt { get; set; }

    /// <summary>
    /// Each row kind has its own callback, and Choose fires exactly one of them per pick.
    /// </summary>
    [Parameter] public EventCallback<GraphNode> OnPick { get; set; }
    [Parameter] public EventCallback<EndpointEntry> OnPickEndpoint { get; set; }
    [Parameter] public EventCallback<StoredHit> OnPickThing { get; set; }
    [Parameter] public EventCallback<AccessName> OnPickAccess { get; set; }
    /// <summary>
    /// Receives the command's Id from the Commands table, not its display text.
    /// </summary>
    [Parameter] public EventCallback<string> OnCommand { get; set; }
    /// <summary>
    /// Fired by a click on the dimmed backdrop around the panel.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Holds the input exactly as typed, spaces included; it is trimmed only when a search is sent.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Captured during render and focused once after the first render.
    /// </summary>
    private ElementReference _input;
    /// <summary>
    /// A flat list in display order. Headings are drawn wherever the section changes from one row
    /// to the next, so each section's rows must stay together.
    /// </summary>
    private List<Row> _rows = [];
    /// <summary>
    /// Index into _rows of the highlighted row. It is reset to 0 by each search and stays 0 when
    /// there are no rows, so OnKeyDown has to guard before using it as an index.
    /// </summary>
    private int _active;

    /// <summary>
    /// These strings are both the visible headings and the keys compared to find section
    /// boundaries, so two sections given the same text would merge under one heading.
    /// </summary>
    private const string Does = "What it does";
    private const string OnItsOwn = "Background work";
    private const string Who = "Who is allowed";
    private const string Keeps = "What it keeps";
    private const string Code = "In the code";
    private const string CommandSection = "Commands";

    /// <summary>
    /// Id goes to OnCommand; Text is shown and matched against the query as a case-insensitive
    /// substring. For example, "map" matches the Solution, Namespace, Type, Call and Flows entries,
    /// "the maps" and "Fit the map to the window".
    /// </summary>
    private static readonly (string Id, string Text)[] Commands =
    {
        ("overview",      "Go to the Overview"),
        ("endpoints",     "Go to What it does: every endpoint, in plain words"),
        ("information",   "Go to What it keeps: stored information and what reads or changes it"),
        ("built",         "Go to How it's built: the maps"),
        ("solution",      "Go to the Solution map"),
        ("namespaces",    "Go to the Namespace map"),
        ("types",         "Go to the Type map"),
        ("calls",         "Go to the Call map"),
        ("flows",         "Go to the Flows map"),
        ("reading",       "How this was read"),
        ("copy-picture",  "Copy what is open as a picture"),
        ("save-picture",  "Save what is open as a picture"),
        ("present",       "Present what is open, without the controls"),
        ("toggle-3d",     "Switch the maps between 2D and 3D"),
        ("cycles",        "Show dependency cycles"),
        ("rules",         "Show architecture rule breaks"),
        ("hotspots",      "Show hotspots"),
        ("dead-code",     "Show unused-code candidates"),
        ("overlay-off",   "Turn the insight overlay off"),
        ("communities",   "Group by communities / declared groups"),
        ("refresh",       "Read the code again now"),
        ("fit",           "Fit the map to the window"),
        ("clear-filters", "Clear all filters"),
        ("close",         "Close this codebase"),
    };

    /// <summary>
    /// Sequence numbers are fixed literals throughout, so the renderer can diff frames in the same
    /// place from one render to the next.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-40 flex items-start justify-center bg-black/60 px-6 pt-[14vh] backdrop-blur-xl");
        // Any click on the full-screen backdrop closes the palette.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenComponent<Bezel>(3);
        builder.AddComponentParameter(4, "Class", "w-full max-w-[40rem] animate-pop");
        builder.AddComponentParameter(5, "InnerClass", "overflow-hidden");
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        // The panel is handed to the Bezel as ChildContent, so BuildPanel runs inside the Bezel's
        // render.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildPanel);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the search header, the result list, and a footer of key hints.
    /// </summary>
    private void BuildPanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "flex items-center gap-4 border-b border-line-soft px-6 py-5");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "text-mist");
        builder.OpenComponent<Icon>(12);
        builder.AddComponentParameter(13, "Name", "search");
        builder.AddComponentParameter(14, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "text");
        // One-way value: oninput writes _query and starts a new search, so every keystroke sends a
        // new query to the mediator.
        builder.AddAttribute(18, "value", _query);
        builder.AddAttribute(19, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(20, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // While a prompt is set, it replaces the general placeholder so the user sees what is
        // being asked.
        builder.AddAttribute(21, "placeholder", Prompt ?? "Search what it does, what it keeps, who is allowed, or a name in the code");
        builder.AddAttribute(22, "spellcheck", "false");
        builder.AddAttribute(23, "autocomplete", "off");
        builder.AddAttribute(24, "class", "selectable min-w-0 flex-1 bg-transparent text-subhead font-normal text-ink outline-none placeholder:text-haze");
        // OnAfterRenderAsync needs this reference to focus the input.
        builder.AddElementReferenceCapture(25, element => _input = element);
        builder.CloseElement();
        builder.AddMarkupContent(27, "<kbd class=\"rounded-full bg-lift px-2.5 py-1 font-mono text-micro text-haze\">Esc</kbd>");
        builder.CloseElement();

        builder.OpenElement(29, "ul");
        builder.AddAttribute(30, "class", "scroll-thin max-h-[50vh] overflow-y-auto p-2");
        for (var i = 0; i < _rows.Count; i++)
        {
            // The index is copied into a fresh local so each row's mousemove lambda captures its
            // own value and not the shared loop variable, which ends equal to _rows.Count.
            var index = i;
            var row = _rows[i];

            // A heading above the first row of each section.
            if (i == 0 || _rows[i - 1].Section != row.Section)
            {
                builder.OpenElement(31, "li");
                builder.AddAttribute(32, "class", "px-4 pb-1.5 pt-3 text-label text-haze");
                // The presentation role keeps assistive technology from counting the heading as a
                // list item.
                builder.AddAttribute(33, "role", "presentation");
                builder.AddContent(34, row.Section);
                builder.CloseElement();
            }

            builder.OpenElement(35, "li");
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            // A click goes through the same Choose as Enter, so both dispatch the same way.
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(row)));
            // Hovering moves the shared highlight, so the next arrow key steps on from the row
            // under the mouse.
            builder.AddAttribute(39, "onmousemove", EventCallback.Factory.Create<MouseEventArgs>(this, () => _active = index));
            // Only the row at _active gets the lifted background.
            builder.AddAttribute(40, "class", "flex w-full items-center gap-4 rounded-card px-4 py-2.5 text-left transition-colors duration-200 ease-fluid " + (index == _active ? "bg-lift" : ""));
            BuildRowContent(builder, row, index);
            builder.CloseElement();
            builder.CloseElement();
        }

        // With no prompt and an empty query, every command is listed, so this message shows only
        // when the text matches nothing, or when a prompt is set and no code results come back.
        if (_rows.Count == 0)
        {
            builder.OpenElement(142, "li");
            builder.AddAttribute(143, "class", "px-4 py-8 text-center text-body text-mist");
            builder.AddMarkupContent(144, "Nothing matches “");
            // AddContent encodes the text, so a typed query that looks like markup is shown
            // literally.
            builder.AddContent(145, _query);
            builder.AddMarkupContent(146, "”. Try fewer or different words.");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(148, "<div class=\"flex items-center gap-5 border-t border-line-soft px-6 py-3 text-caption text-haze\"><span><kbd class=\"font-mono\">↑↓</kbd> move</span>\r\n            <span><kbd class=\"font-mono\">Enter</kbd> go</span>\r\n            <span class=\"ml-auto\">Plain words first, names in the code after</span></div>");
    }

    /// <summary>
    /// Tells rows apart by which field is set, checking Entry first and splitting background
    /// entries from the rest. A row with none of Entry, Access, Hit or Node set falls through to
    /// the command layout.
    /// </summary>
    private void BuildRowContent(RenderTreeBuilder builder, Row row, int index)
    {
        // Background jobs get an icon by how they start, falling back to StartKind.Other when
        // Start is null, and their start text as the subtitle.
        if (row.Entry is { IsBackground: true } job)
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "flex w-[13px] justify-center text-mist");
            builder.OpenComponent<Icon>(43);
            builder.AddComponentParameter(44, "Name", Semantic.Of(job.Start?.Kind ?? StartKind.Other));
            builder.AddComponentParameter(45, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "min-w-0 flex-1");
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "block truncate text-body leading-normal font-medium");
            builder.AddAttribute(51, "title", job.Title);
            builder.AddContent(52, job.Title);
            builder.CloseElement();
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "block truncate text-caption text-haze first-letter:uppercase");
            builder.AddAttribute(56, "title", job.Start?.Text);
            builder.AddContent(57, job.Start?.Text);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (row.Entry is { } entry)
        {
            // The action yields both the verb label and its colour; the colour is applied as an
            // inline style on the verb.
            var (verb, color) = Semantic.Of(entry.Action);
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "flex w-[13px] justify-center text-mist");
            builder.OpenComponent<Icon>(60);
            builder.AddComponentParameter(61, "Name", "play");
            builder.AddComponentParameter(62, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(64, "span");
            builder.AddAttribute(65, "class", "min-w-0 flex-1");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "block truncate text-body leading-normal font-medium");
            builder.AddAttribute(68, "title", entry.Title);
            builder.AddContent(69, entry.Title);
            builder.CloseElement();
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "block truncate text-caption text-haze");
            builder.AddAttribute(73, "title", entry.Group);
            builder.AddContent(74, entry.Group);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(76, "span");
            builder.AddAttribute(77, "class", "text-label");
            builder.AddAttribute(78, "style", "color: " + color);
            builder.AddContent(79, verb);
            builder.CloseElement();
        }
        else if (row.Access is { } access)
        {
            // Rules and roles get different headings. The count is phrased for its number: 1 gives
            // "1 endpoint names it", 3 gives "3 endpoints name it".
            var heading = access.IsRule ? AccessWords.RuleHeading(access.Name, false) : AccessWords.RoleHeading(access.Name);
            var named = access.Count == 1 ? "1 endpoint names it" : $"{access.Count} endpoints name it";
            builder.OpenElement(80, "span");
            builder.AddAttribute(81, "class", "flex w-[13px] justify-center text-mist");
            builder.OpenComponent<Icon>(82);
            builder.AddComponentParameter(83, "Name", "key");
            builder.AddComponentParameter(84, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "min-w-0 flex-1");
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "block truncate text-body leading-normal font-medium");
            builder.AddAttribute(90, "title", heading);
            builder.AddContent(91, heading);
            builder.CloseElement();
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "block truncate text-caption text-haze");
            builder.AddAttribute(95, "title", named);
            builder.AddContent(96, named);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (row.Hit is { } hit)
        {
            // With a part, a thing named "order" with part "total" shows as "order › total" with
            // the subtitle "a detail of the order". Without a part, the name and the thing's Area
            // are shown.
            var name = hit.Part is { } part ? hit.Thing.Name + " › " + part.Name : hit.Thing.Name;
            var area = hit.Part is null ? hit.Thing.Area : "a detail of the " + hit.Thing.Name;
            builder.OpenElement(97, "span");
            builder.AddAttribute(98, "class", "flex w-[13px] justify-center text-mist");
            builder.OpenComponent<Icon>(99);
            builder.AddComponentParameter(100, "Name", "vault");
            builder.AddComponentParameter(101, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(103, "span");
            builder.AddAttribute(104, "class", "min-w-0 flex-1");
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "block truncate text-body leading-normal font-medium first-letter:uppercase");
            builder.AddContent(107, name);
            builder.CloseElement();
            builder.OpenElement(109, "span");
            builder.AddAttribute(110, "class", "block truncate text-caption text-haze");
            builder.AddAttribute(111, "title", area);
            builder.AddContent(112, area);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (row.Node is { } node)
        {
            builder.OpenComponent<KindGlyph>(113);
            builder.AddComponentParameter(114, "Kind", node.Kind);
            builder.AddComponentParameter(115, "Size", 13);
            // The glyph colour follows the highlight, brighter on the active row, and is worked
            // out afresh on each render as _active moves.
            builder.AddComponentParameter(116, "Color", index == _active ? "#f4f4f6" : "#9a9aaa");
            builder.CloseComponent();
            builder.OpenElement(118, "span");
            builder.AddAttribute(119, "class", "min-w-0 flex-1");
            builder.OpenElement(120, "span");
            builder.AddAttribute(121, "class", "block truncate text-body leading-normal font-medium");
            builder.AddAttribute(122, "title", node.Name);
            builder.AddContent(123, node.Name);
            builder.CloseElement();
            builder.OpenElement(125, "span");
            builder.AddAttribute(126, "class", "block truncate font-mono text-caption text-haze");
            // The subtitle is chosen by node kind in Where.
            builder.AddContent(127, Where(node));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(129, "span");
            builder.AddAttribute(130, "class", "text-label text-haze");
            builder.AddContent(131, node.Kind);
            builder.CloseElement();
        }
        else
        {
            // Command rows show only the command's label.
            builder.OpenElement(132, "span");
            builder.AddAttribute(133, "class", "flex w-[13px] justify-center text-mist");
            builder.OpenComponent<Icon>(134);
            builder.AddComponentParameter(135, "Name", "chevron-right");
            builder.AddComponentParameter(136, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(138, "span");
            builder.AddAttribute(139, "class", "min-w-0 flex-1 truncate text-body leading-normal font-medium");
            builder.AddAttribute(140, "title", row.Label);
            builder.AddContent(141, row.Label);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The first search runs with an empty query, so the palette opens showing the results for
    /// empty text and, without a prompt, every command.
    /// </summary>
    protected override Task OnInitializedAsync() => SearchAsync();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus has to wait until after the first render, when the input element and its captured
        // reference exist.
        if (firstRender) await _input.FocusAsync();
    }

    private Task OnInput(ChangeEventArgs e)
    {
        // A null input value becomes an empty query.
        _query = e.Value?.ToString() ?? "";
        return SearchAsync();
    }

    private async Task SearchAsync()
    {
        // A query of only spaces trims to empty and behaves like no query, listing all commands.
        var text = _query.Trim();
        var results = await Mediator.Send(new SearchWorkspaceQuery(Graph, Filter, text));

        var rows = new List<Row>();
        // The plain-language sections appear only when no prompt is set, in this order: endpoints,
        // background work, stored information, access.
        if (Prompt is null)
        {
            rows.AddRange(results.Endpoints.Select(e => new Row(Does, Entry: e)));
            rows.AddRange(results.Background.Select(e => new Row(OnItsOwn, Entry: e)));
            rows.AddRange(results.Things.Select(h => new Row(Keeps, Hit: h)));
            rows.AddRange(results.Access.Select(n => new Row(Who, Access: n)));
        }

        // In the code: what the sections above did not already name.
        var shown = Prompt is null
            ? (from e in results.Endpoints.Concat(results.Background) select e.Id).ToHashSet(StringComparer.Ordinal)
            : [];
        // Code hits whose node Id matches an endpoint or background entry Id, compared ordinally,
        // are dropped. Under a prompt the set is empty, so every code hit is kept.
        rows.AddRange(
            from hit in results.Code
            where !shown.Contains(hit.Node.Id)
            select new Row(Code, Node: hit.Node));

        // The commands come last: all of them while the query is empty, otherwise those whose
        // words hold it, and none at all while a prompt is set.
        if (Prompt is null)
        {
            // An empty trimmed query lets every command through; otherwise a command stays only if
            // its Text contains the query.
            rows.AddRange(
                from c in Commands
                where text.Length == 0 || c.Text.Contains(text, StringComparison.OrdinalIgnoreCase)
                select new Row(CommandSection, CommandId: c.Id, Label: c.Text));
        }

        // Rows and highlight are replaced together, so the highlight never points past a shorter
        // new list.
        _rows = rows;
        _active = 0;
    }

    /// <summary>
    /// Arrow keys wrap around. With 5 rows, ArrowUp from 0 gives (0 - 1 + 5) % 5 = 4, and ArrowDown
    /// from 4 gives 0. The count guards keep the modulo from dividing by zero, and the Enter guard
    /// leaves an empty list alone, since 0 is not less than 0.
    /// </summary>
    private Task OnKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowDown" when _rows.Count > 0:
                _active = (_active + 1) % _rows.Count;
                break;
            case "ArrowUp" when _rows.Count > 0:
                _active = (_active - 1 + _rows.Count) % _rows.Count;
                break;
            case "Enter" when _active < _rows.Count:
                return Choose(_rows[_active]);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Matches the first object field that is set. A row with none of them is a command and passes
    /// its CommandId to OnCommand.
    /// </summary>
    private Task Choose(Row row) => row switch
    {
        { Entry: { } entry }       => OnPickEndpoint.InvokeAsync(entry),
        { Hit: { } hit }           => OnPickThing.InvokeAsync(hit),
        { Access: { } name }       => OnPickAccess.InvokeAsync(name),
        { Node: { } node }         => OnPick.InvokeAsync(node),
        _                          => OnCommand.InvokeAsync(row.CommandId),
    };

    /// <summary>
    /// The subtitle under a graph node. Solutions show their Layer, or "Project" when it is null.
    /// Projects show their project and type count, for example "Name · 1 type" or "Name · 4 types".
    /// Databases and external services show their project. Every other kind shows its namespace, or
    /// "(global)" when that is empty.
    /// </summary>
    private static string Where(GraphNode node) => node.Kind switch
    {
        NodeKind.Solution => node.Layer ?? "Project",
        NodeKind.Project  => $"{node.Project} · {node.TypeCount} {(node.TypeCount == 1 ? "type" : "types")}",
        NodeKind.Database or NodeKind.ExternalService => node.Project,
        _                 => node.Namespace.Length == 0 ? "(global)" : node.Namespace,
    };

    /// <summary>
    /// One row the palette shows, under its section: an endpoint or background job, a piece of
    /// stored information, an access role or rule, a graph object, or a command with its words.
    /// </summary>
    private sealed record Row(
        string Section,
        EndpointEntry? Entry = null,
        StoredHit? Hit = null,
        GraphNode? Node = null,
        string? CommandId = null,
        string? Label = null,
        AccessName? Access = null);
}
