using CodeConstellation.App.Components.Share;
using CodeConstellation.App.Components.Shared;
using CodeConstellation.App.Features.Endpoints;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;
using MediatR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Information;

/// <summary>
/// Browse what an application keeps, then widen into whatever touches it.
/// </summary>
/// <para>
/// The list on the left is the <b>storage catalog</b>: the kinds of stored information the
/// endpoints are seen reading or saving. Selecting one shows its <b>picture</b>, optionally narrowed
/// to a <b>part</b> (a table, a setting), with the endpoints that can change it on the <b>left</b>
/// and the ones that read it on the <b>right</b>. A row of pills narrows the picture by <b>who is
/// allowed</b> to call those endpoints.
/// </para>
/// <para>
/// <b>Narrowing:</b> a selection that a rescan or the filters take away is <b>cleared, with a note
/// of why</b>, rather than left selecting nothing. A narrowing by who is allowed that would leave
/// nothing gives way.
/// </para>
public class InformationExplorer : ComponentBase, IDisposable
{
    /// <summary>
    /// The id of the group of stored information whose kind the code does not name.
    /// </summary>
    internal const string UnnamedId = "?";

    private CodeGraph? _graph;
    private GraphFilter? _filter;
    private int _opened;
    private bool _loaded;

    private StoredCatalog _catalog = StoredCatalog.Empty;
    private StoredThing? _thing;
    /// <summary>
    /// Whether the selection is the unnamed group rather than a stored thing. <see cref="_thing"/>
    /// then holds a stand-in thing (it lists every unnamed use), but nothing there can be
    /// called stored information: no access narrowing is offered, and a part is never matched.
    /// </summary>
    private bool _unnamed;
    private string? _partKey;
    private StoredPart? _part;
    private string? _endpointId;
    private LookupView? _view;
    private AccessFilter? _access;
    private string _search = "";
    private string _summary = "";
    private string _who = "";
    //why the last selection was cleared, held until the next one replaces it
    private string? _gone;
    private string? _told;

    private static readonly AccessKind[] AllKinds =
        [AccessKind.Whoever, AccessKind.Authenticated, AccessKind.AuthorisedRoles, AccessKind.AuthorisedPolicy, AccessKind.Unknown];

    [Inject]
    ReaderPreferences Preferences { get; set; } = null!;

    [Inject]
    IMediator Mediator { get; set; } = null!;

    private bool Technical => Preferences.Technical;

    /// <summary>
    /// The kinds of access that at least one endpoint touching the selection has.
    /// </summary>
    private IReadOnlyList<AccessKind> Kinds => _thing is not null
        ? AllKinds.Where(kind => _thing.Uses.Select(u => u.Endpoint).Concat(_thing.Starters.Select(s => s.Endpoint))
            .Any(e => e.Access.Kind == kind)).ToList()
        : new List<AccessKind>();

    /// <summary>
    /// The code graph whose stored information is shown.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public CodeGraph Graph { get; set; } = null!;

    /// <summary>
    /// The active graph filter: endpoints it hides are left out of the catalog.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public GraphFilter Filter { get; set; } = GraphFilter.None;

    /// <summary>
    /// Opens this stored thing as soon as the catalog loads (or right away, if it already has).
    /// </summary>
    [Parameter]
    public string? OpenId { get; set; }

    /// <summary>
    /// Bumped to replay <see cref="OpenId"/>, even when its value is the same again.
    /// </summary>
    [Parameter]
    public int OpenRequest { get; set; }

    /// <summary>
    /// Focuses this part of the stored thing as soon as the catalog loads: the URL's
    /// <c>part</c> parameter.
    /// </summary>
    [Parameter]
    public string? OpenPart { get; set; }

    /// <summary>
    /// A step of an endpoint that reads or writes this stored thing was chosen, to open in the
    /// storyboard.
    /// </summary>
    [Parameter]
    public EventCallback<StoryRequest> OnOpenStory { get; set; }
    [Parameter] public EventCallback<string> OnNotice { get; set; }
    [Parameter] public EventCallback<string> OnProblem { get; set; }

    /// <summary>
    /// Hides the list and fills the window with the picture: the frame to show someone else.
    /// </summary>
    [Parameter]
    public bool Presenting { get; set; }

    /// <summary>
    /// Asks to start or stop presenting, from the picture's own button.
    /// </summary>
    [Parameter]
    public EventCallback OnPresent { get; set; }

    private PictureShare? _share;

    /// <summary>
    /// Puts the picture on the clipboard, from the deck's own picture button.
    /// </summary>
    public Task CopyPictureAsync() => _share?.CopyAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Saves the picture as a PNG, from the deck's picture button.
    /// </summary>
    public Task SavePictureAsync() => _share?.SaveAsync() ?? Task.CompletedTask;

    /// <summary>
    /// The name of the stored thing on screen changed (null when nothing is shown): the name for
    /// the window title.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnShowing { get; set; }

    /// <summary>
    /// The stored thing on screen vanished after a rescan or a filter change: the sentence saying why.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnGone { get; set; }

    protected override void OnInitialized()
    {
        // Unsubscribed in Dispose; the preferences service can outlive this component.
        Preferences.Changed += OnPreferencesChanged;
    }

    /// <summary>
    /// Redraws when the reader switches technical detail on or off.
    /// </summary>
    private void OnPreferencesChanged() => _ = InvokeAsync(StateHasChanged);

    protected override async Task OnParametersSetAsync()
    {
        //the catalog is work: only once the program source has arrived or the filters have
        //changed. Either can empty what is showing.
        if (!ReferenceEquals(Graph, _graph) || !ReferenceEquals(Filter, _filter))
        {
            _graph = Graph;
            _filter = Filter;
            var query = new GetStoredCatalogQuery(Graph, Filter);
            var catalog = await Mediator.Send(query);
            //a catalog read for a graph or filter that has since changed is late: the newer one is shown
            if (!ReferenceEquals(query.Graph, _graph) || !ReferenceEquals(query.Filter, _filter)) return;
            _catalog = catalog;
            _loaded = true;
            if (_unnamed)
            {
                //the unnamed group also ceases when a rescan finds all of it named after all
                if (_catalog.Unnamed.Count > 0) ShowUnnamed();
                else Clear("Everything stored can now be named.");
            }
            else if (_thing is not null)
            {
                //held by id: a rescan builds new records even for the same thing
                var name = _thing.Name;
                // Matched by Id rather than by reference, because the new catalog holds fresh
                // records even for a thing that survived the rescan. The name is taken before
                // Clear, which sets _thing to null.
                var kept = _catalog.Things.FirstOrDefault(t => t.Id == _thing.Id);
                // The part and the open endpoint carry over only if they still exist on the new
                // record; Show drops either one quietly when it no longer matches.
                if (kept is not null) Show(kept, _partKey, keepEndpoint: true);
                else
                {
                    Clear($"The {name} is no longer stored information in the code, or the filters now hide what uses it.");
                    // The reason is read from _gone after Clear has set it, so Clear must run
                    // first; a cleared unnamed group raises no OnGone, only the note in the empty
                    // picture.
                    await OnGone.InvokeAsync(_gone);
                }
            }
        }

        //from the URL once the catalog exists, a counter so the same thing can be opened again
        if (OpenRequest != _opened)
        {
            _opened = OpenRequest;
            // The unnamed id opens the group only while the catalog still has unnamed uses. An
            // unknown id, or a null one, leaves the selection as it was rather than clearing it.
            if (OpenId == UnnamedId && _catalog.Unnamed.Count > 0) ShowUnnamed(keep: false);
            else if (OpenId is not null)
            {
                var thing = _catalog.Things.FirstOrDefault(t => t.Id == OpenId);
                // OpenPart is applied only together with OpenId; a part key that does not belong
                // to this thing falls back to showing the whole thing.
                if (thing is not null) Show(thing, OpenPart, keepEndpoint: false);
            }
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Compares names, not ids, so OnShowing fires only when the title would actually change.
        // It fires with null once when the selection is cleared. It runs after render, so the
        // title follows what is already on screen.
        if (_thing?.Name != _told)
        {
            _told = _thing?.Name;
            await OnShowing.InvokeAsync(_told);
        }
    }

    /// <summary>
    /// One press of Escape backs out one layer, innermost first: the open endpoint's panel,
    /// then the part in focus, then the access narrowing; whether anything was open is told
    /// back, so the deck can handle Escape itself otherwise.
    /// </summary>
    /// <returns>True if it backed out; false, so Escape is left to do its own job.</returns>
    public bool HandleEscape()
    {
        // The order is the order of layers, innermost first. Each press clears exactly one of
        // them, and the later branches are only reached once the earlier layers are empty.
        if (_endpointId is not null) _endpointId = null;
        else if (_partKey is not null) PickPart(null);
        else if (_access is not null) Narrow(null);
        else return false;
        // The caller is a key handler outside the render cycle, so the redraw has to be asked for
        // here.
        StateHasChanged();
        return true;
    }

    private void Select(StoredHit hit) => Show(hit.Thing, hit.Part?.Key);

    /// <summary>
    /// A link from the picture to another stored thing: selects it as a click on it in the list
    /// would.
    /// </summary>
    private void SelectById(string thingId)
    {
        var thing = _catalog.Things.FirstOrDefault(t => t.Id == thingId);
        if (thing is not null) Show(thing, null);
    }

    private void SelectUnnamed() => ShowUnnamed(keep: false);

    private void ShowUnnamed(bool keep = true)
    {
        var uses = _catalog.Unnamed;
        _unnamed = true;
        _gone = null;
        // A fresh record each time, under UnnamedId, built from the current catalog's unnamed
        // uses. It has no parts and no starters, so the access pills and part focus never find
        // anything to act on.
        _thing = new StoredThing(UnnamedId, "information that could not be named", "") { Uses = uses };
        _partKey = null;
        _part = null;
        //nothing unnamed has a confirmed access, so no narrowing applies
        _access = null;
        _who = "";
        _view = StoredCatalog.Narrow(_thing, null, null);
        _summary = (uses.Count == 1 ? "1 story reads or saves" : $"{uses.Count} stories read or save") +
                   " stored information without the code saying what it is. Open a story to see the step in question.";
        // The open endpoint stays open only when asked to keep it and that endpoint still uses the
        // group; a click in the list passes keep false, which always closes the panel.
        _endpointId = keep && _endpointId is not null && _thing.Uses.Any(u => u.Endpoint.Id == _endpointId)
            ? _endpointId
            : null;
    }

    private void Show(StoredThing thing, string? partKey, bool keepEndpoint = false)
    {
        _unnamed = false;
        _gone = null;
        _thing = thing;
        // Parts can nest, so the key is looked up in the flattened tree. A key that matches
        // nothing leaves both _part and _partKey null, which means the whole thing is shown.
        _part = partKey is null ? null : StoredCatalog.Flatten(thing.Parts).FirstOrDefault(p => p.Key == partKey);
        // Taken from the found part, never from the argument, so _partKey is never left holding a
        // key with no part behind it.
        _partKey = _part?.Key;

        //should the narrowing leave no endpoint touching this thing, it gives way on the spot:
        //nothing gets hidden here that tells nobody why
        if (_access?.Kind is { } kind && !thing.Uses.Select(u => u.Endpoint).Concat(thing.Starters.Select(s => s.Endpoint))
                .Any(e => e.Access.Kind == kind))
            _access = null;

        // The view is rebuilt last, after the part and access have settled, so it always reflects
        // both.
        _view = StoredCatalog.Narrow(thing, _partKey, _access);
        _summary = StoredCatalog.Summary(thing);
        _who = StoredCatalog.Who(thing, _partKey);
        // The panel survives only if the endpoint still uses this thing; a starter-only endpoint
        // has no use and would find no panel to render.
        _endpointId = keepEndpoint && _endpointId is not null && thing.Uses.Any(u => u.Endpoint.Id == _endpointId)
            ? _endpointId
            : null;
    }

    /// <summary>
    /// Focuses exactly one part of what is shown, or lifts the focus.
    /// </summary>
    private void PickPart(string? partKey)
    {
        // Does nothing for the unnamed group or when nothing is selected; the group has no parts
        // to focus.
        if (_thing is not null && !_unnamed) Show(_thing, partKey, keepEndpoint: true);
    }

    private void Clear(string notice)
    {
        // Clears the selection but leaves _access, _summary and _who in place; Show and
        // ShowUnnamed set them again before anything reads them.
        _thing = null;
        _view = null;
        _partKey = null;
        _part = null;
        _endpointId = null;
        _unnamed = false;
        // Shown in the empty picture until the next Show or ShowUnnamed resets it to null.
        _gone = notice;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Presenting ? "calm fixed inset-0 z-[35]" : "fixed inset-x-0 bottom-0 top-[7.25rem] z-[25]");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex h-full gap-4 " + (Presenting ? "px-12 pb-8 pt-10" : "px-6 pb-6 pt-3"));
        // Until the first catalog arrives there is nothing to list, and an empty catalog would
        // wrongly claim nothing stored was found.
        if (!_loaded)
        {
            builder.OpenComponent<Spinner>(4);
            builder.AddComponentParameter(5, "Label", "Reading what the application keeps…");
            builder.AddComponentParameter(6, "Class", "m-auto text-body");
            builder.CloseComponent();
        }
        else if (_catalog.Things.Count == 0 && _catalog.Unnamed.Count == 0)
        {
            builder.OpenComponent<QuietState>(7);
            builder.AddComponentParameter(8, "Class", "m-auto");
            builder.AddComponentParameter(9, "Label", "Information");
            builder.AddComponentParameter(10, "Title", "Nothing stored was found");
            builder.AddComponentParameter(11, "Icon", "vault");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(13, "p");
                content.AddMarkupContent(14, "This looks for the records an application keeps: whatever its endpoints are seen reading from or saving to stored information. None of this codebase's endpoints were seen doing either");
                // The remark about filters is added only when some filter is active, since only
                // then could the filters be the reason.
                content.AddContent(15, Filter.ActiveCount > 0 ? ", or the active filters hide them" : "");
                content.AddMarkupContent(16, ".");
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            if (!Presenting)
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "w-[18.5rem] shrink-0 animate-rise");
                builder.OpenComponent<ThingList>(19);
                builder.AddComponentParameter(20, "Catalog", _catalog);
                builder.AddComponentParameter(21, "Search", _search);
                // The unnamed group has an id of its own, but the list marks it through
                // UnnamedSelected, so no named row lights up for it.
                builder.AddComponentParameter(22, "SelectedId", _unnamed ? null : _thing?.Id);
                builder.AddComponentParameter(23, "PartKey", _partKey);
                builder.AddComponentParameter(24, "UnnamedSelected", _unnamed);
                builder.AddComponentParameter(25, "Technical", Technical);
                builder.AddComponentParameter(26, "OnSearch", EventCallback.Factory.Create<string>(this, text => { _search = text; }));
                builder.AddComponentParameter(27, "OnSelect", EventCallback.Factory.Create<StoredHit>(this, hit => Select(hit)));
                builder.AddComponentParameter(28, "OnUnnamed", EventCallback.Factory.Create(this, () => SelectUnnamed()));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "flex min-w-0 flex-1 flex-col");
            if (_thing is null || _view is null)
            {
                var count = _catalog.Things.Count;
                builder.OpenComponent<QuietState>(31);
                builder.AddComponentParameter(32, "Class", "m-auto");
                builder.AddComponentParameter(33, "Compact", true);
                builder.AddComponentParameter(34, "Icon", "vault");
                builder.AddComponentParameter(35, "Title", "Pick one to see what touches it");
                // Counts only named things; the unnamed group is not included.
                builder.AddComponentParameter(36, "Label", $"{count} {(count == 1 ? "kind" : "kinds")} of stored information");
                builder.AddAttribute(37, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(38, "p");
                    content.AddContent(39, _gone ?? "Every endpoint that can change it on one side, every endpoint that reads it on the other.");
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(40, "header");
                builder.AddAttribute(41, "class", "flex items-center gap-4 pb-4");
                builder.OpenElement(42, "p");
                builder.AddAttribute(43, "class", "min-w-0 flex-1 truncate text-small text-mist");
                if (_partKey is not null && _part is not null)
                {
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "inline-flex max-w-full items-center gap-3 rounded-full bg-accent/15 py-1 pl-3.5 pr-1 text-caption text-ink ring-1 ring-accent/40");
                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "truncate");
                    builder.AddContent(48, "Showing only the ");
                    builder.OpenElement(49, "span");
                    builder.AddAttribute(50, "class", "font-medium");
                    builder.AddContent(51, _part.Name);
                    builder.CloseElement();
                    builder.AddContent(52, " of the ");
                    builder.AddContent(53, _thing.Name);
                    builder.CloseElement();
                    builder.OpenElement(55, "button");
                    builder.AddAttribute(56, "type", "button");
                    builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickPart(null)));
                    builder.AddAttribute(58, "class", "shrink-0 rounded-full bg-select px-3 py-1 text-caption font-medium transition-transform duration-400 ease-fluid hover:scale-[1.04] active:scale-95");
                    builder.AddMarkupContent(59, "Show everything");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(60, "<span>What could have changed it is on the left; what reads it is on the right.</span>");
                }
                builder.CloseElement();

                // Pills appear only when there is a real choice; with one kind or none, narrowing
                // would change nothing. They are hidden while presenting and for the unnamed
                // group.
                if (!Presenting && !_unnamed && Kinds.Count > 1)
                {
                    builder.OpenElement(61, "div");
                    builder.AddAttribute(62, "class", "flex shrink-0 flex-wrap items-center gap-0.5 rounded-full p-0.5 ring-1 ring-line-soft");
                    builder.AddAttribute(63, "role", "radiogroup");
                    builder.AddAttribute(64, "aria-label", "Narrow by who is allowed");
                    builder.OpenElement(65, "button");
                    builder.AddAttribute(66, "type", "button");
                    builder.AddAttribute(67, "role", "radio");
                    builder.AddAttribute(68, "aria-checked", _access is null ? "true" : "false");
                    builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Narrow(null)));
                    builder.AddAttribute(70, "class", Pill(_access is null));
                    builder.AddContent(71, "Everyone");
                    builder.CloseElement();
                    foreach (var kind in Kinds)
                    {
                        var (icon, colour) = Semantic.Of(kind);
                        var chosen = _access?.Kind == kind;
                        builder.OpenElement(72, "button");
                        builder.AddAttribute(73, "type", "button");
                        builder.AddAttribute(74, "role", "radio");
                        builder.AddAttribute(75, "aria-checked", chosen ? "true" : "false");
                        // kind is declared inside the loop, so each lambda captures its own value
                        // rather than the last one.
                        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Narrow(kind)));
                        builder.AddAttribute(77, "class", Pill(chosen));
                        builder.AddAttribute(78, "title", AccessWords.Heading(kind));
                        builder.OpenElement(79, "span");
                        builder.AddAttribute(80, "style", "color: " + colour);
                        builder.OpenComponent<Icon>(81);
                        builder.AddComponentParameter(82, "Name", icon);
                        builder.AddComponentParameter(83, "Size", 11);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddContent(84, " ");
                        builder.AddContent(85, AccessWords.Heading(kind));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // The shared picture stays in the tree while presenting, only hidden, so the
                // reference in _share, and with it copy and save, keeps working.
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", Presenting ? "hidden" : "");
                builder.OpenComponent<PictureShare>(88);
                builder.AddComponentParameter(89, "Title", _thing.Name);
                builder.AddComponentParameter(90, "Subtitle", _part is null ? null : "Showing only the " + _part.Name);
                builder.AddComponentParameter(91, "Codebase", Graph.SolutionName);
                builder.AddComponentParameter(92, "Width", (int?)1240);
                builder.AddComponentParameter(93, "OnNotice", EventCallback.Factory.Create<string>(this, OnNotice));
                builder.AddComponentParameter(94, "OnProblem", EventCallback.Factory.Create<string>(this, OnProblem));
                builder.AddComponentParameter(95, "OnPresent", EventCallback.Factory.Create(this, OnPresent));
                builder.AddAttribute(96, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<ThingPicture>(97);
                    // A separate, static copy is drawn for sharing at a fixed width, so the
                    // capture does not depend on the window's size or on which endpoint is open.
                    content.AddComponentParameter(98, "Static", true);
                    content.AddComponentParameter(99, "Thing", _thing);
                    content.AddComponentParameter(100, "View", _view);
                    content.AddComponentParameter(101, "Summary", _summary);
                    content.AddComponentParameter(102, "WhoSentence", _who);
                    content.AddComponentParameter(103, "Named", !_unnamed);
                    content.AddComponentParameter(104, "PartKey", _partKey);
                    content.AddComponentParameter(105, "Technical", Technical);
                    content.CloseComponent();
                }));
                // _share stays null until this branch has rendered once, so copy and save do
                // nothing while no thing is shown.
                builder.AddComponentReferenceCapture(106, value => _share = (PictureShare)value);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "min-h-0 flex-1");
                if (_access is not null)
                {
                    builder.OpenElement(109, "p");
                    builder.AddAttribute(110, "class", "mb-3 flex w-max max-w-full items-center gap-3 rounded-full bg-accent/15 py-1 pl-3.5 pr-1 text-caption text-ink ring-1 ring-accent/40");
                    builder.OpenElement(111, "span");
                    builder.AddAttribute(112, "class", "truncate");
                    builder.AddContent(113, "Narrowed to: ");
                    builder.AddContent(114, _access.Label);
                    builder.AddContent(115, ". The rest is hidden, not gone.");
                    builder.CloseElement();
                    builder.OpenElement(117, "button");
                    builder.AddAttribute(118, "type", "button");
                    builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Narrow(null)));
                    builder.AddAttribute(120, "class", "shrink-0 rounded-full bg-select px-3 py-1 text-caption font-medium transition-transform duration-400 ease-fluid hover:scale-[1.04] active:scale-95");
                    builder.AddMarkupContent(121, "Show everyone");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenComponent<ThingPicture>(122);
                builder.AddComponentParameter(123, "Thing", _thing);
                builder.AddComponentParameter(124, "View", _view);
                builder.AddComponentParameter(125, "Summary", _summary);
                builder.AddComponentParameter(126, "WhoSentence", _who);
                builder.AddComponentParameter(127, "Named", !_unnamed);
                builder.AddComponentParameter(128, "PartKey", _partKey);
                builder.AddComponentParameter(129, "SelectedEndpointId", _endpointId);
                builder.AddComponentParameter(130, "Technical", Technical);
                builder.AddComponentParameter(131, "OnPart", EventCallback.Factory.Create<string>(this, partKey => PickPart(partKey)));
                // A second click on the same endpoint closes its panel again.
                builder.AddComponentParameter(132, "OnEndpoint", EventCallback.Factory.Create<string>(this, id => { _endpointId = _endpointId == id ? null : id; }));
                builder.AddComponentParameter(133, "OnThing", EventCallback.Factory.Create<string>(this, thingId => SelectById(thingId)));
                builder.AddComponentParameter(134, "OnStarter", EventCallback.Factory.Create<StarterUse>(this,
                    starter => OnOpenStory.InvokeAsync(new StoryRequest(starter.Endpoint.Id, _thing!.Name, starter.StepIds))));
                // Keyed by thing, so choosing another thing builds a new picture instead of
                // reusing the old one's inner state.
                builder.SetKey(_thing.Id);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Only uses open a panel. An id that matches a starter alone finds no use, and then
            // nothing is drawn.
            if (!Presenting && _thing is not null && _endpointId is not null)
            {
                var use = _thing.Uses.FirstOrDefault(u => u.Endpoint.Id == _endpointId);
                if (use is not null)
                {
                    builder.OpenElement(135, "div");
                    builder.AddAttribute(136, "class", "w-[19.5rem] shrink-0 animate-panel-right");
                    builder.OpenComponent<UsePanel>(137);
                    builder.AddComponentParameter(138, "Thing", _thing);
                    builder.AddComponentParameter(139, "Use", use);
                    builder.AddComponentParameter(140, "Named", !_unnamed);
                    builder.AddComponentParameter(141, "PartKey", _partKey);
                    builder.AddComponentParameter(142, "Technical", Technical);
                    builder.AddComponentParameter(143, "OnPart", EventCallback.Factory.Create<string>(this, partKey => PickPart(partKey)));
                    builder.AddComponentParameter(144, "OnClose", EventCallback.Factory.Create(this, () => { _endpointId = null; }));
                    builder.AddComponentParameter(145, "OnOpenStory", EventCallback.Factory.Create<ThingUse>(this,
                        u => OnOpenStory.InvokeAsync(new StoryRequest(u.Endpoint.Id, _thing!.Name, u.StepIds))));
                    // Keyed by both ids, so the panel starts fresh when either the thing or the
                    // endpoint changes.
                    builder.SetKey((_thing.Id, use.Endpoint.Id));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    //every pill is the same shape, so only the colours mark the one chosen
    private static string Pill(bool active) =>
        "inline-flex items-center gap-1.5 rounded-full px-2.5 py-1 text-caption font-medium transition-colors duration-200 ease-fluid " +
        (active ? "bg-select text-ink" : "text-mist hover:text-ink");

    /// <summary>
    /// Narrows the picture to the endpoints whose governance has this kind (null removes the
    /// gate), keeping anything else chosen on the way.
    /// </summary>
    private void Narrow(AccessKind? kind)
    {
        // Only the kind is set; both other fields of the filter are left null.
        _access = kind is { } k ? new AccessFilter(k, null, null) : null;
        // Narrowing goes through Show so that the gate, the view and the kept endpoint are all
        // worked out in one place. With nothing shown, only the choice is stored.
        if (_thing is not null && !_unnamed) Show(_thing, _partKey, keepEndpoint: true);
    }

    public void Dispose()
    {
        Preferences.Changed -= OnPreferencesChanged;
    }
}
