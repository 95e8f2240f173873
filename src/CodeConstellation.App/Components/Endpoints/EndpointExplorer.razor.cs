using CodeConstellation.App.Components.Information;
using CodeConstellation.App.Components.Share;
using CodeConstellation.App.Components.Shared;
using CodeConstellation.App.Features.Editors;
using CodeConstellation.App.Features.Endpoints;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;
using MediatR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Endpoints;

/// <summary>
/// The endpoints of the code and the story of how each of them works. They are worked through one conversation
/// at a time — how it is reached, what it reads and changes, and the ways it goes — with every undecidable
/// division shown as a step of its own.
/// </summary>
public class EndpointExplorer : ComponentBase, IDisposable
{
    private const string Chip = "inline-flex items-center gap-1.5 rounded-full bg-glass px-3 py-1 text-label text-mist ring-1 ring-line";

    /// <summary>How long a branch stays before a walkthrough passes it: long enough to be read, brief enough for a meeting.</summary>
    private static readonly TimeSpan Pace = TimeSpan.FromSeconds(2.6);

    private EndpointCatalog _catalog = EndpointCatalog.Empty;
    /// <summary>The catalog being read for the graph and filter given last.</summary>
    private Task<EndpointCatalog> _catalogLoad = Task.FromResult(EndpointCatalog.Empty);
    private Dictionary<string, GraphNode> _nodes = new(StringComparer.Ordinal);
    private CodeGraph? _graph;
    private GraphFilter? _filter;
    private int _opened;
    private bool _loaded;

    /// <summary>The text in the search field.</summary>
    private string _search = "";

    /// <summary>The group the selected entry answers, or none to show them all.</summary>
    private EndpointAction? _action;

    /// <summary>What the selected entry requires, or none to show them all.</summary>
    private AccessFilter _access;

    /// <summary>Whether the candidates are shown under the way they are reached or the access each of them keeps.</summary>
    private bool _byAccess;

    /// <summary>The last request that narrowed the list to one kind of access, already applied.</summary>
    private int _narrowed;

    /// <summary>Whether the panel explaining the access an endpoint keeps is open.</summary>
    private bool _showAccess;

    /// <summary>The endpoint being shown.</summary>
    private EndpointEntry? _entry;

    /// <summary>The flow being shown.</summary>
    private EndpointFlow? _flow;

    /// <summary>Why the endpoint chosen last can no longer be shown.</summary>
    private string? _gone;

    /// <summary>Where each step of the flow sits on the canvas.</summary>
    private FlowPlacement? _placement;

    /// <summary>The divisions of the flow that are open.</summary>
    private HashSet<string> _expanded = new(StringComparer.Ordinal);

    /// <summary>The step whose details the reader is reading.</summary>
    private string? _stepId;

    /// <summary>The item traced from step to step, or none.</summary>
    private string? _traceKey;

    /// <summary>The steps given prominence by a traced item or a followed thing.</summary>
    private IReadOnlySet<string>? _lit;

    /// <summary>The name of the thing followed out of the information model, or none.</summary>
    private string? _followed;

    /// <summary>The choices taken from the entry, in the order they were taken: the walkthrough is a conversation.</summary>
    private readonly List<string> _walk = [];

    /// <summary>The steps continued to from the current one.</summary>
    private IReadOnlyList<WalkthroughBar.Choice> _choices = [];

    /// <summary>Whether the walkthrough is moving on its own.</summary>
    private bool _playing;

    /// <summary>The source of cancellation for the walkthrough being played.</summary>
    private CancellationTokenSource? _playback;

    /// <summary>The picture drawn from the endpoint's story, read when it is copied or saved.</summary>
    private PictureShare? _share;

    /// <summary>The picture on the canvas, measured when it is presented.</summary>
    private FlowPicture? _picture;

    /// <summary>The scale the presentation picture has been shrunk to fit.</summary>
    private double _zoom = 1;

    /// <summary>Whether the picture was shrunk to fit the current window.</summary>
    private bool _fitted;

    [Inject] private ShareInterop Share { get; set; } = null!;

    [Inject] private ReaderPreferences Preferences { get; set; } = null!;

    [Inject] private IMediator Mediator { get; set; } = null!;

    [Parameter, EditorRequired] public CodeGraph Graph { get; set; } = null!;

    /// <summary>The filters that narrow what is listed.</summary>
    [Parameter, EditorRequired] public GraphFilter Filter { get; set; } = GraphFilter.None;

    /// <summary>The endpoint to open on, when one is asked for.</summary>
    [Parameter] public string? OpenId { get; set; }

    /// <summary>Changes whenever a different endpoint is asked for, so asking for the same one again still opens it.</summary>
    [Parameter] public int OpenRequest { get; set; }

    /// <summary>A thing to follow out of the information model, in place of tracing an item held here.</summary>
    [Parameter] public StoryRequest? Follow { get; set; }

    /// <summary>What the candidates keep when the list is reached by their access.</summary>
    [Parameter] public AccessFilter Access { get; set; }

    /// <summary>Changes whenever a different kind of access is asked for, so asking for the same one again still narrows.</summary>
    [Parameter] public int AccessRequest { get; set; }

    /// <summary>Shows that endpoint among the wiring of the whole application.</summary>
    [Parameter] public EventCallback<string> OnShowInFlows { get; set; }

    /// <summary>Follows that item out of the information model: what holds it and what is made of it.</summary>
    [Parameter] public EventCallback<string> OnShowThing { get; set; }

    /// <summary>Sends back a short description of something that happened.</summary>
    [Parameter] public EventCallback<string> OnMessage { get; set; }

    /// <summary>Sends back a notice about something that happened.</summary>
    [Parameter] public EventCallback<string> OnNotice { get; set; }

    /// <summary>Whether the endpoint is being shown by itself for a conversation, with the working chrome put away.</summary>
    [Parameter] public bool Presenting { get; set; }

    /// <summary>Turns the presentation on or off.</summary>
    [Parameter] public EventCallback OnPresent { get; set; }

    /// <summary>Whether the note of things to try is shown over the story, until the reader dismisses it.</summary>
    [Parameter] public bool ShowSampleNote { get; set; }

    /// <summary>Reports the endpoint being shown, or none when there is no flow.</summary>
    [Parameter] public EventCallback<string?> OnShowing { get; set; }

    /// <summary>Reports that the endpoint being shown came to an end, and why, or none.</summary>
    [Parameter] public EventCallback<string?> OnGone { get; set; }

    /// <summary>The step being told now, which is the last step taken in the conversation, or none at the start.</summary>
    private string? Current => _walk.Count == 0 ? null : _walk[^1];

    /// <summary>What is being followed: the item carried along it, or the thing followed out of the information model.</summary>
    private string? Following => _followed is not null
        ? $"Following the {_followed}"
        : _traceKey is null ? null : $"Following the {TracedName}";

    /// <summary>Whether the technical names of things are shown in place of plain ones.</summary>
    private bool Technical => Preferences.Technical;

    /// <summary>The name of the traced item, or a plain word when it could not be found any more.</summary>
    private string TracedName => _flow is not null && _traceKey is not null
        ? FindItem(_flow.Inputs, _traceKey)?.Name ?? "chosen item"
        : "chosen item";

    /// <summary>The line under the picture's title: what is followed, or who may reach the endpoint.</summary>
    private string? Under => Following ?? (_flow is null
        ? null
        : _flow.Entry.IsBackground
            ? $"Background work · {_flow.Entry.Start?.Text}"
            : Technical ? _flow.Entry.Access.TechnicalText : _flow.Entry.Access.Text);

    /// <summary>The story told in a few sentences.</summary>
    private string Told => _flow is null ? "" : string.Join(" ", _flow.Summary);

    /// <summary>The checks made beyond the declared access, each at the first step of the diagram that shows it.</summary>
    private IReadOnlyList<AccessPanel.Check> FurtherChecks
    {
        get
        {
            if (_flow is null || _placement is null) return [];

            var steps = _flow.Steps.ToDictionary(s => s.Id, StringComparer.Ordinal);
            var positions = _placement.Steps
                .Select((p, i) => (Id: p.Step.Id, Position: i + 1))
                .ToDictionary(p => p.Id, p => p.Position, StringComparer.Ordinal);

            var checks = new List<AccessPanel.Check>();
            foreach (var id in _flow.Entry.Access.FurtherChecks)
            {
                var shown = id;
                // A further check can sit inside a closed division. This walks up through the
                // parents to the nearest step that is placed. If no ancestor is placed, the check
                // is left out. Position is the one-based order on the canvas: a check inside a
                // closed division at index 2 is shown at that division, as position 3.
                while (shown is not null && !positions.ContainsKey(shown))
                    shown = steps.GetValueOrDefault(shown)?.ParentId;

                // Both the placed step and the original step must be known. The label always comes
                // from the original step, even when the check is shown at its parent.
                if (shown is not null && steps.TryGetValue(id, out var step))
                    checks.Add(new AccessPanel.Check(shown, positions[shown], step.Label));
            }

            return checks;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When presenting, the view covers the whole window above the working chrome; otherwise it
        // sits below the top bar.
        builder.AddAttribute(1, "class", Presenting ? "calm fixed inset-0 z-[35]" : "fixed inset-x-0 bottom-0 top-[7.25rem] z-[25]");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex h-full gap-4 " + (Presenting ? "px-12 pb-8 pt-10" : "px-6 pb-6 pt-3"));

        // The spinner shows until the first catalog arrives; after that, reloads keep the last
        // catalog on screen.
        if (!_loaded)
        {
            builder.OpenComponent<Spinner>(4);
            builder.AddComponentParameter(5, "Label", "Reading the endpoints…");
            builder.AddComponentParameter(6, "Class", "m-auto text-body");
            builder.CloseComponent();
        }
        else if (_catalog.Total == 0 && _catalog.BackgroundTotal == 0)
        {
            builder.OpenComponent<QuietState>(7);
            builder.AddComponentParameter(8, "Class", "m-auto");
            builder.AddComponentParameter(9, "Label", "What it does");
            builder.AddComponentParameter(10, "Title", "Nothing was found");
            builder.AddComponentParameter(11, "Icon", "play");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(13, "p");
                content.AddMarkupContent(14, "An endpoint is something an application offers to the outside: a web address it answers, or a page it shows. This codebase does not appear to have any");
                // The mention of filters appears only while some filter is active.
                content.AddContent(15, Filter.ActiveCount > 0 ? ", or the active filters hide them" : "");
                content.AddMarkupContent(16, ".");
                content.CloseElement();
                content.OpenElement(18, "p");
                content.AddContent(19, "Background work is whatever the application starts by itself: on a schedule, when a message arrives, when it starts up, or handed over to be done later.");
                content.AddContent(20, " None of that was found either.");
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            if (!Presenting)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "w-[21rem] shrink-0 animate-rise");
                builder.OpenComponent<EndpointList>(23);
                builder.AddComponentParameter(24, "Catalog", _catalog);
                builder.AddComponentParameter(25, "Search", _search);
                builder.AddComponentParameter(26, "Action", _action);
                builder.AddComponentParameter(27, "Access", _access);
                builder.AddComponentParameter(28, "ByAccess", _byAccess);
                builder.AddComponentParameter(29, "SelectedId", _entry?.Id);
                builder.AddComponentParameter(30, "Technical", Technical);
                builder.AddComponentParameter(31, "OnSearch", EventCallback.Factory.Create<string>(this, text => _search = text));
                builder.AddComponentParameter(32, "OnAction", EventCallback.Factory.Create<EndpointAction?>(this, action => _action = action));
                builder.AddComponentParameter(33, "OnAccess", EventCallback.Factory.Create<AccessFilter>(this, access => _access = access));
                builder.AddComponentParameter(34, "OnGroupBy", EventCallback.Factory.Create<bool>(this, by => _byAccess = by));
                builder.AddComponentParameter(35, "OnSelect", EventCallback.Factory.Create<EndpointEntry>(this, entry => OpenAsync(entry.Id)));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "relative flex min-w-0 flex-1 flex-col");
            if (_entry is null || _flow is null || _placement is null)
            {
                builder.OpenComponent<QuietState>(38);
                builder.AddComponentParameter(39, "Class", "m-auto");
                builder.AddComponentParameter(40, "Compact", true);
                builder.AddComponentParameter(41, "Icon", "play");
                builder.AddComponentParameter(42, "Title", "Pick one to see how it works");
                builder.AddComponentParameter(43, "Label", _catalog.BackgroundTotal == 0
                    ? $"{_catalog.Total} things this application offers"
                    : $"{_catalog.Total} things it offers · {_catalog.BackgroundTotal} it does on its own");
                builder.AddAttribute(44, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(45, "p");
                    content.AddContent(46, _gone ?? "Each one is told as a short story: what comes in, what happens to it, and what goes back.");
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
            else
            {
                var (verb, color) = FlowStyle.Of(_entry.Action);
                var access = _flow.Entry.Access;

                builder.OpenElement(47, "header");
                builder.AddAttribute(48, "class", "flex items-start gap-4");
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "min-w-0 flex-1");
                builder.OpenElement(51, "h2");
                builder.AddAttribute(52, "class", "selectable break-words text-heading");
                builder.AddContent(53, _entry.Title);
                builder.CloseElement();

                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "mt-2.5 flex flex-wrap items-center gap-2");
                if (_entry.IsBackground)
                {
                    builder.OpenElement(57, "span");
                    builder.AddAttribute(58, "class", Chip);
                    builder.OpenComponent<Icon>(59);
                    builder.AddComponentParameter(60, "Name", "cog-clock");
                    builder.AddComponentParameter(61, "Size", 11);
                    builder.CloseComponent();
                    builder.AddContent(62, " background work");
                    builder.CloseElement();
                    if (_entry.Start is { } start)
                    {
                        builder.OpenComponent<StartBadge>(63);
                        builder.AddComponentParameter(64, "Start", start);
                        builder.AddComponentParameter(65, "Technical", Technical);
                        builder.AddComponentParameter(66, "IconSize", 11);
                        builder.AddComponentParameter(67, "Class", "!px-3 !py-1 !text-caption");
                        builder.CloseComponent();
                    }
                }
                else
                {
                    builder.OpenElement(68, "span");
                    builder.AddAttribute(69, "class", Chip);
                    builder.AddAttribute(70, "style", "color: " + color);
                    builder.AddContent(71, verb);
                    builder.CloseElement();
                    builder.OpenElement(73, "span");
                    builder.AddAttribute(74, "class", "selectable rounded-full bg-glass px-3 py-1 font-mono text-caption text-mist ring-1 ring-line-soft");
                    builder.AddContent(75, _entry.Route);
                    builder.CloseElement();
                }

                if (_entry.ChangesData == Known.Yes)
                {
                    builder.OpenElement(76, "span");
                    builder.AddAttribute(77, "class", Chip);
                    builder.OpenComponent<Icon>(78);
                    builder.AddComponentParameter(79, "Name", "database");
                    builder.AddComponentParameter(80, "Size", 11);
                    builder.CloseComponent();
                    builder.AddContent(81, " changes stored information");
                    builder.CloseElement();
                }

                if (Technical)
                {
                    builder.OpenElement(82, "span");
                    builder.AddAttribute(83, "class", "selectable truncate font-mono text-caption text-haze");
                    builder.AddAttribute(84, "title", _entry.TechnicalName);
                    builder.AddContent(85, _entry.TechnicalName);
                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "mt-2.5 flex flex-wrap items-center gap-x-2.5 gap-y-1.5 text-small leading-normal text-mist");
                if (_entry.IsBackground)
                {
                    builder.OpenElement(89, "span");
                    builder.AddAttribute(90, "class", "selectable text-ink");
                    builder.AddContent(91, "Started by the application itself");
                    builder.AddContent(92, ", ");
                    builder.AddContent(93, _entry.Start?.Text);
                    builder.AddContent(94, ".");
                    builder.CloseElement();
                    if (_catalog.StartedBy.TryGetValue(_entry.Id, out var starters))
                    {
                        builder.OpenElement(95, "span");
                        builder.AddAttribute(96, "class", "text-haze");
                        // The heading says "May be started by" only when every starter has a
                        // certainty other than the default one.
                        builder.AddContent(97, starters.All(s => s.Certainty != default) ? "May be started by" : "Started by");
                        builder.CloseElement();
                        // At most four starters are shown as buttons; the rest are counted below.
                        foreach (var starter in starters.Take(4))
                        {
                            builder.OpenElement(98, "button");
                            builder.AddAttribute(99, "type", "button");
                            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(starter.EntryId)));
                            builder.AddAttribute(101, "title", "See what it does");
                            builder.AddAttribute(102, "class", "inline-flex items-center gap-1.5 rounded-full bg-glass px-3 py-0.5 text-caption font-medium text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.03] active:scale-[0.98]");
                            builder.AddContent(103, starter.Title);
                            // The access badge is shown only for starters that are requests. A
                            // background starter has no declared access to show.
                            if (EntryOf(starter.EntryId) is { IsBackground: false } started)
                            {
                                builder.OpenComponent<AccessBadge>(104);
                                builder.AddComponentParameter(105, "Statement", started.Access);
                                builder.AddComponentParameter(106, "Technical", Technical);
                                builder.AddComponentParameter(107, "IconOnly", true);
                                builder.AddComponentParameter(108, "Class", "!px-1");
                                builder.CloseComponent();
                            }

                            builder.CloseElement();
                        }

                        if (starters.Count > 4)
                        {
                            builder.OpenElement(109, "span");
                            builder.AddAttribute(110, "class", "text-haze");
                            builder.AddContent(111, "and ");
                            builder.AddContent(112, starters.Count - 4);
                            builder.AddContent(113, " more");
                            builder.CloseElement();
                        }
                    }
                }
                else
                {
                    builder.OpenElement(114, "button");
                    builder.AddAttribute(115, "type", "button");
                    builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAccess));
                    builder.AddAttribute(117, "aria-expanded", _showAccess ? "true" : "false");
                    builder.AddAttribute(118, "title", "See where this is set and what it requires");
                    builder.AddAttribute(119, "class", "inline-flex max-w-full items-center gap-2 rounded-full py-0.5 pl-1 pr-3 text-left ring-1 transition-colors duration-200 ease-fluid " + (_showAccess ? "bg-select ring-line-strong" : "ring-line-soft hover:bg-glass"));
                    builder.OpenComponent<AccessBadge>(120);
                    builder.AddComponentParameter(121, "Statement", access);
                    builder.AddComponentParameter(122, "Technical", Technical);
                    builder.AddComponentParameter(123, "Filled", _entry.ChangesData == Known.Yes);
                    // The text sits beside the badge, so the badge shows only its icon. An unknown
                    // kind keeps its own text, because the icon alone would say nothing.
                    builder.AddComponentParameter(124, "IconOnly", access.Kind != AccessKind.Unknown);
                    builder.AddComponentParameter(125, "IconSize", 12);
                    builder.AddComponentParameter(126, "Class", "!px-1.5 !py-1");
                    builder.CloseComponent();
                    builder.OpenElement(128, "span");
                    builder.AddAttribute(129, "class", "selectable min-w-0 truncate font-medium text-ink");
                    builder.AddAttribute(130, "title", Technical ? access.TechnicalText : access.Text);
                    builder.AddContent(131, Technical ? access.TechnicalText : access.Text);
                    builder.CloseElement();
                    builder.CloseElement();

                    if (access.SourceText.Length > 0)
                    {
                        builder.OpenElement(132, "span");
                        builder.AddAttribute(133, "class", "selectable text-haze");
                        builder.AddContent(134, access.SourceText);
                        builder.CloseElement();
                    }

                    var checks = FurtherChecks;
                    if (checks.Count > 0)
                    {
                        builder.OpenElement(135, "button");
                        builder.AddAttribute(136, "type", "button");
                        // The button jumps to the first check; the rest are reached from the
                        // access panel.
                        builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectStep(checks[0].StepId)));
                        builder.AddAttribute(138, "class", "selectable inline-flex items-center gap-1.5 text-mist underline decoration-white/20 underline-offset-4 hover:text-ink");
                        builder.OpenComponent<Icon>(139);
                        builder.AddComponentParameter(140, "Name", "key");
                        builder.AddComponentParameter(141, "Size", 11);
                        builder.CloseComponent();
                        builder.AddContent(142, " ");
                        builder.AddContent(143, AccessWords.FurtherChecks(checks.Select(c => c.Position).ToList()));
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(145, "div");
                // When presenting, the share area is hidden rather than removed, so the captured
                // picture stays available for copying and saving.
                builder.AddAttribute(146, "class", "flex shrink-0 items-center gap-2 " + (Presenting ? "hidden" : ""));
                builder.OpenComponent<PictureShare>(147);
                builder.AddComponentParameter(148, "Title", _entry.Title);
                builder.AddComponentParameter(149, "Subtitle", Under);
                builder.AddComponentParameter(150, "Summary", Told);
                builder.AddComponentParameter(151, "Codebase", Graph.SolutionName);
                builder.AddComponentParameter(152, "OnNotice", EventCallback.Factory.Create(this, OnNotice));
                builder.AddComponentParameter(153, "OnProblem", EventCallback.Factory.Create(this, OnMessage));
                builder.AddComponentParameter(154, "OnPresent", EventCallback.Factory.Create(this, OnPresent));
                builder.AddAttribute(155, "ChildContent", (RenderFragment)(picture =>
                {
                    picture.OpenComponent<FlowPicture>(156);
                    picture.AddComponentParameter(157, "Static", true);
                    picture.AddComponentParameter(158, "Flow", _flow);
                    picture.AddComponentParameter(159, "Placement", _placement);
                    picture.AddComponentParameter(160, "Lit", _lit);
                    picture.AddComponentParameter(161, "Technical", Technical);
                    picture.CloseComponent();
                }));
                // The reference is read by CopyPictureAsync and SavePictureAsync. Until the first
                // render with a flow, those calls do nothing.
                builder.AddComponentReferenceCapture(162, value => _share = (PictureShare)value);
                builder.CloseComponent();
                builder.OpenElement(164, "button");
                builder.AddAttribute(165, "type", "button");
                builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowInFlows.InvokeAsync(_entry.Id)));
                builder.AddAttribute(167, "title", "See this endpoint among the wiring of the whole application");
                builder.AddAttribute(168, "class", "rounded-full bg-glass px-4 py-2 text-small font-medium text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.03] hover:bg-select active:scale-[0.98]");
                builder.AddMarkupContent(169, "Show in Flows");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(170, "p");
                builder.AddAttribute(171, "class", "selectable mt-4 max-w-[62rem] text-body leading-relaxed text-mist");
                builder.AddContent(172, string.Join(" ", _flow.Summary));
                builder.CloseElement();

                if (_flow.Notice is not null)
                {
                    builder.OpenElement(173, "p");
                    builder.AddAttribute(174, "class", "mt-2 flex w-max max-w-full items-center gap-2 rounded-full bg-amber-300/10 px-3 py-1 text-caption text-amber-100 ring-1 ring-amber-300/25");
                    builder.OpenComponent<Icon>(175);
                    builder.AddComponentParameter(176, "Name", "warning");
                    builder.AddComponentParameter(177, "Size", 12);
                    builder.CloseComponent();
                    builder.AddContent(178, " ");
                    builder.AddContent(179, _flow.Notice);
                    builder.CloseElement();
                }

                if (_traceKey is not null || _followed is not null)
                {
                    var following = _followed is not null
                        ? "Following the " + _followed + ": the steps that read or change it stay lit."
                        : "Following the " + TracedName + ": the steps that use it stay lit.";
                    builder.OpenElement(180, "p");
                    builder.AddAttribute(181, "class", "mt-3 flex w-max max-w-full items-center gap-3 rounded-full bg-accent/15 py-1 pl-3.5 pr-1 text-caption text-ink ring-1 ring-accent/40");
                    builder.OpenElement(182, "span");
                    builder.AddAttribute(183, "class", "truncate");
                    builder.AddAttribute(184, "title", following);
                    builder.AddContent(185, following);
                    builder.CloseElement();
                    builder.OpenElement(187, "button");
                    builder.AddAttribute(188, "type", "button");
                    builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Trace(null)));
                    builder.AddAttribute(190, "class", "shrink-0 rounded-full bg-select px-3 py-1 text-caption font-medium transition-transform duration-400 ease-fluid hover:scale-[1.04] active:scale-95");
                    builder.AddMarkupContent(191, "Show everything");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(192, "div");
                builder.AddAttribute(193, "class", "mt-4 min-h-0 flex-1");
                builder.OpenComponent<FlowPicture>(194);
                builder.AddComponentParameter(195, "Zoom", _zoom);
                builder.AddComponentParameter(196, "Flow", _flow);
                builder.AddComponentParameter(197, "Placement", _placement);
                builder.AddComponentParameter(198, "SelectedId", _stepId);
                builder.AddComponentParameter(199, "CurrentId", Current);
                builder.AddComponentParameter(200, "Lit", _lit);
                builder.AddComponentParameter(201, "Technical", Technical);
                builder.AddComponentParameter(202, "OnSelect", EventCallback.Factory.Create<string>(this, SelectStep));
                builder.AddComponentParameter(203, "OnToggle", EventCallback.Factory.Create<string>(this, Toggle));
                builder.AddComponentReferenceCapture(204, value => _picture = (FlowPicture)value);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(205, "div");
                builder.AddAttribute(206, "class", "mt-3");
                builder.OpenComponent<WalkthroughBar>(207);
                builder.AddComponentParameter(208, "Active", Current is not null);
                builder.AddComponentParameter(209, "Playing", _playing);
                builder.AddComponentParameter(210, "CanGoBack", _walk.Count > 1);
                builder.AddComponentParameter(211, "Caption", Caption);
                builder.AddComponentParameter(212, "Choices", _choices);
                builder.AddComponentParameter(213, "OnPlayPause", EventCallback.Factory.Create(this, PlayPause));
                builder.AddComponentParameter(214, "OnBack", EventCallback.Factory.Create(this, Back));
                builder.AddComponentParameter(215, "OnRestart", EventCallback.Factory.Create(this, Restart));
                builder.AddComponentParameter(216, "OnForward", EventCallback.Factory.Create<string>(this, Forward));
                builder.CloseComponent();
                builder.CloseElement();

                if (ShowSampleNote && !Preferences.SampleNoteDismissed && !Presenting)
                {
                    builder.OpenComponent<SampleNote>(217);
                    builder.AddComponentParameter(218, "OnDismiss", EventCallback.Factory.Create(this, Preferences.DismissSampleNoteAsync));
                    builder.CloseComponent();
                }
            }

            builder.CloseElement();

            // The details panel takes precedence over the access panel, and neither shows while
            // presenting.
            var step = !Presenting && _flow is not null && _stepId is not null
                ? _flow.Steps.FirstOrDefault(s => s.Id == _stepId)
                : null;
            if (step is not null)
            {
                builder.OpenElement(219, "div");
                builder.AddAttribute(220, "class", "w-[22rem] shrink-0 animate-panel-right");
                builder.OpenComponent<StepPanel>(221);
                builder.AddComponentParameter(222, "Flow", _flow);
                builder.AddComponentParameter(223, "Step", step);
                builder.AddComponentParameter(224, "Source", SourceOf(step));
                builder.AddComponentParameter(225, "Technical", Technical);
                builder.AddComponentParameter(226, "TraceKey", _traceKey);
                builder.AddComponentParameter(227, "OnShowThing", EventCallback.Factory.Create(this, OnShowThing));
                builder.AddComponentParameter(228, "OnTrace", EventCallback.Factory.Create<string>(this, Trace));
                builder.AddComponentParameter(229, "OnOpen", EventCallback.Factory.Create<(string, int)>(this, OpenInEditorAsync));
                builder.AddComponentParameter(230, "OnClose", EventCallback.Factory.Create(this, () => _stepId = null));
                builder.AddComponentParameter(231, "OnOpenEntry", EventCallback.Factory.Create<string>(this, OpenAsync));
                builder.AddComponentParameter(232, "OnShowAccess", EventCallback.Factory.Create(this, ShowAccess));
                // Keying on the flow and the step gives a fresh details panel whenever either
                // changes, so no state carries over from the previous step.
                builder.SetKey((_flow, step.Id));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (!Presenting && _flow is not null && _showAccess && !_flow.Entry.IsBackground)
            {
                builder.OpenElement(233, "div");
                builder.AddAttribute(234, "class", "w-[22rem] shrink-0 animate-panel-right");
                builder.OpenComponent<AccessPanel>(235);
                builder.AddComponentParameter(236, "Statement", _flow.Entry.Access);
                builder.AddComponentParameter(237, "FurtherChecks", FurtherChecks);
                builder.AddComponentParameter(238, "Technical", Technical);
                builder.AddComponentParameter(239, "OnSelectStep", EventCallback.Factory.Create<string>(this, SelectStep));
                builder.AddComponentParameter(240, "OnOpen", EventCallback.Factory.Create<(string, int)>(this, OpenInEditorAsync));
                builder.AddComponentParameter(241, "OnClose", EventCallback.Factory.Create(this, () => _showAccess = false));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The subscription is removed in Dispose, so the preferences object does not keep this view
    /// alive.
    /// </summary>
    protected override void OnInitialized() => Preferences.Changed += OnPreferencesChanged;

    /// <summary>Picks the preference up, because this view does not hold it.</summary>
    private void OnPreferencesChanged() => InvokeAsync(StateHasChanged);

    protected override async Task OnParametersSetAsync()
    {
        // Graph and filter are compared by reference, so a new instance reloads the catalog even
        // when its contents are equal. refreshed is false on the first load only. That lets a
        // later reload keep the reader's openings, selection and trace.
        if (!ReferenceEquals(Graph, _graph) || !ReferenceEquals(Filter, _filter))
        {
            var refreshed = _graph is not null;
            _graph = Graph;
            _filter = Filter;
            _nodes = Graph.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
            // The catalog must be in place before LoadAsync, because EntryOf looks the entry up in
            // it. An entry missing from the new catalog clears the view and reports it as gone. A
            // read that a newer graph or filter has replaced meanwhile is late, and not shown.
            var load = _catalogLoad = Mediator.Send(new GetEndpointCatalogQuery(Graph, Filter));
            var catalog = await load;
            if (load != _catalogLoad) return;
            _catalog = catalog;
            _loaded = true;
            if (_entry is not null) await LoadAsync(_entry.Id, keep: refreshed);
        }

        // The request counter, not the access value, decides whether to narrow. The same access
        // asked for twice still resets the search and group. The counter is copied first, so the
        // same request is never applied twice.
        if (AccessRequest != _narrowed)
        {
            _narrowed = AccessRequest;
            _access = Access;
            _search = "";
            _action = null;
        }

        // Opening is keyed on the counter in the same way. Opening comes after narrowing, so the
        // list has been reset before the entry loads.
        if (OpenRequest != _opened)
        {
            _opened = OpenRequest;
            if (OpenId is not null)
            {
                // A pass that starts while an earlier one still reads the catalog waits for it: EntryOf looks the
                // entry up in it.
                _catalog = await _catalogLoad;
                await LoadAsync(OpenId, keep: false);
                // A followed thing is applied only after its own endpoint has loaded, because
                // FollowThing needs the flow. A request meant for another endpoint is ignored.
                if (Follow is { } follow && follow.EndpointId == OpenId) FollowThing(follow);
            }
        }
    }

    /// <summary>Copies a picture of the endpoint being told.</summary>
    public Task CopyPictureAsync() => _share?.CopyAsync() ?? Task.CompletedTask;

    /// <summary>Saves a picture of the endpoint being told.</summary>
    public Task SavePictureAsync() => _share?.SaveAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Presented, the whole diagram is shrunk to fit the window, so the presentation keeps the character
    /// drawn from the code while still showing all of it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs only when presenting has changed since the last fit, so the StateHasChanged
        // below cannot start a loop of renders. Leaving presentation resets the zoom to 1.
        if (Presenting == _fitted) return;
        _fitted = Presenting;
        var zoom = 1d;
        if (Presenting && _picture is not null)
        {
            // If measuring fails, the zoom falls back to 1 and the presentation goes on unscaled.
            try
            {
                var fit = await Share.FitAsync(_picture.Inner, _picture.Frame, 4);
                // The measurement is taken at the zoom in use now, so the fit is multiplied by it.
                // 0.97 leaves a small margin, and the clamp keeps the picture readable. For
                // example, a fit of 0.5 at zoom 1 gives 0.485, which is raised to 0.6; a fit of 2
                // gives 1.94, which is capped at 1.7.
                zoom = Math.Clamp(fit * _zoom * 0.97, 0.6, 1.7);
            }
            catch (Microsoft.JSInterop.JSException)
            {
            }
        }

        // Changes under a thousandth are ignored, so float noise does not cause another render.
        if (Math.Abs(zoom - _zoom) > 0.001)
        {
            _zoom = zoom;
            StateHasChanged();
        }
    }

    /// <summary>Stops an automatic walkthrough: a reader who moved on does not find it still racing ahead.</summary>
    public void Suspend()
    {
        // Nothing re-renders when no walk is playing.
        if (!_playing) return;
        Pause();
        StateHasChanged();
    }

    /// <summary>Steps back out of the walkthrough, the trace or the details when Escape is pressed.</summary>
    public bool HandleEscape()
    {
        // Escape undoes one layer at a time, in the order written here. It returns false when
        // there was nothing to undo, so the key can be handled elsewhere.
        if (ShowSampleNote && !Preferences.SampleNoteDismissed && !Presenting && _placement is not null) Preferences.DismissSampleNoteAsync();
        else if (Current is not null) StopWalk();
        else if (_traceKey is not null || _followed is not null) Trace(null);
        else if (_stepId is not null) _stepId = null;
        else if (_showAccess) _showAccess = false;
        else return false;

        StateHasChanged();
        return true;
    }

    private Task OpenAsync(string endpointId) => LoadAsync(endpointId, keep: false);

    /// <summary>
    /// Reads the story of how the endpoint works. The query resolves the flow from the id alone; the catalog
    /// only supplies the entry it belongs to.
    /// </summary>
    private async Task LoadAsync(string endpointId, bool keep)
    {
        // The walk is stopped before the await. Otherwise a playing walkthrough could advance
        // through step ids of the previous flow while the new one loads.
        StopWalk();
        var flow = await Mediator.Send(new GetEndpointFlowQuery(Graph, endpointId));
        var entry = EntryOf(endpointId);
        if (flow is null || entry is null)
        {
            // The notice is written only when something was shown before. A first open that fails
            // leaves the usual invitation in place.
            _gone = _entry is null
                ? null
                : $"“{_entry.Title}” is no longer in the code, or the filters now hide it.";
            _entry = null;
            _flow = null;
            _placement = null;
            _stepId = null;
            _traceKey = null;
            _lit = null;
            _showAccess = false;
            await OnShowing.InvokeAsync(null);
            if (_gone is not null) await OnGone.InvokeAsync(_gone);
            return;
        }

        _gone = null;
        _entry = entry;
        _flow = flow;

        var existing = flow.Steps.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        if (keep)
        {
            // When kept, openings, the selected step and the trace survive only if their ids still
            // exist in the new flow.
            _expanded.IntersectWith(existing);
            _stepId = _stepId is not null && existing.Contains(_stepId) ? _stepId : null;
            Trace(_traceKey is not null && flow.Traces.Any(t => t.ItemKey == _traceKey) ? _traceKey : null);
        }
        else
        {
            // A fresh open starts from the flow's own default openings and drops any selection,
            // access panel and trace.
            _expanded = new HashSet<string>(flow.DefaultExpanded, StringComparer.Ordinal);
            _stepId = null;
            _showAccess = false;
            Trace(null);
        }

        // Arrange runs after the trace is settled. It may still clear the selection or stop the
        // walk when their steps are no longer placed.
        Arrange();
        await OnShowing.InvokeAsync(entry.Title);
    }

    /// <summary>
    /// Lays the steps out on one canvas for both reading and reasoning about the structure. Growing and
    /// shrinking a division replaces the whole diagram as a unit, so the layout is rebuilt from scratch each time.
    /// </summary>
    private void Arrange()
    {
        if (_flow is null) return;

        _placement = FlowLayout.Arrange(_flow, _expanded);
        var shown = _placement.Steps.Select(p => p.Step.Id).ToHashSet(StringComparer.Ordinal);
        // A selection inside a division that was just closed is dropped, so the details panel
        // never shows a step that is off the canvas.
        if (_stepId is not null && !shown.Contains(_stepId)) _stepId = null;
        // A walk whose current step has been hidden is abandoned rather than left pointing at
        // nothing.
        if (Current is { } current && !shown.Contains(current)) StopWalk();
        UpdateChoices();
    }

    /// <summary>Opens or closes a division, which grows over the steps it encloses.</summary>
    private void Toggle(string stepId)
    {
        // Remove returns false when the division was closed, so the same call either closes or
        // opens it.
        if (!_expanded.Remove(stepId)) _expanded.Add(stepId);
        Arrange();
    }

    /// <summary>Selects a step and, when following the flow, advances to it.</summary>
    private void SelectStep(string stepId)
    {
        _stepId = stepId;
        _showAccess = false;
        // The walk grows only while one is running and the step differs from the current one.
        // Picking the current step again adds no duplicate.
        if (Current is not null && Current != stepId)
        {
            _walk.Add(stepId);
            UpdateChoices();
        }
    }

    /// <summary>
    /// Tells the part of the endpoint's story that reaches what was followed, highlighting those steps and
    /// opening any division that hides one — the steps themselves remain, so this is no more selective than
    /// tracing an item from within this view.
    /// </summary>
    private void FollowThing(StoryRequest follow)
    {
        if (_flow is null || follow.StepIds.Count == 0) return;

        var steps = _flow.Steps.ToDictionary(s => s.Id, StringComparer.Ordinal);
        // Step ids the flow no longer holds are dropped. Every division above each kept step is
        // opened.
        var kept = follow.StepIds.Where(steps.ContainsKey).ToHashSet(StringComparer.Ordinal);
        foreach (var id in kept)
            for (var parent = steps[id].ParentId; parent is not null; parent = steps.GetValueOrDefault(parent)?.ParentId)
                _expanded.Add(parent);

        // Following a thing replaces any traced item; the two are never active together. An empty
        // request changes nothing.
        _followed = follow.ThingName;
        _traceKey = null;
        _lit = kept;
        Arrange();
    }

    /// <summary>Follows one item from step to step, lighting up every step that uses it.</summary>
    private void Trace(string? key)
    {
        _traceKey = key;
        _followed = null;
        // When the key matches a trace, its steps are lit together with the step "in", which is
        // always included. An unknown key lights nothing and clears the highlight.
        _lit = key is not null && _flow?.Traces.FirstOrDefault(t => t.ItemKey == key) is { } trace
            ? new HashSet<string>(trace.StepIds, StringComparer.Ordinal) { "in" }
            : null;
    }

    /// <summary>Where a step's code is: the node it was taken from, or the step's own record when the node has none.</summary>
    private (string Path, int Line)? SourceOf(FlowStep step) =>
        step.NodeId is not null
        && _nodes.TryGetValue(step.NodeId, out var node)
        && node?.FilePath is not null
        && node.Line > 0
            ? (node.FilePath, node.Line)
            : step is not null && step.FilePath is not null && step.Line > 0
                ? (step.FilePath, step.Line)
                : null;

    /// <summary>Hands the source back to the application, which opens it in an editor when one is installed.</summary>
    private async Task OpenInEditorAsync((string Path, int Line) source)
    {
        // A message comes back only when the editor could not be opened, and it is passed on to
        // the reader.
        if (await Mediator.Send(new OpenInEditorCommand(source.Path, source.Line)) is { } message)
            await OnMessage.InvokeAsync(message);
    }

    /// <summary>Rebuilds the moves open from the current step, those that stay in its lane first.</summary>
    private void UpdateChoices()
    {
        var current = Current;
        if (current is null || _placement is null)
        {
            _choices = [];
            return;
        }

        // Moves that stay in the current step's lane come first, then the others by lane number.
        // DistinctBy keeps the first link to each target, so a target reached by two links shows
        // the label of the earlier one in that order. For example, from a step in lane 1, targets
        // in lanes 1, 0 and 2 are listed in that order.
        var lanes = _placement.Steps.ToDictionary(p => p.Step.Id, p => p, StringComparer.Ordinal);
        _choices = _placement.Links
            .Where(l => l.FromId == current && lanes.ContainsKey(l.ToId))
            .OrderBy(l => lanes[l.ToId].Lane == lanes[current].Lane ? 0 : 1)
            .ThenBy(l => lanes[l.ToId].Lane)
            .Select(l => new WalkthroughBar.Choice(l.ToId, l.ConditionLabel ?? lanes[l.ToId].Step.Label))
            .DistinctBy(c => c.StepId)
            .ToList();
    }

    /// <summary>The step the conversation has reached: sentence, contrast and the data it touches.</summary>
    private string Caption
    {
        get
        {
            var id = Current;
            // With no walk, or a current id no longer in the flow, the caption is empty.
            return id is not null && _flow?.Steps.FirstOrDefault(s => s.Id == id) is { } step ? step.Caption : "";
        }
    }

    /// <summary>Advances the walkthrough on its own, passing through a decision only when it has one way on.</summary>
    private void PlayPause()
    {
        if (_playing)
        {
            Pause();
            return;
        }

        // Playing from nowhere, or from a step with no way on, starts again at the first placed
        // step.
        if (Current is null || _choices.Count == 0) Restart();
        _playing = true;
        _playback = new CancellationTokenSource();
        _ = PlayAsync(_playback.Token);
    }

    private async Task PlayAsync(CancellationToken cancellation)
    {
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                // Cancelling during the delay throws, which ends the loop through the catch below.
                await Task.Delay(Pace, cancellation);
                await InvokeAsync(() =>
                {
                    // A decision is a choice to make, not one to pass quietly.
                    if (_choices.Count == 1) Forward(null);
                    else Pause();
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Pause()
    {
        _playing = false;
        // Cancel runs before Dispose, and the field is cleared, so a later Pause or Dispose finds
        // nothing left to cancel.
        _playback?.Cancel();
        _playback?.Dispose();
        _playback = null;
    }

    /// <summary>Abandons the walkthrough, leaving the explanation open at no step.</summary>
    private void StopWalk()
    {
        Pause();
        _walk.Clear();
        _choices = [];
    }

    private void Restart()
    {
        _walk.Clear();
        // An empty placement leaves the walk empty, and the walkthrough shows as inactive.
        if (_placement is { Steps.Count: > 0 } placement) _walk.Add(placement.Steps[0].Step.Id);
        UpdateChoices();
    }

    private void Back()
    {
        // The first step is never removed, so going back never ends the walk.
        if (_walk.Count <= 1) return;
        _walk.RemoveAt(_walk.Count - 1);
        UpdateChoices();
    }

    private void Forward(string? stepId)
    {
        // Without an explicit step, the first choice is taken, which is the one in the same lane
        // when there is one.
        var next = stepId ?? _choices.FirstOrDefault()?.StepId;
        // With no choice left, the walk stays where it is.
        if (next is null) return;
        _walk.Add(next);
        UpdateChoices();
    }

    private static DataItem? FindItem(IEnumerable<DataItem> items, string key)
    {
        foreach (var item in items)
        {
            // This searches depth first through the parts, so a key nested at any depth is found,
            // and the first match wins.
            if (item.Key == key) return item;
            if (FindItem(item.Parts, key) is { } found) return found;
        }

        return null;
    }

    private EndpointEntry? EntryOf(string id) =>
        _catalog.Groups.Concat(_catalog.Background)
            .SelectMany(g => g.Entries)
            .FirstOrDefault(e => e.Id == id);

    private void ShowAccess()
    {
        _stepId = null;
        _showAccess = !_showAccess;
    }

    public void Dispose()
    {
        Preferences.Changed -= OnPreferencesChanged;
        // Pausing cancels a playing walkthrough, so it does not keep calling into a disposed view.
        Pause();
    }
}
