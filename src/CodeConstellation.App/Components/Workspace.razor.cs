/*
 * Hosts the whole app screen as one Blazor component whose render tree is built by hand. It keeps
 * the analysed graph, the current map view, the open panel, the command palette, toasts and a back
 * stack across four places: Overview, Does, Keeps and Built. Analysis results arrive from AppState
 * through LoadResult. Once the maps have been opened, each view change runs AnalyseAsync (first
 * time only), then ProjectAsync (a mediator query that turns graph, view and filter into a slice
 * and payload), then a render, then DrawAsync, which mounts the payload on the canvas through
 * GraphInterop. The JavaScript side calls back through a DotNetObjectReference into the
 * JSInvokable methods. Those callbacks pass positions into the slice that was last mounted.
 */
using CodeConstellation.App.Components.Endpoints;
using CodeConstellation.App.Components.Information;
using CodeConstellation.App.Components.Navigation;
using CodeConstellation.App.Components.Overview;
using CodeConstellation.App.Components.Shared;
using CodeConstellation.App.Components.Trust;
using CodeConstellation.App.Features.Analysis;
using CodeConstellation.App.Features.Editors;
using CodeConstellation.App.Features.Endpoints;
using CodeConstellation.App.Features.Insights;
using CodeConstellation.App.Features.Views;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Insights;
using CodeConstellation.Core.Views;
using MediatR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CodeConstellation.App.Components;

/// <summary>
/// The product's frame.
///
/// One screen holds everything. One navigation, always available from wherever
/// you are. A persistent canvas the content appears on top of. The headline
/// itself as the place you read it. Everything else — what the system does,
/// checks, the inspector — arrives as something above it and asks to be
/// dismissed.
/// </summary>
public class Workspace : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Classes shared by the zoom-out, fit and zoom-in buttons in the map control bar.
    /// </summary>
    const string ControlButton = "flex h-10 w-10 items-center justify-center rounded-full text-mist transition-transform duration-400 ease-fluid hover:scale-110 hover:bg-lift hover:text-ink active:scale-95";
    /// <summary>
    /// Classes for the single call-to-action button inside an empty-state card, such as "Show that
    /// path" or "Clear filters".
    /// </summary>
    const string EmphasisedAction = "rounded-full bg-ink px-6 py-3 text-body font-medium leading-normal text-void transition-transform duration-400 ease-fluid hover:scale-[1.03] active:scale-[0.98]";

    static readonly (ViewKind Kind, string Name)[] Views =
    {
        (ViewKind.Solution, "Solution"),
        (ViewKind.Namespaces, "Namespaces"),
        (ViewKind.Types, "Types"),
        (ViewKind.CallGraph, "Calls"),
        (ViewKind.Flows, "Flows"),
    };

    /// <summary>
    /// Injected services. Preferences remembers the last map kind, Mediator runs every query and
    /// command, Renderer drives the JavaScript canvas, and State holds the current analysis and
    /// raises Changed when it is replaced.
    /// </summary>
    [Inject] ReaderPreferences Preferences { get; set; } = default!;
    [Inject] IMediator Mediator { get; set; } = default!;
    [Inject] GraphInterop Renderer { get; set; } = default!;
    [Inject] AppState State { get; set; } = default!;

    /// <summary>
    /// Captured from the canvas div on each render and handed to Renderer.MountAsync. It only
    /// points at a real element after the first render.
    /// </summary>
    ElementReference _canvas;
    /// <summary>
    /// Created on the first render and registered for shortcuts. DrawAsync returns early while this
    /// is null, so nothing is mounted before the component has rendered once.
    /// </summary>
    DotNetObjectReference<Workspace>? _self;

    /// <summary>
    /// Every node of the whole graph keyed by id with ordinal comparison, rebuilt by LoadResult.
    /// NameOf and ShowInFlowsAsync use it to look up nodes the current slice may not contain.
    /// ToDictionary throws if two nodes share an id.
    /// </summary>
    Dictionary<string, GraphNode> _nodes = new();

    /// <summary>
    /// Assigned by LoadResult in OnInitializedAsync before its first await, so the first render
    /// already has a graph to read SolutionName from.
    /// </summary>
    CodeGraph _graph = default!;
    /// <summary>
    /// Starts as an empty Solution slice so the render tree can read Nodes, Edges and Notice before
    /// any projection has run.
    /// </summary>
    GraphSlice _slice = new(ViewKind.Solution, Array.Empty<GraphNode>(), Array.Empty<GraphEdge>(), Array.Empty<string>(), Array.Empty<int>(), Array.Empty<int>());
    /// <summary>
    /// Produced by ProjectAsync. It is only read where _slice has nodes or a selection is in
    /// _index, and both require a projection to have run first.
    /// </summary>
    GraphPayload _payload = default!;
    /// <summary>The nodes of the slice the renderer was last mounted with, which its callbacks' positions index.</summary>
    IReadOnlyList<GraphNode> _drawn = Array.Empty<GraphNode>();
    /// <summary>
    /// Maps a node id to its position in _slice.Nodes, which is also its position in the payload's
    /// Clusters array and the index the renderer uses for select and focus.
    /// </summary>
    Dictionary<string, int> _index = new();
    /// <summary>
    /// Load diagnostics from the last analysis. _hasErrors is true when any of them has Error
    /// severity.
    /// </summary>
    IReadOnlyList<AnalysisDiagnostic> _diagnostics = Array.Empty<AnalysisDiagnostic>();
    bool _hasErrors;

    /// <summary>
    /// The map view being read. It is kept while the user is in other places, so EnterMapsAsync can
    /// resume it.
    /// </summary>
    ViewState _at = new(ViewKind.Solution);
    /// <summary>
    /// One filter shared by every place. The Overview, the explorers, the palette and the maps all
    /// receive it.
    /// </summary>
    GraphFilter _filter = GraphFilter.None;
    /// <summary>
    /// Insight results for the whole graph. They are recomputed by AnalyseAsync when the graph or
    /// the rules change, and stay empty if that fails.
    /// </summary>
    InsightReport _report = InsightReport.Empty;
    /// <summary>
    /// Architecture rules, loaded for the solution root in OnInitializedAsync and replaced by
    /// SetRulesAsync and ResetRulesAsync.
    /// </summary>
    IReadOnlyList<ArchitectureRule> _rules = ArchitectureRules.Defaults;
    /// <summary>
    /// Which insight the map is tinted by. InsightKind.None means no overlay, and the legend then
    /// shows cluster swatches at full strength.
    /// </summary>
    OverlayRequest _overlay = OverlayRequest.None;
    (int First, int Second) _markCounts;
    /// <summary>
    /// Declared groupings or computed communities. It is sent with every ViewRequest, but only
    /// affects views where GraphProjector.SupportsCommunities is true.
    /// </summary>
    Grouping _grouping;
    /// <summary>
    /// Requested render mode, loaded through GetRenderModeQuery. DrawAsync sets it back to false
    /// when the renderer reports it did not start in 3D.
    /// </summary>
    bool _use3D;
    /// <summary>
    /// Set once the sample walkthrough has opened, and passed to the endpoint explorer as
    /// ShowSampleNote. Nothing in this component clears it.
    /// </summary>
    bool _sampleStart;

    /// <summary>
    /// Node count per cluster, the same length as the payload's ClusterNames, filled in by
    /// ProjectAsync for the legend.
    /// </summary>
    int[] _clusterCounts = Array.Empty<int>();
    /// <summary>
    /// The selection is stored as an id, not a position, so it survives re-projection. ProjectAsync
    /// clears it when the new slice no longer holds that node.
    /// </summary>
    string? _selectedId;
    /// <summary>
    /// One-line summary of how the last analysis ran, shown under the legend hint.
    /// </summary>
    string _analysisStatus = "";

    /// <summary>
    /// At most one panel is open at a time. Toggle switches between them, and Enter closes Insights
    /// when leaving the maps.
    /// </summary>
    Panel _panel = Panel.None;
    bool _palette;
    /// <summary>
    /// The first end of a path being picked. While it is set, the palette's next node pick
    /// completes a PathBetween view rather than navigating.
    /// </summary>
    GraphNode? _pathFrom;

    /// <summary>
    /// The transient message, if any. It is shown in place of State.RefreshError while both exist.
    /// </summary>
    string? _toast;
    bool _toastGood;
    /// <summary>
    /// Presentation mode hides the header and toasts. _presentHint shows the "Esc to leave" note
    /// for the first three seconds only.
    /// </summary>
    bool _presenting;
    bool _presentHint;

    // The last title each place was showing, kept after the window closes so
    // the top bar can still say what the place was reading when you leave it.
    readonly Dictionary<Place, string> _open = new();

    /// <summary>
    /// Null on the Overview. Elsewhere it is the last title a place reported through SetShowing,
    /// and only the Does and Keeps explorers report titles. Present refuses to start while this is
    /// null.
    /// </summary>
    string? Showing => _place is Place.Overview ? null : _open.GetValueOrDefault(_place);

    // Where the current place goes. Driven by what the user did, not hidden
    // inside each component, because it spans them: a flow opened from the
    // endpoint explorer and palette-picked onward still comes back to the
    // explorer, while one opened from the palette does not.
    readonly Stack<Place> _back = new();

    /// <summary>
    /// Moves to a place, pushing the one being left onto the back stack when remember is true. For
    /// example, going from Overview to Does with remember pushes Overview, and Back returns there.
    /// Re-entering the current place pushes nothing.
    /// </summary>
    void Enter(Place place, bool remember)
    {
        if (_place != place)
        {
            if (remember)
            {
                // Only a real change of place is recorded, so repeated opens of the same place do
                // not pile up identical entries.
                _back.Push(_place);
            }
            // The explorer is told to pause when its place is left, whatever the destination.
            if (_place == Place.Does)
            {
                // Hidden, not unloaded, so coming back is as instant as opening
                // the tab.
                _explorer?.Suspend();
            }
        }

        _place = place;
        // Any move, even back into the same place, ends presentation mode.
        _presenting = false;

        // Opening one of the places that live under "What it does" is visiting
        // it, so the tab stays once the window closes and you are back.
        _visitedDoes |= place == Place.Does;
        _visitedKeeps |= place == Place.Keeps;

        // The Insights panel reads the map's slice and overlay, so it has no meaning outside the
        // maps.
        if (place != Place.Built && _panel == Panel.Insights)
        {
            _panel = Panel.None;
        }
    }

    /// <summary>
    /// Returns to the place on top of the back stack. An empty stack does nothing.
    /// </summary>
    async Task BackAsync()
    {
        if (!_back.TryPop(out var earlier))
        {
            return;
        }

        // Returning to the maps goes through GoAsync, which re-projects and redraws the current
        // view with the current selection and does not push anything itself.
        if (earlier == Place.Built)
        {
            await GoAsync(_at, _selectedId);
            return;
        }

        // The popped entry is the place being left now, so rebuilding the stack
        // from the rest does not push it straight back.
        var rest = _back.Reverse().ToList();
        Enter(earlier, remember: false);

        _back.Clear();
        rest.ForEach(_back.Push);

        StateHasChanged();
    }

    /// <summary>
    /// False whenever there is no local toast, so a State.RefreshError shown in its slot is always
    /// styled as a problem.
    /// </summary>
    bool ToastIsGood => _toast is not null && _toastGood;

    /// <summary>
    /// Becomes true on the first GoAsync. Until then no insights are computed, SetFilter only
    /// redraws the header, and OnStateChanged skips re-projection.
    /// </summary>
    bool _mapsReady;
    /// <summary>
    /// The CanvasInset value the renderer was last told about. OnAfterRenderAsync compares against
    /// it so Renderer.ResizedAsync runs once per change.
    /// </summary>
    bool _insetApplied;

    /// <summary>
    /// The app opens on the Overview.
    /// </summary>
    Place _place = Place.Overview;

    // Which of the two places that live under "What it does" have been opened
    // this visit, so the tab stays once you have been through it and come back.
    // Kept rather than re-read off `_place`, which changes every time you move
    // between the tabs.
    bool _visitedDoes;
    bool _visitedKeeps;

    /// <summary>
    /// Captured by reference when the explorer renders. It stays null until its place has been
    /// visited, which is why the picture commands and Escape handling check it.
    /// </summary>
    EndpointExplorer? _explorer;
    InformationExplorer? _lookup;

    // Endpoints topic: which entry to show and which side you came from (the
    // story you were reading when you followed a navigation along it).
    string? _explainId;
    /// <summary>
    /// Incremented on every request, so the explorer sees a changed parameter even when the same
    /// endpoint id is asked for twice in a row.
    /// </summary>
    int _explainRequest;
    StoryRequest? _follow;

    // Which access level the explorer should scope itself to, and a count that
    // changes each time so that opening the same level again still reopens.
    AccessFilter _access = AccessFilter.None;
    int _accessRequest;

    // Information topic: which stored thing to show, which part of it, and a
    // count that changes each time so asking again still reopens it.
    string? _thingId;
    /// <summary>
    /// Which part of the stored thing to open, taken from the palette hit. It is null when the
    /// whole thing is opened.
    /// </summary>
    string? _thingPart;
    int _thingRequest;

    /// <summary>
    /// Builds the whole screen. Sequence numbers are literals fixed per call site so Blazor can
    /// diff stable positions, and any new element needs a number not already used here. Every
    /// place's content is rendered at once, and the inactive places are hidden rather than removed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "contents");
        // The panels' top offset is larger on the maps, where MapTabs adds a second row under the
        // navigation.
        builder.AddAttribute(2, "style", "--panel-top: " + (_place == Place.Built ? "10.5rem" : "7.5rem"));

        builder.OpenElement(3, "div");
        // The canvas element is always present, so the captured reference and the mounted renderer
        // survive leaving the maps. It is only made invisible off the maps, and it shifts right of
        // the Insights panel when CanvasInset is true.
        builder.AddAttribute(4, "class", "fixed inset-y-0 right-0 z-0 " + (CanvasInset ? "left-[24.5rem]" : "left-0") + " " + (_place == Place.Built ? "" : "invisible"));
        builder.AddElementReferenceCapture(5, reference => _canvas = reference);
        builder.CloseElement();

        // An empty map gets one of three explanations, tried in order: the slice's own notice,
        // filters that hid everything, or a generic reason for the view kind.
        if (_place == Place.Built && _mapsReady && _slice.Nodes.Count == 0)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "fixed inset-0 z-10 flex items-center justify-center px-6");
            if (_slice.Notice is not null)
            {
                builder.OpenComponent<QuietState>(8);
                builder.AddComponentParameter(9, "Label", "Nothing here");
                builder.AddComponentParameter(10, "Icon", "branch");
                // A PathBetween slice with a notice means no path was found in that direction.
                builder.AddComponentParameter(11, "Title", _at.Kind == ViewKind.PathBetween ? "No path that way" : "Nothing to draw");
                builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(13, "p");
                    content.AddAttribute(14, "class", "selectable");
                    content.AddContent(15, _slice.Notice);
                    content.CloseElement();
                }));
                builder.AddAttribute(16, "Action", (RenderFragment)(action =>
                {
                    // The slice reports when the opposite direction has a path. The button then
                    // swaps PathFromId and PathToId and reopens the view.
                    if (_slice.ReverseAvailable)
                    {
                        action.OpenElement(17, "button");
                        action.AddAttribute(18, "type", "button");
                        action.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                            () => GoAsync(_at with { PathFromId = _at.PathToId, PathToId = _at.PathFromId })));
                        action.AddAttribute(20, "class", EmphasisedAction);
                        action.AddContent(21, "Show that path");
                        action.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }
            else if (_filter.ActiveCount > 0)
            {
                builder.OpenComponent<QuietState>(22);
                builder.AddComponentParameter(23, "Label", "Nothing here");
                builder.AddComponentParameter(24, "Icon", "filter");
                builder.AddComponentParameter(25, "Title", "Everything is filtered out");
                builder.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(27, "<p>The active filters hide every node in this view.</p>");
                }));
                builder.AddAttribute(28, "Action", (RenderFragment)(action =>
                {
                    action.OpenElement(29, "button");
                    action.AddAttribute(30, "type", "button");
                    action.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter(GraphFilter.None)));
                    action.AddAttribute(32, "class", EmphasisedAction);
                    action.AddContent(33, "Clear filters");
                    action.CloseElement();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<QuietState>(34);
                builder.AddComponentParameter(35, "Label", "Nothing here");
                builder.AddComponentParameter(36, "Icon", "constellation");
                builder.AddComponentParameter(37, "Title", "Nothing to show here");
                builder.AddAttribute(38, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(39, "p");
                    content.AddContent(40, EmptyReason);
                    // Points at the diagnostics when any exist, because projects that failed to
                    // load also yield empty views.
                    if (_diagnostics.Count > 0)
                    {
                        content.AddContent(41, " Check the diagnostics for projects that failed to load.");
                    }
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        // Off the maps, a fixed backdrop covers the invisible canvas.
        if (_place != Place.Built)
        {
            builder.AddMarkupContent(42, "<div class=\"calm fixed inset-0 z-0\"></div>");
        }

        builder.OpenElement(43, "header");
        // The header is hidden, not removed, while presenting, so PlaceNav keeps its state.
        builder.AddAttribute(44, "class", "pointer-events-none fixed inset-x-0 top-6 z-30 flex flex-col items-center gap-2 " + (_presenting ? "hidden" : ""));

        builder.OpenComponent<PlaceNav>(45);
        builder.AddComponentParameter(46, "SolutionName", _graph.SolutionName);
        builder.AddComponentParameter(47, "Place", _place);
        builder.AddComponentParameter(48, "FilterCount", _filter.ActiveCount);
        builder.AddComponentParameter(49, "IssueCount", IssueCount);
        builder.AddComponentParameter(50, "OverlayOn", _overlay.Kind != InsightKind.None);
        builder.AddComponentParameter(51, "DiagnosticsCount", _diagnostics.Count);
        builder.AddComponentParameter(52, "HasErrors", _hasErrors);
        builder.AddComponentParameter(53, "OnPlace", EventCallback.Factory.Create<Place>(this, GoToPlaceAsync));
        builder.AddComponentParameter(54, "OnSearch", EventCallback.Factory.Create(this, () => OpenPalette(false)));
        builder.AddComponentParameter(55, "OnFilters", EventCallback.Factory.Create(this, () => Toggle(Panel.Filters)));
        builder.AddComponentParameter(56, "OnInsights", EventCallback.Factory.Create(this, () => Toggle(Panel.Insights)));
        builder.AddComponentParameter(57, "OnDiagnostics", EventCallback.Factory.Create(this, () => Toggle(Panel.Diagnostics)));
        builder.AddComponentParameter(58, "OnExplain", EventCallback.Factory.Create(this, () => Toggle(Panel.Reading)));
        builder.AddComponentParameter(59, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.CloseComponent();

        if (_place == Place.Built)
        {
            builder.OpenComponent<MapTabs>(60);
            builder.AddComponentParameter(61, "Current", _at.Kind);
            // Picking a tab starts a fresh ViewState for that kind, which drops project, namespace
            // and focus. It also clears the selection, since no selectId is passed.
            builder.AddComponentParameter(62, "OnPick", EventCallback.Factory.Create<ViewKind>(this, kind => GoAsync(new ViewState(kind))));
            builder.CloseComponent();
        }

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "flex max-w-[92vw] flex-wrap items-center justify-center gap-2");

        // The Back control appears only when the stack holds somewhere to go, and its tooltip
        // names the place on top.
        if (_back.Count > 0)
        {
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "type", "button");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackAsync));
            builder.AddAttribute(68, "title", "Back to " + PlaceNav.LabelOf(_back.Peek()) + " (Alt ←)");
            builder.AddAttribute(69, "class", "pointer-events-auto flex items-center gap-1.5 rounded-full bg-black/40 py-1 pl-2 pr-3 text-small text-mist ring-1 ring-line-soft backdrop-blur-2xl transition-colors duration-200 ease-fluid hover:text-ink");
            builder.OpenComponent<Icon>(70);
            builder.AddComponentParameter(71, "Name", "arrow-left");
            builder.AddComponentParameter(72, "Size", 12);
            builder.CloseComponent();
            builder.AddContent(73, "Back");
            builder.CloseElement();
        }

        // Off the maps the header shows the place name and, once the place has reported one, the
        // title it is showing.
        if (_place != Place.Built)
        {
            builder.OpenElement(74, "p");
            builder.AddAttribute(75, "class", "pointer-events-auto flex w-max max-w-[70vw] animate-rise items-center gap-1 rounded-full bg-black/40 px-3 py-1 text-small ring-1 ring-line-soft backdrop-blur-2xl [animation-delay:60ms]");
            builder.AddAttribute(76, "aria-live", "polite");
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", Showing is null ? "font-medium text-ink" : "text-mist");
            builder.AddContent(79, PlaceNav.LabelOf(_place));
            builder.CloseElement();
            if (Showing is not null)
            {
                builder.OpenComponent<Icon>(80);
                builder.AddComponentParameter(81, "Name", "chevron-right");
                builder.AddComponentParameter(82, "Size", 11);
                builder.AddComponentParameter(83, "Class", "shrink-0 text-haze");
                builder.CloseComponent();
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "truncate font-medium text-ink first-letter:uppercase");
                builder.AddAttribute(87, "title", Showing);
                builder.AddContent(88, Showing);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(89, "nav");
            builder.AddAttribute(90, "class", "pointer-events-auto flex w-max max-w-[70vw] animate-rise items-center gap-1 rounded-full bg-black/40 px-2 py-1 text-small ring-1 ring-line-soft backdrop-blur-2xl [animation-delay:80ms]");
            builder.AddAttribute(91, "aria-label", "Breadcrumb");
            // On the maps the header shows breadcrumbs for the current view instead.
            var crumbs = Breadcrumbs();
            for (var position = 0; position < crumbs.Count; position++)
            {
                var crumb = crumbs[position];
                if (position > 0)
                {
                    builder.OpenComponent<Icon>(92);
                    builder.AddComponentParameter(93, "Name", "chevron-right");
                    builder.AddComponentParameter(94, "Size", 11);
                    builder.AddComponentParameter(95, "Class", "shrink-0 text-haze");
                    builder.CloseComponent();
                }

                // A crumb with no action is the view being read, so it is drawn as plain text.
                if (crumb.Go is null)
                {
                    builder.OpenElement(96, "span");
                    builder.AddAttribute(97, "class", "truncate px-2 py-0.5 font-medium text-ink");
                    builder.AddAttribute(98, "title", crumb.Label);
                    builder.AddContent(99, crumb.Label);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(100, "button");
                    builder.AddAttribute(101, "type", "button");
                    builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, crumb.Go));
                    builder.AddAttribute(103, "class", "truncate rounded-full px-2 py-0.5 text-mist transition-colors duration-200 ease-fluid hover:bg-lift hover:text-ink");
                    builder.AddContent(104, crumb.Label);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // The Focus view offers one, two or three steps around the focused node.
            if (_at.Kind == ViewKind.Focus)
            {
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "pointer-events-auto flex items-center gap-1 rounded-full bg-black/40 py-0.5 pl-3 pr-0.5 text-caption text-mist ring-1 ring-line-soft backdrop-blur-2xl");
                builder.AddAttribute(107, "role", "group");
                builder.AddAttribute(108, "aria-label", "Distance");
                builder.AddContent(109, "Steps");
                for (var hops = 1; hops <= 3; hops++)
                {
                    // A for-loop variable is shared by every iteration, so without this copy each
                    // button's lambda would read the value left after the loop ends, which is 4.
                    var value = hops;
                    builder.OpenElement(110, "button");
                    builder.AddAttribute(111, "type", "button");
                    // Changing the step count keeps the current selection.
                    builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoAsync(_at with { Hops = value }, _selectedId)));
                    builder.AddAttribute(113, "class", "hit h-6 w-6 rounded-full font-mono transition-colors duration-200 ease-fluid " + (_at.Hops == value ? "bg-select text-ink" : "hover:text-ink"));
                    builder.AddContent(114, value);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Reversing is offered only when a path is actually drawn. The empty-state card offers
            // it otherwise.
            if (_at.Kind == ViewKind.PathBetween && _slice.Nodes.Count > 0)
            {
                builder.OpenElement(115, "button");
                builder.AddAttribute(116, "type", "button");
                builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => GoAsync(_at with { PathFromId = _at.PathToId, PathToId = _at.PathFromId })));
                builder.AddAttribute(118, "class", "pointer-events-auto rounded-full bg-black/40 px-3 py-1 text-caption text-mist ring-1 ring-line-soft backdrop-blur-2xl transition-colors duration-200 ease-fluid hover:text-ink");
                builder.AddContent(119, "Reverse");
                builder.CloseElement();
            }

            // A notice that comes with a non-empty slice is shown as a chip rather than as an
            // empty-state card.
            if (_slice.Nodes.Count > 0 && _slice.Notice is not null)
            {
                builder.OpenElement(120, "span");
                builder.AddAttribute(121, "class", "pointer-events-auto rounded-full bg-black/40 px-3 py-1 text-caption text-mist ring-1 ring-line-soft backdrop-blur-2xl");
                builder.AddContent(122, _slice.Notice);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // The Overview is always in the tree and is only hidden, with aria-hidden set. Passing
        // null removes the attribute when it is visible.
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", _place == Place.Overview ? "animate-place" : "invisible");
        builder.AddAttribute(126, "aria-hidden", _place == Place.Overview ? null : "true");
        builder.OpenComponent<OverviewPage>(127);
        builder.AddComponentParameter(128, "Graph", _graph);
        builder.AddComponentParameter(129, "Filter", _filter);
        builder.AddComponentParameter(130, "HasErrors", _hasErrors);
        builder.AddComponentParameter(131, "OnOpenEndpoint", EventCallback.Factory.Create<string>(this, id => ShowEndpoints(id)));
        builder.AddComponentParameter(132, "OnOpenThing", EventCallback.Factory.Create<string>(this, id => ShowInformation(id)));
        builder.AddComponentParameter(133, "OnPlace", EventCallback.Factory.Create<Place>(this, GoToPlaceAsync));
        builder.AddComponentParameter(134, "OnAccess", EventCallback.Factory.Create<AccessFilter>(this, ShowAccess));
        builder.AddComponentParameter(135, "OnDiagnostics", EventCallback.Factory.Create(this, () => Toggle(Panel.Diagnostics)));
        builder.AddComponentParameter(136, "OnClearFilters", EventCallback.Factory.Create(this, () => SetFilter(GraphFilter.None)));
        builder.AddComponentParameter(137, "OnExplain", EventCallback.Factory.Create(this, () => Toggle(Panel.Reading)));
        builder.CloseComponent();
        builder.CloseElement();

        // The endpoint explorer is created on the first visit to Does and stays mounted
        // afterwards, hidden while another place is open, so returning keeps its state.
        if (_visitedDoes)
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", _place == Place.Does ? "animate-place" : "invisible");
            builder.AddAttribute(140, "aria-hidden", _place == Place.Does ? null : "true");
            builder.OpenComponent<EndpointExplorer>(141);
            builder.AddComponentParameter(142, "Graph", _graph);
            builder.AddComponentParameter(143, "Filter", _filter);
            builder.AddComponentParameter(144, "OpenId", _explainId);
            builder.AddComponentParameter(145, "OpenRequest", _explainRequest);
            builder.AddComponentParameter(146, "Access", _access);
            builder.AddComponentParameter(147, "AccessRequest", _accessRequest);
            builder.AddComponentParameter(148, "Follow", _follow);
            builder.AddComponentParameter(149, "OnShowInFlows", EventCallback.Factory.Create<string>(this, ShowInFlowsAsync));
            builder.AddComponentParameter(150, "OnShowThing", EventCallback.Factory.Create<string>(this, id => ShowInformation(id)));
            builder.AddComponentParameter(151, "OnMessage", EventCallback.Factory.Create<string>(this, Toast));
            builder.AddComponentParameter(152, "OnShowing", EventCallback.Factory.Create<string>(this, title => SetShowing(Place.Does, title)));
            builder.AddComponentParameter(153, "OnGone", EventCallback.Factory.Create<string>(this, message => LeaveGoneAsync(Place.Does, message)));
            builder.AddComponentParameter(154, "OnNotice", EventCallback.Factory.Create<string>(this, Notify));
            // Only the visible place's explorer is ever told it is presenting.
            builder.AddComponentParameter(155, "Presenting", _presenting && _place == Place.Does);
            builder.AddComponentParameter(156, "OnPresent", EventCallback.Factory.Create(this, Present));
            builder.AddComponentParameter(157, "ShowSampleNote", _sampleStart);
            // Keeps a handle for Suspend, HandleEscape and the picture commands.
            builder.AddComponentReferenceCapture(158, component => _explorer = (EndpointExplorer)component);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Same lifetime as the endpoint explorer: created on the first visit to Keeps, then kept
        // and hidden.
        if (_visitedKeeps)
        {
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", _place == Place.Keeps ? "animate-place" : "invisible");
            builder.AddAttribute(161, "aria-hidden", _place == Place.Keeps ? null : "true");
            builder.OpenComponent<InformationExplorer>(162);
            builder.AddComponentParameter(163, "Graph", _graph);
            builder.AddComponentParameter(164, "Filter", _filter);
            builder.AddComponentParameter(165, "OpenId", _thingId);
            builder.AddComponentParameter(166, "OpenPart", _thingPart);
            builder.AddComponentParameter(167, "OpenRequest", _thingRequest);
            builder.AddComponentParameter(168, "OnOpenStory", EventCallback.Factory.Create<StoryRequest>(this, OpenStory));
            builder.AddComponentParameter(169, "OnShowing", EventCallback.Factory.Create<string>(this, name => SetShowing(Place.Keeps, name)));
            builder.AddComponentParameter(170, "OnGone", EventCallback.Factory.Create<string>(this, message => LeaveGoneAsync(Place.Keeps, message)));
            builder.AddComponentParameter(171, "OnNotice", EventCallback.Factory.Create<string>(this, Notify));
            builder.AddComponentParameter(172, "OnProblem", EventCallback.Factory.Create<string>(this, Toast));
            builder.AddComponentParameter(173, "Presenting", _presenting && _place == Place.Keeps);
            builder.AddComponentParameter(174, "OnPresent", EventCallback.Factory.Create(this, Present));
            builder.AddComponentReferenceCapture(175, component => _lookup = (InformationExplorer)component);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // At most one panel is rendered. Panel.None falls through without rendering anything.
        switch (_panel)
        {
            case Panel.Diagnostics:
                builder.OpenComponent<DiagnosticsPanel>(176);
                builder.AddComponentParameter(177, "Diagnostics", _diagnostics);
                builder.CloseComponent();
                break;
            case Panel.Filters:
                builder.OpenComponent<FilterPanel>(178);
                builder.AddComponentParameter(179, "Graph", _graph);
                builder.AddComponentParameter(180, "Filter", _filter);
                builder.AddComponentParameter(181, "OnChanged", EventCallback.Factory.Create<GraphFilter>(this, SetFilter));
                builder.CloseComponent();
                break;
            case Panel.Insights:
                builder.OpenComponent<InsightsPanel>(182);
                builder.AddComponentParameter(183, "Graph", _graph);
                builder.AddComponentParameter(184, "Slice", _slice);
                builder.AddComponentParameter(185, "Report", _report);
                builder.AddComponentParameter(186, "Rules", _rules);
                builder.AddComponentParameter(187, "Overlay", _overlay);
                builder.AddComponentParameter(188, "OnOverlay", EventCallback.Factory.Create<OverlayRequest>(this, SetOverlayAsync));
                builder.AddComponentParameter(189, "OnRules", EventCallback.Factory.Create<IReadOnlyList<ArchitectureRule>>(this, SetRulesAsync));
                builder.AddComponentParameter(190, "OnResetRules", EventCallback.Factory.Create(this, ResetRulesAsync));
                builder.AddComponentParameter(191, "OnNavigate", EventCallback.Factory.Create<GraphNode>(this, NavigateToAsync));
                builder.CloseComponent();
                break;
            case Panel.Reading:
                builder.OpenComponent<ReadingAccountPanel>(192);
                // Closing the reading panel only clears the field. The event callback's own
                // re-render removes it.
                builder.AddComponentParameter(193, "OnClose", EventCallback.Factory.Create(this, () => { _panel = Panel.None; }));
                builder.CloseComponent();
                break;
        }

        // The legend needs a drawn map, and it gives way to the Insights panel, which opens on the
        // same side.
        if (_place == Place.Built && _slice.Nodes.Count > 0 && _panel != Panel.Insights)
        {
            builder.OpenElement(194, "aside");
            builder.AddAttribute(195, "class", "fixed bottom-6 left-6 z-20 w-[17rem] animate-panel-left");
            builder.OpenComponent<Bezel>(196);
            builder.AddComponentParameter(197, "Class", "backdrop-blur-2xl");
            builder.AddComponentParameter(198, "InnerClass", "scroll-thin max-h-[calc(100vh-10.5rem)] overflow-y-auto p-5");
            builder.AddAttribute(199, "ChildContent", (RenderFragment)BuildLegend);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Zoom, fit and 2D/3D controls appear only while a non-empty map is shown.
        if (_place == Place.Built && _slice.Nodes.Count > 0)
        {
            builder.OpenElement(318, "div");
            builder.AddAttribute(319, "class", "pointer-events-none fixed inset-x-0 bottom-6 z-20 flex justify-center");
            builder.OpenElement(320, "div");
            builder.AddAttribute(321, "class", "pointer-events-auto flex animate-rise gap-1 rounded-full bg-glass p-1.5 ring-1 ring-line backdrop-blur-2xl [animation-delay:180ms]");

            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "type", "button");
            // Zoom out uses 2/3 and zoom in uses 1.5. Their product is exactly 1, so one press of
            // each returns to the same scale.
            builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Renderer.ZoomByAsync(2.0 / 3)));
            builder.AddAttribute(325, "aria-label", "Zoom out");
            builder.AddAttribute(326, "title", "Zoom out");
            builder.AddAttribute(327, "class", ControlButton);
            builder.OpenComponent<Icon>(328);
            builder.AddComponentParameter(329, "Name", "minus");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(331, "button");
            builder.AddAttribute(332, "type", "button");
            builder.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Renderer.FitAsync));
            builder.AddAttribute(334, "aria-label", "Fit to view");
            builder.AddAttribute(335, "title", "Fit to view");
            builder.AddAttribute(336, "class", ControlButton);
            builder.OpenComponent<Icon>(337);
            builder.AddComponentParameter(338, "Name", "fit");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(340, "button");
            builder.AddAttribute(341, "type", "button");
            builder.AddAttribute(342, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Renderer.ZoomByAsync(1.5)));
            builder.AddAttribute(343, "aria-label", "Zoom in");
            builder.AddAttribute(344, "title", "Zoom in");
            builder.AddAttribute(345, "class", ControlButton);
            builder.OpenComponent<Icon>(346);
            builder.AddComponentParameter(347, "Name", "plus");
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(348, "<span class=\"mx-1 my-2 w-px bg-select\"></span>");

            builder.OpenElement(349, "div");
            builder.AddAttribute(350, "class", "flex items-center rounded-full bg-black/30 p-0.5 ring-1 ring-line-soft");
            builder.AddAttribute(351, "role", "radiogroup");
            builder.AddAttribute(352, "aria-label", "Dimensions");

            builder.OpenElement(353, "button");
            builder.AddAttribute(354, "type", "button");
            builder.AddAttribute(355, "role", "radio");
            builder.AddAttribute(356, "aria-checked", _use3D ? "false" : "true");
            // The 2D/3D pair acts as a radio group. Choosing the current mode is a no-op inside
            // SetRenderModeAsync.
            builder.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRenderModeAsync(false)));
            builder.AddAttribute(358, "title", "Flat map");
            builder.AddAttribute(359, "class", "h-9 rounded-full px-3.5 font-mono text-caption font-medium transition-colors duration-200 ease-fluid " + (_use3D ? "text-mist hover:text-ink" : "bg-select text-ink"));
            builder.AddContent(360, "2D");
            builder.CloseElement();

            builder.OpenElement(362, "button");
            builder.AddAttribute(363, "type", "button");
            builder.AddAttribute(364, "role", "radio");
            builder.AddAttribute(365, "aria-checked", _use3D ? "true" : "false");
            builder.AddAttribute(366, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRenderModeAsync(true)));
            builder.AddAttribute(367, "title", "3D: drag to orbit, scroll to zoom, right-drag to pan");
            builder.AddAttribute(368, "class", "h-9 rounded-full px-3.5 font-mono text-caption font-medium transition-colors duration-200 ease-fluid " + (_use3D ? "bg-accent/25 text-ink" : "text-mist hover:text-ink"));
            builder.AddContent(369, "3D");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The inspector opens only when the selected id is in the current slice. Its index then
        // reads the node and, through the payload's Clusters array, its cluster colour.
        if (_place == Place.Built && _selectedId is not null && _index.TryGetValue(_selectedId, out var selected))
        {
            builder.OpenComponent<DetailsPanel>(370);
            builder.AddComponentParameter(371, "Node", _slice.Nodes[selected]);
            builder.AddComponentParameter(372, "Graph", _graph);
            builder.AddComponentParameter(373, "Slice", _slice);
            builder.AddComponentParameter(374, "Report", _report);
            builder.AddComponentParameter(375, "Color", _payload.ClusterColors[_payload.Clusters[selected]]);
            builder.AddComponentParameter(376, "OnNavigate", EventCallback.Factory.Create<GraphNode>(this, NavigateToAsync));
            builder.AddComponentParameter(377, "OnDrill", EventCallback.Factory.Create<GraphNode>(this, DrillAsync));
            builder.AddComponentParameter(378, "OnOpen", EventCallback.Factory.Create<GraphNode>(this, OpenInEditorAsync));
            builder.AddComponentParameter(379, "OnFocus", EventCallback.Factory.Create<GraphNode>(this, FocusOnAsync));
            builder.AddComponentParameter(380, "OnPathFrom", EventCallback.Factory.Create<GraphNode>(this, StartPathFrom));
            builder.AddComponentParameter(381, "OnCallGraph", EventCallback.Factory.Create<GraphNode>(this, ShowCallGraphAsync));
            builder.AddComponentParameter(382, "OnExplain", EventCallback.Factory.Create<GraphNode>(this, node => ShowEndpoints(node.Id)));
            builder.AddComponentParameter(383, "OnShowThing", EventCallback.Factory.Create<GraphNode>(this, node => ShowInformation(node.Id)));
            builder.AddComponentParameter(384, "OnClose", EventCallback.Factory.Create(this, () => SelectAsync(null)));
            // Whenever the selection, graph or report differs from the previous key, Blazor builds
            // a new DetailsPanel instead of updating the old one, so none of its inner state
            // carries over.
            builder.SetKey((_selectedId, _graph, _report));
            builder.CloseComponent();
        }

        if (_palette)
        {
            builder.OpenComponent<CommandPalette>(385);
            builder.AddComponentParameter(386, "Graph", _graph);
            builder.AddComponentParameter(387, "Filter", _filter);
            builder.AddComponentParameter(388, "OnPick", EventCallback.Factory.Create<GraphNode>(this, PickAsync));
            builder.AddComponentParameter(389, "OnCommand", EventCallback.Factory.Create<string>(this, RunCommandAsync));
            builder.AddComponentParameter(390, "OnClose", EventCallback.Factory.Create(this, () => { _palette = false; }));
            builder.AddComponentParameter(391, "OnPickEndpoint", EventCallback.Factory.Create<EndpointEntry>(this, PickEndpoint));
            builder.AddComponentParameter(392, "OnPickThing", EventCallback.Factory.Create<StoredHit>(this, PickThing));
            builder.AddComponentParameter(393, "OnPickAccess", EventCallback.Factory.Create<AccessName>(this, PickAccess));
            // While a path start is pending, the palette is prompted to pick the other end.
            builder.AddComponentParameter(394, "Prompt", _pathFrom is null ? null : "Path from " + _pathFrom.Name + " to…");
            builder.CloseComponent();
        }

        if (_presenting && _presentHint)
        {
            builder.AddMarkupContent(395, "<p class=\"pointer-events-none fixed inset-x-0 bottom-6 z-40 flex justify-center\"><span class=\"animate-rise rounded-full bg-raised/90 px-4 py-2 text-small text-mist ring-1 ring-line\"><kbd class=\"font-mono text-ink\">Esc</kbd> to leave</span></p>");
        }

        // A local toast takes the slot before the refresh error. DismissToast clears them in the
        // same order.
        var message = _toast ?? State.RefreshError;
        if (message is not null)
        {
            builder.OpenElement(396, "div");
            // Messages are hidden while presenting but stay set, so they reappear afterwards if
            // their timer has not cleared them.
            builder.AddAttribute(397, "class", "pointer-events-none fixed inset-x-0 bottom-24 z-40 flex justify-center px-6 " + (_presenting ? "hidden" : ""));
            builder.OpenElement(398, "div");
            builder.AddAttribute(399, "class", "pointer-events-auto flex max-w-[36rem] animate-rise items-center gap-3 rounded-full bg-raised/95 py-2.5 pl-4 pr-2 text-small text-ink ring-1 backdrop-blur-2xl " + (ToastIsGood ? "ring-aurora/30" : "ring-rose-400/30"));
            builder.AddAttribute(400, "role", "status");
            builder.OpenElement(401, "span");
            builder.AddAttribute(402, "class", ToastIsGood ? "text-aurora" : "text-rose-300");
            builder.OpenComponent<Icon>(403);
            builder.AddComponentParameter(404, "Name", ToastIsGood ? "check" : "warning");
            builder.AddComponentParameter(405, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(407, "span");
            builder.AddAttribute(408, "class", "selectable min-w-0 break-words");
            builder.AddContent(409, message);
            builder.CloseElement();
            builder.OpenElement(411, "button");
            builder.AddAttribute(412, "type", "button");
            builder.AddAttribute(413, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissToast));
            builder.AddAttribute(414, "aria-label", "Dismiss");
            builder.AddAttribute(415, "class", "hit flex h-7 w-7 shrink-0 items-center justify-center rounded-full bg-glass text-mist transition-transform duration-400 ease-fluid hover:scale-110 hover:text-ink");
            builder.OpenComponent<Icon>(416);
            builder.AddComponentParameter(417, "Name", "close");
            builder.AddComponentParameter(418, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The key beside the map: the overlay, the groupings, the shapes and lines
    /// that are drawn, and how to read the view.
    /// </summary>
    void BuildLegend(RenderTreeBuilder content)
    {
        // The overlay block comes first and carries its own Off button, which goes through
        // SetOverlayAsync and so redraws the map.
        if (_overlay.Kind != InsightKind.None)
        {
            content.OpenElement(200, "div");
            content.AddAttribute(201, "class", "mb-5 border-b border-line-soft pb-4");
            content.OpenElement(202, "p");
            content.AddAttribute(203, "class", "flex items-center justify-between text-label text-haze");
            content.AddContent(204, "Overlay");
            content.OpenElement(205, "button");
            content.AddAttribute(206, "type", "button");
            content.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetOverlayAsync(OverlayRequest.None)));
            content.AddAttribute(208, "class", "rounded-full bg-glass px-2.5 py-0.5 text-micro normal-case tracking-normal text-mist ring-1 ring-line transition-colors duration-200 ease-fluid hover:text-ink");
            content.AddContent(209, "Off");
            content.CloseElement();
            content.CloseElement();

            // Hotspots shade continuously, so they get a gradient scale instead of counted rows.
            if (_overlay.Kind == InsightKind.Hotspots)
            {
                content.OpenElement(210, "p");
                content.AddAttribute(211, "class", "mt-3 text-small text-mist");
                content.AddContent(212, HotspotLabel);
                content.CloseElement();
                content.AddMarkupContent(213, "<div class=\"mt-2 h-1.5 rounded-full\" style=\"background: linear-gradient(90deg, rgb(49,70,140), rgb(56,189,248), rgb(163,230,53), rgb(250,204,21), rgb(249,115,22), rgb(239,68,68))\"></div>");
                content.AddMarkupContent(214, "<p class=\"mt-1.5 flex justify-between font-mono text-micro text-haze\"><span>low</span><span>high</span></p>");
            }
            else
            {
                // Colour, line colour and the two row labels for the active overlay kind.
                var (swatch, line, first, second) = OverlayKey;
                content.OpenElement(215, "ul");
                content.AddAttribute(216, "class", "mt-3 space-y-2 text-small text-mist");

                content.OpenElement(217, "li");
                content.AddAttribute(218, "class", "flex items-center gap-3");
                content.OpenElement(219, "span");
                content.AddAttribute(220, "class", "h-2 w-2 shrink-0 rounded-full");
                content.AddAttribute(221, "style", "background: " + swatch + "; box-shadow: 0 0 8px " + swatch);
                content.CloseElement();
                content.OpenElement(223, "span");
                content.AddAttribute(224, "class", "min-w-0 flex-1");
                content.AddContent(225, first);
                content.CloseElement();
                content.OpenElement(227, "span");
                content.AddAttribute(228, "class", "font-mono text-caption text-haze");
                // The first count is the number of overlay marks equal to 2, worked out in
                // ProjectAsync.
                content.AddContent(229, _markCounts.First);
                content.CloseElement();
                content.CloseElement();

                // The second row, for marks equal to 1, is left out when no node has that mark.
                if (_markCounts.Second > 0)
                {
                    content.OpenElement(230, "li");
                    content.AddAttribute(231, "class", "flex items-center gap-3");
                    content.OpenElement(232, "span");
                    content.AddAttribute(233, "class", "h-2 w-2 shrink-0 rounded-full");
                    content.AddAttribute(234, "style", "background: " + line);
                    content.CloseElement();
                    content.OpenElement(236, "span");
                    content.AddAttribute(237, "class", "min-w-0 flex-1");
                    content.AddContent(238, second);
                    content.CloseElement();
                    content.OpenElement(240, "span");
                    content.AddAttribute(241, "class", "font-mono text-caption text-haze");
                    content.AddContent(242, _markCounts.Second);
                    content.CloseElement();
                    content.CloseElement();
                }
                content.CloseElement();
            }
            content.CloseElement();
        }

        // Header showing the grouping's title with the slice's node and edge counts.
        content.OpenElement(243, "p");
        content.AddAttribute(244, "class", "flex flex-wrap items-baseline justify-between gap-x-3 gap-y-1 text-label text-haze");
        content.AddContent(245, ClusterTitle);
        content.OpenElement(247, "span");
        content.AddAttribute(248, "class", "whitespace-nowrap font-mono normal-case tracking-normal");
        content.AddContent(249, _slice.Nodes.Count);
        content.AddMarkupContent(250, " nodes · ");
        content.AddContent(251, _slice.Edges.Count);
        content.AddContent(252, " edges");
        content.CloseElement();
        content.CloseElement();

        // The Declared/Communities switch is offered only for view kinds the projector can group
        // by community.
        if (GraphProjector.SupportsCommunities(_at.Kind))
        {
            content.OpenElement(253, "div");
            content.AddAttribute(254, "class", "mt-3 flex rounded-full bg-black/30 p-0.5 ring-1 ring-line-soft");
            content.AddAttribute(255, "role", "radiogroup");
            content.AddAttribute(256, "aria-label", "Group by");

            content.OpenElement(257, "button");
            content.AddAttribute(258, "type", "button");
            content.AddAttribute(259, "role", "radio");
            content.AddAttribute(260, "aria-checked", _grouping == Grouping.Declared ? "true" : "false");
            content.AddAttribute(261, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGroupingAsync(Grouping.Declared)));
            content.AddAttribute(262, "class", "flex-1 rounded-full px-2 py-1 text-caption font-medium transition-colors duration-200 ease-fluid " + (_grouping == Grouping.Declared ? "bg-select text-ink" : "text-mist hover:text-ink"));
            content.AddContent(263, DeclaredGroupLabel);
            content.CloseElement();

            content.OpenElement(265, "button");
            content.AddAttribute(266, "type", "button");
            content.AddAttribute(267, "role", "radio");
            content.AddAttribute(268, "aria-checked", _grouping == Grouping.Communities ? "true" : "false");
            content.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGroupingAsync(Grouping.Communities)));
            content.AddAttribute(270, "title", "Groups worked out from which nodes are most tightly connected");
            content.AddAttribute(271, "class", "flex-1 rounded-full px-2 py-1 text-caption font-medium transition-colors duration-200 ease-fluid " + (_grouping == Grouping.Communities ? "bg-select text-ink" : "text-mist hover:text-ink"));
            content.AddContent(272, "Communities");
            content.CloseElement();

            content.CloseElement();
        }

        content.OpenElement(273, "ul");
        content.AddAttribute(274, "class", "scroll-thin mt-3 max-h-[20vh] space-y-2 overflow-y-auto pr-1");
        // _clusterCounts is sized from ClusterNames in ProjectAsync, so both arrays have the same
        // length here.
        for (var cluster = 0; cluster < _payload.ClusterNames.Length; cluster++)
        {
            content.OpenElement(275, "li");
            content.AddAttribute(276, "class", "flex items-center gap-3 text-small");
            content.OpenElement(277, "span");
            // Cluster swatches are dimmed while an overlay is on, because the overlay's colours
            // are then the ones on the map.
            content.AddAttribute(278, "class", "h-2 w-2 shrink-0 rounded-full " + (_overlay.Kind == InsightKind.None ? "" : "opacity-30"));
            content.AddAttribute(279, "style", "background: " + _payload.ClusterColors[cluster]);
            content.CloseElement();
            content.OpenElement(281, "span");
            content.AddAttribute(282, "class", "min-w-0 flex-1 truncate text-mist");
            content.AddAttribute(283, "title", _payload.ClusterNames[cluster]);
            content.AddContent(284, _payload.ClusterNames[cluster]);
            content.CloseElement();
            content.OpenElement(286, "span");
            content.AddAttribute(287, "class", "font-mono text-caption text-haze");
            content.AddContent(288, _clusterCounts[cluster]);
            content.CloseElement();
            content.CloseElement();
        }
        content.CloseElement();

        content.AddMarkupContent(290, "<p class=\"mt-5 text-label text-haze\">Shapes</p>");
        content.OpenElement(291, "ul");
        content.AddAttribute(292, "class", "mt-3 grid grid-cols-2 gap-x-3 gap-y-2");
        // One entry per node kind present, sorted by the enum's underlying value.
        foreach (var kind in _slice.Nodes.Select(n => n.Kind).Distinct().Order())
        {
            content.OpenElement(293, "li");
            content.AddAttribute(294, "class", "flex items-center gap-2.5 text-small text-mist");
            content.OpenComponent<KindGlyph>(295);
            content.AddComponentParameter(296, "Kind", kind);
            content.AddComponentParameter(297, "Size", 12);
            content.CloseComponent();
            content.AddContent(299, kind);
            content.CloseElement();
        }
        content.CloseElement();

        // The line key is shown only when the slice has edges, with one row per edge kind present.
        if (_slice.Edges.Count > 0)
        {
            content.AddMarkupContent(300, "<p class=\"mt-5 text-label text-haze\">Lines</p>");
            content.OpenElement(301, "ul");
            content.AddAttribute(302, "class", "mt-3 space-y-2 text-small text-mist");
            foreach (var kind in _slice.Edges.Select(e => e.Kind).Distinct().Order())
            {
                var (label, color, height) = EdgeLegend(kind);
                content.OpenElement(303, "li");
                content.AddAttribute(304, "class", "flex items-center gap-3");
                content.OpenElement(305, "span");
                content.AddAttribute(306, "class", "w-6");
                content.AddAttribute(307, "style", "height: " + height + "; background: " + color);
                content.CloseElement();
                content.AddContent(309, label);
                content.CloseElement();
            }

            // One extra row appears if any edge was inferred rather than found directly.
            if (_slice.Edges.Any(e => e.Inferred))
            {
                content.AddMarkupContent(310, "<li class=\"flex items-center gap-3\"><span class=\"w-6\" style=\"height: 1px; background: #4a4a5c\"></span>\r\n                            Inferred (may reach)\r\n                        </li>");
            }
            content.CloseElement();
        }

        // The usage hint for the view, with the analysis status on its own line beneath.
        content.OpenElement(311, "p");
        content.AddAttribute(312, "class", "mt-5 border-t border-line-soft pt-4 text-caption leading-relaxed text-haze");
        content.AddContent(313, Hint);
        content.OpenElement(315, "span");
        content.AddAttribute(316, "class", "mt-1 block font-mono text-micro");
        content.AddContent(317, _analysisStatus);
        content.CloseElement();
        content.CloseElement();
    }

    /// <summary>
    /// A story request opens the endpoint it names and passes itself along as the follow context.
    /// </summary>
    void OpenStory(StoryRequest request) => ShowEndpoints(request.EndpointId, request);

    /// <summary>
    /// With an id, this remembers where the user came from and bumps the request counter so the
    /// explorer reopens even for the same id. With null it only switches place, records no back
    /// entry and leaves the last request as it was.
    /// </summary>
    void ShowInformation(string? thingId, string? partKey = null)
    {
        Enter(Place.Keeps, remember: thingId is not null);

        if (thingId is not null)
        {
            _thingId = thingId;
            _thingPart = partKey;
            _thingRequest++;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Always recorded on the back stack. The counter changes each time, so the same access level
    /// can be asked for again.
    /// </summary>
    void ShowAccess(AccessFilter filter)
    {
        Enter(Place.Does, remember: true);
        _access = filter;
        _accessRequest++;
        StateHasChanged();
    }

    void ShowEndpoints(string? endpointId, StoryRequest? follow = null)
    {
        // Who exposes something is worth reaching from wherever you are — an
        // endpoint that only jumps you somewhere else is a query you cannot
        // ask. So switch to it whatever the trigger was, remembering the place
        // you came from so the back control can take you back.
        Enter(Place.Does, remember: endpointId is not null);

        // A null id only switches to the place and leaves the previous request and follow context
        // as they were.
        if (endpointId is not null)
        {
            _explainId = endpointId;
            _follow = follow;
            _explainRequest++;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Open an endpoint on the Flows map.
    ///
    /// The back control is told we came from somewhere, so a flow opened from
    /// the endpoint explorer takes you back to the story you left.
    /// </summary>
    async Task ShowInFlowsAsync(string endpointId)
    {
        // An id that is not in the graph is ignored without a message.
        if (!_nodes.TryGetValue(endpointId, out var node))
        {
            return;
        }

        // GoAsync enters the maps without remembering, so the explorer is pushed here by hand to
        // make Back return to it.
        _back.Push(Place.Does);
        await GoAsync(new(ViewKind.Flows), node.Id, focus: true);

        // The Built map may not contain the endpoint when a filter on it ended up
        // hiding the service rather than dimming it. A set of states the user
        // never chose is then the reason the map opens empty, so open it again
        // unfiltered.
        if (_selectedId is null && _filter.ActiveCount > 0)
        {
            _filter = GraphFilter.None;
            await GoAsync(new(ViewKind.Flows), node.Id, focus: true);
        }
    }

    /// <summary>
    /// Replaces the shared filter. Every place sees it on the next render.
    /// </summary>
    async Task SetFilter(GraphFilter filter)
    {
        _filter = filter;

        // Before the maps have been opened the projection is not there to redo,
        // so only the header needs redrawing.
        if (!_mapsReady)
        {
            StateHasChanged();
            return;
        }

        // Re-projects even while another place is open, so the maps are current when revisited,
        // but only draws when they are on screen.
        await ProjectAsync();
        StateHasChanged();

        if (_place is Place.Built)
        {
            await DrawAsync(focus: false);
        }
    }

    /// <summary>
    /// State.Changed can be raised outside the renderer's context, so the work is marshalled
    /// through InvokeAsync.
    /// </summary>
    void OnStateChanged() => InvokeAsync(async () =>
    {
        var result = State.Result;
        // A result holding the same graph only needs a re-render. A different graph is taken over
        // in full.
        if (result is not null && result.Graph != _graph)
        {
            LoadResult(result);

            if (_mapsReady)
            {
                // The Built map is already mounted, so it has to be redrawn onto
                // the new graph or it keeps showing the one that was open.
                await AnalyseAsync();
                await ProjectAsync();

                // A Focus or PathBetween view whose nodes are missing from the new graph falls
                // back to the Solution view, not an empty canvas.
                var lost = _slice.Nodes.Count == 0
                    && _at.Kind is ViewKind.Focus or ViewKind.PathBetween;

                if (lost)
                {
                    _at = new(ViewKind.Solution);
                    await ProjectAsync();
                }
            }

            StateHasChanged();
            if (_place is Place.Built)
            {
                await DrawAsync(focus: false);
            }

            return;
        }

        StateHasChanged();
    });

    /// <summary>
    /// Subscribes before loading, so a result replaced during the awaits below still reaches
    /// OnStateChanged.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The canvas beneath the screen is created once and could not be told
        // the graph had changed, so re-analysis was invisible until it did.
        State.Changed += OnStateChanged;

        // Runs before the first await, so the first render already has a graph and diagnostics.
        LoadResult(State.Result);

        // One-shot, so a later refresh does not bounce back to the example.
        if (State.TakeStartIntent() is StartIntent.SampleStory)
        {
            await OpenSampleStoryAsync();
        }

        // The saved 2D/3D choice is applied on the next draw. No draw can happen before the first
        // render creates _self.
        _use3D = await Mediator.Send(new GetRenderModeQuery());

        // Rules are stored against the opened root path, or against the solution path when there
        // is none. A load error is reported but does not stop startup.
        var rules = await Mediator.Send(new GetRulesQuery(State.RootPath ?? _graph.SolutionPath));
        _rules = rules.Rules;
        if (rules.Error is not null)
        {
            await Toast(rules.Error);
        }
    }

    /// <summary>
    /// Open the walkthrough: the story the README leads with, ending where the data
    /// leaves, against the repository's own sample. The request is matched on what
    /// the story is about and where it ends rather than its position in the
    /// catalogue, so reordering the entries does not silently change what this
    /// opens. Falls back to the first entry if that exact story is absent — a
    /// repository other than this one still gets something to show.
    /// </summary>
    async Task OpenSampleStoryAsync()
    {
        // The catalogue is queried with the current filter, which is still GraphFilter.None at
        // startup.
        var catalog = await Mediator.Send(new GetEndpointCatalogQuery(_graph, _filter));
        var entries = catalog.Groups.SelectMany(g => g.Entries).ToList();

        // Prefers the entry that creates at "/orders" and otherwise takes the first entry of any
        // group. An empty catalogue opens nothing and leaves _sampleStart unset.
        var target = entries.FirstOrDefault(e => e is not null
            && e.Route == "/orders" && e.Action == EndpointAction.Create)
            ?? entries.FirstOrDefault();

        if (target is null)
        {
            return;
        }

        // Set before ShowEndpoints renders the explorer, so it receives the note on its first
        // render.
        _sampleStart = true;
        ShowEndpoints(target.Id);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The .NET reference is created after the first render, once the component is live, and is
        // the handle every renderer callback and shortcut comes back through.
        if (firstRender)
        {
            _self = DotNetObjectReference.Create(this);
            await Renderer.RegisterShortcutsAsync(_self);
        }

        // The inset is applied by the render, so the canvas is told to resize afterwards, once its
        // element has its new width.
        if (_insetApplied != CanvasInset)
        {
            _insetApplied = CanvasInset;
            await Renderer.ResizedAsync();
        }
    }

    /// <summary>
    /// Takes over a fresh analysis, whichever way it arrived.
    /// </summary>
    void LoadResult(AnalysisResult result)
    {
        // Replaces graph, node lookup and diagnostics, but does not touch the slice or report.
        // Callers re-analyse and re-project when the maps are open.
        _graph = result.Graph;
        _nodes = _graph.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        _diagnostics = result.Diagnostics;
        _hasErrors = _diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error);

        // One decimal with invariant culture, so 12.36 seconds reads "12.4" whatever the machine's
        // locale.
        var seconds = result.Elapsed.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        var cache = result.Cache;
        // A fully cached run says so. A partly cached run counts both kinds, so 3 analysed and 7
        // reused reads "3 of 10 projects re-analysed". Anything else gives a plain timing.
        _analysisStatus = cache switch
        {
            { FullyCached: true } => "From cache · " + seconds + " s",
            { Enabled: true } c when c.ProjectsReused > 0 => $"{c.ProjectsAnalysed} of {c.ProjectsAnalysed + c.ProjectsReused} projects re-analysed · {seconds} s",
            _ => "Analysed in " + seconds + " s"
        };
    }

    /// <summary>
    /// Nothing draws anymore: the place can change, so it is taken when it was
    /// asked for rather than now.
    /// </summary>
    async Task GoToPlaceAsync(Place place)
    {
        // A change of place starts a fresh journey rather than extending one the
        // user did not see; moving between a place and its siblings is not that.
        _back.Clear();

        // The maps are entered through GoAsync, which projects and draws. The other places only
        // need a switch and a render.
        if (place is Place.Built)
        {
            await EnterMapsAsync();
        }
        else
        {
            Enter(place, remember: false);
            StateHasChanged();
        }
    }

    /// <summary>
    /// The first visit opens the map kind saved in preferences, or Solution if none is saved. Later
    /// visits resume the view being read, and both keep the current selection.
    /// </summary>
    Task EnterMapsAsync()
        => GoAsync(_mapsReady ? _at : new ViewState(Preferences.LastMap ?? ViewKind.Solution), _selectedId);

    void SetShowing(Place place, string title)
    {
        // Records the title even when the place is not on screen, so the header can show it once
        // the user returns.
        _open[place] = title;
        StateHasChanged();
    }

    async Task LeaveGoneAsync(Place place, string message)
    {
        // Only moves the user to the Overview when the place whose content disappeared is the one
        // being viewed. The message is shown either way.
        if (_place == place)
        {
            _back.Clear();
            Enter(Place.Overview, remember: false);
        }

        await Toast(message);
    }

    async Task GoAsync(ViewState state, string? selectId = null, bool focus = false)
    {
        // Entering the maps is a navigation, not a destination of its own, so going
        // to a map while you are reading a story must not sit on the tab stack and
        // need pressing back twice to get past — the first press only being the
        // same transition again.
        Enter(Place.Built, remember: false);

        // Insights are computed on the first entry to the maps and not before, so places that
        // never open the maps skip that work.
        if (!_mapsReady)
        {
            _mapsReady = true;
            await AnalyseAsync();
        }

        // The order matters. Projection fills the slice and index, the render puts the new header
        // and panels in place, and only then is the canvas mounted and the selection applied.
        _at = state;
        _selectedId = selectId;
        await ProjectAsync();
        StateHasChanged();
        await DrawAsync(focus);

        // The one view that outlives the session, so opening the app resumes
        // where you left it.
        await Preferences.SetLastMapAsync(state.Kind);
    }

    /// <summary>
    /// The data the canvas draws, and nothing more. It runs whenever the
    /// codebase or the filters change, and is deliberately kept apart from
    /// <see cref="DrawAsync"/> so it can also run while nothing is drawn yet.
    /// </summary>
    async Task ProjectAsync()
    {
        // Every field of the view state goes into the request, along with the shared filter and
        // the current grouping.
        var request = new ViewRequest(_at.Kind, _filter, _at.Project, _at.Namespace)
        {
            TypeId = _at.TypeId,
            FocusId = _at.FocusId,
            Hops = _at.Hops,
            PathFromId = _at.PathFromId,
            PathToId = _at.PathToId,
            Grouping = _grouping
        };

        // The slice is computed against the whole graph each time, with nothing carried over from
        // the previous slice.
        _slice = await Mediator.Send(new GetGraphSliceQuery(_graph, request));
        // Overlay marks are computed for the new slice. For example, marks [2, 1, 0, 2] give
        // counts (2, 1) for the legend's two rows.
        var overlay = InsightOverlay.Apply(_graph, _slice, _report, _overlay);
        _markCounts = (overlay.Marks.Count(m => m == 2), overlay.Marks.Count(m => m == 1));

        _payload = GraphPayload.From(_slice, overlay);

        // Position lookup for the new slice. ToDictionary throws if the slice repeats a node id.
        _index = _slice.Nodes
            .Select((node, i) => (node.Id, i))
            .ToDictionary(n => n.Id, n => n.i, StringComparer.Ordinal);

        // Every cluster occurs at least once by construction, so the counts
        // can describe the legend without a second pass.
        _clusterCounts = new int[_payload.ClusterNames.Length];
        // Counts nodes per cluster index in one pass. For example, Clusters [0, 1, 0] gives counts
        // [2, 1].
        foreach (var cluster in _payload.Clusters)
        {
            _clusterCounts[cluster]++;
        }

        // The view may have changed since the selection was made.
        if (_selectedId is not null && !_index.ContainsKey(_selectedId))
        {
            _selectedId = null;
        }
    }

    /// <summary>
    /// The picture, which exists only while the canvas exists and moves nothing
    /// when the data changes.
    /// </summary>
    async Task DrawAsync(bool focus)
    {
        // Before the first render there is no reference to give the renderer, so nothing is drawn.
        if (_self is null)
        {
            return;
        }

        // An empty slice clears the canvas rather than mounting nothing, and the empty-state card
        // is drawn over it.
        if (_slice.Nodes.Count == 0)
        {
            await Renderer.ClearAsync();
            return;
        }

        // The one place the 3D request is honoured, so toggling it and a graph
        // change cannot disagree about what is drawn.
        var nodes = _slice.Nodes;
        // The payload and nodes are both read before the await, so _drawn matches what was mounted
        // even if a newer projection replaces _slice meanwhile.
        var result = await Renderer.MountAsync(_canvas, _payload, _self, _use3D);
        _drawn = nodes;
        // The renderer reports the mode it actually started in. A failed 3D start falls back to 2D
        // and shows the renderer's error.
        if (_use3D && result.Mode != "3d")
        {
            // A screen that silently shows you something you did not ask for is
            // worse than one that refuses, so the reason is shown and the choice
            // is put back where the reader can see it.
            _use3D = false;
            StateHasChanged();
            await Toast("The 3D view could not start, so this stays in 2D. " + result.Error);
        }

        // The camera survives a refresh, so the layout has to follow it or the
        // selection asks for a node the new picture put somewhere else.
        if (_selectedId is not null && _index.TryGetValue(_selectedId, out var i))
        {
            // Focus moves the camera to the node; plain select highlights it where it already is.
            if (focus)
            {
                await Renderer.FocusAsync(i);
            }
            else
            {
                await Renderer.SelectAsync(i);
            }
        }
    }

    /// <summary>
    /// A breadcrumb, clickable where it does not name the view it stands for.
    /// </summary>
    sealed record Crumb(string Label, Func<Task>? Go);

    /// <summary>
    /// Shows an ellipsis for a null id or one the graph no longer holds.
    /// </summary>
    string NameOf(string? id)
        => id is not null && _nodes.TryGetValue(id, out var node) ? node.Name : "…";

    List<Crumb> Breadcrumbs()
    {
        // The solution crumb always comes first and returns to the Solution view.
        var list = new List<Crumb>
        {
            new(_graph.SolutionName, () => GoAsync(new(ViewKind.Solution)))
        };

        switch (_at.Kind)
        {
            case ViewKind.Namespaces:
                list.Add(new(_at.Project ?? "All namespaces", null));
                break;
            case ViewKind.Types:
                // A Types view with no namespace is read across a whole project, or across all
                // types when no project is set either.
                if (_at.Namespace is null)
                {
                    list.Add(new(_at.Project ?? "All types", null));
                    break;
                }

                // Copied into a local so the crumb's lambda keeps this project rather than reading
                // _at when clicked.
                var project = _at.Project;
                list.Add(new(project ?? "All namespaces", () => GoAsync(new(ViewKind.Namespaces, Project: project))));
                // An empty namespace string is the global namespace.
                list.Add(new(_at.Namespace.Length == 0 ? "(global)" : _at.Namespace, null));
                break;
            case ViewKind.CallGraph:
                if (_at.TypeId is null)
                {
                    list.Add(new("All calls", null));
                    break;
                }

                list.Add(new("Calls", () => GoAsync(new(ViewKind.CallGraph))));
                list.Add(new(NameOf(_at.TypeId), null));
                break;
            case ViewKind.Flows:
                list.Add(new("Flows", null));
                break;
            case ViewKind.Focus:
                list.Add(new("Focus · " + NameOf(_at.FocusId), null));
                break;
            case ViewKind.PathBetween:
                list.Add(new("Path · " + NameOf(_at.PathFromId) + " → " + NameOf(_at.PathToId), null));
                break;
        }

        // When the solution crumb is the only one, it names the current view, so it is made
        // non-clickable.
        if (list.Count == 1)
        {
            list[0] = list[0] with { Go = null };
        }

        return list;
    }

    async Task SelectAsync(int? index)
    {
        // The renderer gives positions, and the selection is kept as an id. A null index clears
        // both.
        _selectedId = index is { } i ? _slice.Nodes[i].Id : null;
        await Renderer.SelectAsync(index);
    }

    /// <summary>
    /// Called from the renderer when a box is clicked, so the inspector opens.
    /// </summary>
    [JSInvokable]
    public Task OnNodeSelected(int index)
        => InvokeAsync(() =>
        {
            // The index is a position in the slice the renderer was last mounted with, which a
            // newer _slice may already have replaced while its mount is awaited.
            _selectedId = _drawn[index].Id;
            // InvokeAsync brings the JavaScript call onto the renderer's context before state is
            // changed.
            StateHasChanged();
        });

    [JSInvokable]
    public Task OnSelectionCleared()
        => InvokeAsync(() =>
        {
            // The renderer cleared its own highlight, so only the inspector needs closing.
            _selectedId = null;
            StateHasChanged();
        });

    [JSInvokable]
    public Task OnNodeActivated(int index)
        => InvokeAsync(async () =>
        {
            // Double-clicks use the same last-mounted positions as single clicks.
            await DrillAsync(_drawn[index]);
            StateHasChanged();
        });

    [JSInvokable]
    public Task OnShortcut(string shortcut)
        => InvokeAsync(async () =>
        {
            // Branches are tried in order, and the first match wins. Named shortcuts come first.
            // Any other string dismisses the topmost layer: presentation, then palette, then
            // panel, then the current explorer's own Escape, then the map selection.
            if (shortcut == "palette")
            {
                // Opening the palette from the keyboard is a plain search, so any pending path
                // start is dropped.
                _pathFrom = null;
                _palette = !_palette;
            }
            else if (shortcut.StartsWith("place", StringComparison.Ordinal)
                && int.TryParse(shortcut.AsSpan(5), out var number)
                && number >= 1 && number <= 4)
            {
                _palette = false;
                await GoToPlaceAsync((Place)(number - 1));
            }
            else if (shortcut == "back")
            {
                await BackAsync();
            }
            else if (shortcut == "copy")
            {
                await CopyPictureAsync();
            }
            else if (_presenting)
            {
                _presenting = false;
            }
            else if (_palette)
            {
                _palette = false;
                _pathFrom = null;
            }
            else if (_panel != Panel.None)
            {
                _panel = Panel.None;
            }
            else if (_place == Place.Does)
            {
                _explorer?.HandleEscape();
            }
            else if (_place == Place.Keeps)
            {
                _lookup?.HandleEscape();
            }
            else if (_selectedId is not null)
            {
                await SelectAsync(null);
            }

            StateHasChanged();
        });

    /// <summary>
    /// What a double-click does depends on what is being read: a different
    /// question about the same thing, not just the next view down.
    /// </summary>
    Task DrillAsync(GraphNode node)
    {
        // In a neighbourhood, double-clicking a neighbour hands the focus to it.
        if (_at.Kind == ViewKind.Focus)
        {
            // Double-clicking the focused node itself does nothing.
            return node.Id == _at.FocusId ? Task.CompletedTask : FocusOnAsync(node);
        }

        // Projects open their namespaces, namespaces open their types within the current project,
        // packages do nothing, and everything else opens in the editor.
        return node.Kind switch
        {
            NodeKind.Project => GoAsync(new(ViewKind.Namespaces, Project: node.Name)),
            NodeKind.Namespace => GoAsync(new(ViewKind.Types, _at.Project, node.Namespace)),
            NodeKind.Package => Task.CompletedTask,
            _ => OpenInEditorAsync(node)
        };
    }

    /// <summary>
    /// Reframes around a thing. A namespace cannot be centred.
    /// </summary>
    Task FocusOnAsync(GraphNode node)
        => node.Kind is NodeKind.Namespace
            ? Toast("Focus works on projects, types, members and endpoints.")
            : GoAsync(
                new(ViewKind.Focus, FocusId: node.Id, Hops: _at.Kind == ViewKind.Focus ? _at.Hops : 1),
                node.Id);

    /// <summary>
    /// Shows what one type does and what calls it.
    /// </summary>
    Task ShowCallGraphAsync(GraphNode type)
        => GoAsync(new(ViewKind.CallGraph, TypeId: type.Id));

    /// <summary>
    /// Namespaces cannot be path ends. Anything else becomes the path start, and the palette opens
    /// to pick the other end.
    /// </summary>
    Task StartPathFrom(GraphNode node)
    {
        if (node.Kind is NodeKind.Namespace)
        {
            return Toast("Paths run between projects, types, members and endpoints.");
        }

        _pathFrom = node;
        _palette = true;
        return Task.CompletedTask;
    }

    void OpenPalette(bool pickPath)
    {
        // A plain search drops any pending path start. A path pick keeps it for PickAsync.
        if (!pickPath)
        {
            _pathFrom = null;
        }

        _palette = true;
    }

    async Task NavigateToAsync(GraphNode node)
    {
        // Already drawn, so point at it rather than redrawing: a redraw would
        // refit the camera over the work being done.
        if (_place == Place.Built && _index.TryGetValue(node.Id, out var selected))
        {
            _selectedId = node.Id;
            StateHasChanged();
            await Renderer.FocusAsync(selected);
            return;
        }

        // Members go to the call graph of their containing type, endpoints, background work and
        // messages go to Flows, and anything unlisted goes to Types.
        var target = node.Kind switch
        {
            NodeKind.Project or NodeKind.Package => new ViewState(ViewKind.Solution),
            NodeKind.Namespace => new ViewState(ViewKind.Namespaces),
            NodeKind.Endpoint or NodeKind.Operation or NodeKind.Message => new ViewState(ViewKind.Flows),
            _ when node.IsMember => new ViewState(ViewKind.CallGraph, TypeId: node.ContainerId),
            _ => new ViewState(ViewKind.Types)
        };

        // The target is assembled once and reused when the filter is lifted
        // below — writing it out again there is how the two copies have to be
        // kept in step by hand, and they once got out of step.
        await GoAsync(target, node.Id, focus: true);

        // No filter is ever put on for you, so the only reason the thing is
        // missing is one the reader turned on. Lifting it and going again is
        // cheaper than explaining.
        if (_selectedId is null && _filter.ActiveCount > 0)
        {
            _filter = GraphFilter.None;
            await GoAsync(target, node.Id, focus: true);
        }

        // Still missing after any retry: the node is not in that view at all.
        if (_selectedId is null)
        {
            await Toast($"{node.Name} is not part of the {target.Kind} view.");
        }
    }

    async Task PickAsync(GraphNode node)
    {
        _palette = false;

        // Picking the second end of a path is a different command from asking
        // where something goes, so it is checked first.
        if (_pathFrom is { } from)
        {
            _pathFrom = null;

            if (node.Kind is NodeKind.Namespace)
            {
                await Toast("Paths run between projects, types, members and endpoints.");
                return;
            }

            await GoAsync(new(ViewKind.PathBetween, PathFromId: from.Id, PathToId: node.Id));
            return;
        }

        // The front door is the thing to open rather than a map to read — the
        // heading a story hangs off.
        if (node.IsEntry)
        {
            ShowEndpoints(node.Id);
            return;
        }

        await NavigateToAsync(node);
    }

    /// <summary>Open what the palette picked instead of searching again.</summary>
    void PickEndpoint(EndpointEntry entry)
    {
        _palette = false;
        ShowEndpoints(entry.Id);
    }

    void PickThing(StoredHit hit)
    {
        _palette = false;
        ShowInformation(hit.Thing.Id, hit.Part?.Key);
    }

    void PickAccess(AccessName name)
    {
        _palette = false;
        ShowAccess(name.Filter);
    }

    async Task RunCommandAsync(string command)
    {
        // The palette closes and any path start is dropped first. An unknown command does nothing
        // more.
        _palette = false;
        _pathFrom = null;

        switch (command)
        {
            case "solution":
                await GoAsync(new(ViewKind.Solution));
                break;
            case "namespaces":
                await GoAsync(new(ViewKind.Namespaces));
                break;
            case "types":
                await GoAsync(new(ViewKind.Types));
                break;
            case "calls":
                await GoAsync(new(ViewKind.CallGraph));
                break;
            case "flows":
                await GoAsync(new(ViewKind.Flows));
                break;
            case "overview":
                await GoToPlaceAsync(Place.Overview);
                break;
            case "information":
                await GoToPlaceAsync(Place.Keeps);
                break;
            case "endpoints":
                await GoToPlaceAsync(Place.Does);
                break;
            case "built":
                await GoToPlaceAsync(Place.Built);
                break;
            case "reading":
                // Opens the reading panel directly, unlike the header button, which toggles it.
                _panel = Panel.Reading;
                break;
            case "copy-picture":
                await CopyPictureAsync();
                break;
            case "save-picture":
                await SavePictureAsync();
                break;
            case "present":
                Present();
                break;
            case "fit":
                if (_place is Place.Built)
                {
                    await Renderer.FitAsync();
                }
                break;
            case "toggle-3d":
                if (_place is not Place.Built)
                {
                    // The 3D switch only makes sense on the maps, so they are entered first.
                    await EnterMapsAsync();
                }
                await SetRenderModeAsync(!_use3D);
                break;
            case "cycles":
                // The overlay commands change only the kind, keeping the metric and
                // public-inclusion settings. SetOverlayAsync redraws through GoAsync, which also
                // brings the user to the maps.
                await SetOverlayAsync(_overlay with { Kind = InsightKind.Cycles });
                break;
            case "rules":
                await SetOverlayAsync(_overlay with { Kind = InsightKind.RuleViolations });
                break;
            case "hotspots":
                await SetOverlayAsync(_overlay with { Kind = InsightKind.Hotspots });
                break;
            case "dead-code":
                await SetOverlayAsync(_overlay with { Kind = InsightKind.DeadCode });
                break;
            case "overlay-off":
                await SetOverlayAsync(OverlayRequest.None);
                break;
            case "communities":
                // Toggles between the two groupings and redraws.
                await SetGroupingAsync(_grouping == Grouping.Communities ? Grouping.Declared : Grouping.Communities);
                break;
            case "refresh":
                await State.RefreshAsync();
                break;
            case "clear-filters":
                await SetFilter(GraphFilter.None);
                break;
            case "close":
                State.Close();
                break;
        }
    }

    // Can be called without the explorer ever having rendered — a palette
    // command reached before opening the place — so a thrown reference where
    // the content was expected is not the worst outcome here, but it is
    // needless.

    Task CopyPictureAsync() => _place switch
    {
        Place.Does when _explorer is not null => _explorer.CopyPictureAsync(),
        Place.Keeps when _lookup is not null => _lookup.CopyPictureAsync(),
        _ => Task.CompletedTask
    };

    Task SavePictureAsync() => _place switch
    {
        Place.Does when _explorer is not null => _explorer.SavePictureAsync(),
        Place.Keeps when _lookup is not null => _lookup.SavePictureAsync(),
        _ => Task.CompletedTask
    };

    /// <summary>
    /// All the window, for showing what you are doing to somebody else, with the
    /// chrome gone and said how to get out rather than left for the reader to find.
    /// </summary>
    void Present()
    {
        // Presentation needs something being shown, which only the explorer places report.
        if (Showing is null)
        {
            return;
        }

        _presenting = true;
        _presentHint = true;
        _panel = Panel.None;
        _palette = false;
        StateHasChanged();

        // Said once at the beginning rather than parked above the work, which
        // would be chrome returned on top of the thing it made way for.
        _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ => InvokeAsync(() =>
        {
            _presentHint = false;
            StateHasChanged();
        }));
    }

    async Task OpenInEditorAsync(GraphNode node)
    {
        // Nodes with no source file get a message instead of an editor call.
        if (node.FilePath is null)
        {
            await Toast($"{node.Name} has no source file to open.");
            return;
        }

        // The command returns an error message, or null when the editor opened, and the message is
        // shown as a toast.
        var error = await Mediator.Send(new OpenInEditorCommand(node.FilePath, node.Line));
        if (error is not null)
        {
            await Toast(error);
        }
    }

    void Toggle(Panel panel)
    {
        // Pressing the open panel's button again closes it, and any other button switches to that
        // panel.
        _panel = _panel == panel ? Panel.None : panel;
    }

    Task Notify(string message) => Toast(message, good: true);

    Task Toast(string message) => Toast(message, good: false);

    Task Toast(string message, bool good)
    {
        _toast = message;
        _toastGood = good;
        StateHasChanged();

        // Each toast clears itself after six seconds, but only if it is still the message showing,
        // so a newer message is not removed by an older timer.
        _ = Task.Delay(TimeSpan.FromSeconds(6)).ContinueWith(_ => InvokeAsync(() =>
        {
            if (_toast == message)
            {
                _toast = null;
                StateHasChanged();
            }
        }));

        return Task.CompletedTask;
    }

    void DismissToast()
    {
        // The local toast is dismissed first, and the refresh error only when no local toast is
        // showing. The click's own re-render updates the screen.
        if (_toast is not null)
        {
            _toast = null;
            return;
        }

        State.DismissRefreshError();
    }

    /// <summary>
    /// Colour and thickness for each edge kind. Any kind not listed is drawn as a thin "Uses" line.
    /// </summary>
    static (string Label, string Color, string Height) EdgeLegend(EdgeKind kind) => kind switch
    {
        EdgeKind.Inherits => ("Inherits", "#a0a0b4", "2px"),
        EdgeKind.Implements => ("Implements", "#6d6d82", "1.5px"),
        EdgeKind.ProjectReference => ("Project reference", "#8f8fa3", "2px"),
        EdgeKind.PackageReference => ("Package reference", "#4d4d5e", "1px"),
        EdgeKind.Calls => ("Calls", "#7f7f96", "1.5px"),
        EdgeKind.InjectedInto => ("Injected into", "#60a5fa", "1.5px"),
        EdgeKind.RegisteredAs => ("Registered as", "#2dd4bf", "1.5px"),
        EdgeKind.HandledBy => ("Handled by", "#a78bfa", "2px"),
        EdgeKind.PublishedTo => ("Published to", "#f472b6", "2px"),
        EdgeKind.Sends => ("Sends", "#fbbf24", "2px"),
        EdgeKind.RoutesTo => ("Routes to", "#34d399", "2px"),
        _ => ("Uses", "#4d4d5e", "1px")
    };

    /// <summary>
    /// The declared groupings a concern's projection is organised by, where it
    /// has them.
    /// </summary>
    string DeclaredGroupLabel => _at.Kind switch
    {
        ViewKind.Namespaces => "Projects",
        ViewKind.CallGraph => "Types",
        _ => "Namespaces"
    };

    /// <summary>
    /// Communities apply only when chosen and when the current view supports them. Otherwise the
    /// declared title is used even while the choice is kept.
    /// </summary>
    bool GroupedByCommunity => _grouping == Grouping.Communities && GraphProjector.SupportsCommunities(_at.Kind);

    /// <summary>
    /// The title of the grouping the legend lists.
    /// </summary>
    string ClusterTitle => GroupedByCommunity ? "Communities" : _at.Kind switch
    {
        ViewKind.Solution => "Layers",
        ViewKind.Namespaces => "Projects",
        ViewKind.CallGraph => "Types",
        ViewKind.Types or ViewKind.Flows => "Namespaces",
        _ => "Groups"
    };

    /// <summary>
    /// The header count adds dependency cycles and rule violations from the report.
    /// </summary>
    int IssueCount => _report.Cycles.Count + _report.Violations.Count;

    /// <summary>
    /// Describes the hotspot metric. Any metric not listed is described as complexity.
    /// </summary>
    string HotspotLabel => _overlay.Metric switch
    {
        HotspotMetric.Centrality => "Size and heat by how much depends on it",
        HotspotMetric.Fanout => "Size and heat by how much it depends on",
        HotspotMetric.Lines => "Size and heat by lines of code",
        _ => "Size and heat by complexity"
    };

    (string Swatch, string Line, string First, string Second) OverlayKey => _overlay.Kind switch
    {
        InsightKind.Cycles => ("#fb5a74", "#7c2c3a", "In a dependency cycle", "Contains or belongs to one"),
        InsightKind.RuleViolations => ("#fbbf24", "#7a5c14", "Breaks a rule", "Contains or belongs to one"),
        _ => ("#e6e9f2", "#7d8496", "Nothing refers to it", _overlay.IncludePublic ? "Public, or holds a candidate" : "Holds a candidate")
    };

    /// <summary>
    /// The legend hint for the view kind. Kinds not listed get the editor hint, matching
    /// DrillAsync's default.
    /// </summary>
    string Hint => _at.Kind switch
    {
        ViewKind.Solution => "Double-click a project to see its namespaces.",
        ViewKind.Namespaces => "Double-click a namespace to see its types.",
        ViewKind.Focus => "Double-click a node to move the focus to it.",
        ViewKind.Flows => "Endpoints, messages, handlers and the services wired into them.",
        ViewKind.PathBetween => "Read left to right: each step depends on the next.",
        _ => "Double-click to open in your editor."
    };

    /// <summary>
    /// The reason given for an empty view when there is neither a notice nor an active filter.
    /// </summary>
    string EmptyReason => _at.Kind switch
    {
        ViewKind.CallGraph => "No calls between members were found here.",
        ViewKind.Flows => "No dependency injection, mediator or endpoint wiring was found in this codebase.",
        _ => "This view has no nodes."
    };

    /// <summary>
    /// The Insights panel sits over the left of a 2D map, so the canvas is narrowed to clear it. In
    /// 3D it is not narrowed.
    /// </summary>
    bool CanvasInset => _panel is Panel.Insights && !_use3D;

    Task SetOverlayAsync(OverlayRequest overlay)
    {
        // An overlay change re-projects and redraws the current view, keeping the selection.
        _overlay = overlay;
        return RedrawAsync();
    }

    Task SetGroupingAsync(Grouping grouping)
    {
        // Grouping changes the projection itself, so it goes through the same full redraw.
        _grouping = grouping;
        return RedrawAsync();
    }

    /// <summary>
    /// Re-running GoAsync with the current view also enters the maps and saves the map kind.
    /// </summary>
    Task RedrawAsync() => GoAsync(_at, _selectedId);

    async Task SetRulesAsync(IReadOnlyList<ArchitectureRule> rules)
    {
        // The new rules are used at once even if saving fails. Insights are recomputed and redrawn
        // before the error is shown.
        _rules = rules;
        var error = await Mediator.Send(new SaveRulesCommand(State.RootPath ?? _graph.SolutionPath, rules));
        await AnalyseAsync();
        await RedrawAsync();

        if (error is not null)
        {
            await Toast(error);
        }
    }

    async Task ResetRulesAsync()
    {
        // Resetting returns the rules now in force, and insights are recomputed against them.
        _rules = await Mediator.Send(new ResetRulesCommand(State.RootPath ?? _graph.SolutionPath));
        await AnalyseAsync();
        await RedrawAsync();
    }

    async Task SetRenderModeAsync(bool use3D)
    {
        // Choosing the mode already in use does nothing, so neither a redraw nor a save happens.
        if (_use3D == use3D)
        {
            return;
        }

        // The canvas has to be taken down before the other renderer is built
        // onto its element, and nothing is lost doing so: the camera is kept.
        _use3D = use3D;
        StateHasChanged();
        // Drawing with focus keeps the selected node centred after the switch.
        await DrawAsync(focus: true);

        // DrawAsync sets _use3D back to false when 3D failed to start, so only a mode that
        // actually took is saved.
        if (_use3D == use3D)
        {
            await Mediator.Send(new SetRenderModeCommand(use3D));
        }
    }

    async Task AnalyseAsync()
    {
        // A failure leaves an empty report and a toast, so the maps still draw without insight
        // marks.
        try
        {
            _report = await Mediator.Send(new GetInsightsQuery(_graph, _rules));
        }
        catch (Exception error)
        {
            _report = InsightReport.Empty;
            await Toast("Insights could not be computed: " + error.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribes first, so a late analysis cannot reach a disposed component.
        State.Changed -= OnStateChanged;

        try
        {
            // Unmounting is a JavaScript call, which throws once the browser side has
            // disconnected.
            await Renderer.UnmountAsync();
        }
        catch (JSDisconnectedException)
        {
            // The page is already gone, so there is nothing left to unmount.
        }

        // Releases the handle the renderer used to call back. It is null when the component never
        // rendered.
        _self?.Dispose();
    }

    /// <summary>
    /// One map view. It is a record so that with-expressions can copy it with a field changed, and
    /// Hops defaults to one step.
    /// </summary>
    sealed record ViewState(
        ViewKind Kind,
        string? Project = null,
        string? Namespace = null,
        string? TypeId = null,
        string? FocusId = null,
        int Hops = 1,
        string? PathFromId = null,
        string? PathToId = null);

    /// <summary>
    /// The panels that can be open. None means no panel is open.
    /// </summary>
    enum Panel
    {
        None,
        Diagnostics,
        Filters,
        Insights,
        Reading
    }
}
