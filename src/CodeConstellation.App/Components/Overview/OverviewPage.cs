/*
 * Shows a summary page of what an application offers and keeps, built from an AppOverview that is
 * fetched through MediatR whenever the graph or filter parameter changes by reference.
 * OnParametersSetAsync runs the query, drops results that arrive after newer parameters, and
 * caches the overview along with the ids of entries followed only in part. BuildRenderTree then
 * picks either a spinner, a single "nothing found" panel, or a grid of panels rendered by
 * RenderDoes, RenderKeeps, RenderAllowed and RenderRead. Opening groups, showing partial entries
 * and the preference and state events only trigger a re-render of the cached overview. Navigation
 * is handed to the parent through the event callbacks.
 */
using MediatR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CodeConstellation.App.Components.Shared;
using CodeConstellation.App.Components.Trust;
using CodeConstellation.App.Features.Endpoints;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;

namespace CodeConstellation.App.Components.Overview;

/// <summary>
/// What this application offers and what it keeps, in the operator's words.
/// Reading the code is the expensive part, so the overview is only worked out
/// again when the graph or the filter changes; opening a list or turning the
/// technical names on only changes the view of it.
/// </summary>
public class OverviewPage : ComponentBase, IDisposable
{
    /// <summary>
    /// How many endpoints a group shows before folding. The rest stay behind
    /// "All".
    /// </summary>
    private const int PerGroup = 5;

    /// <summary>
    /// Above how many groups every group starts closed, showing only its name
    /// and count until it is opened.
    /// </summary>
    private const int FoldAbove = 12;

    /// <summary>
    /// Tailwind class strings shared by several buttons, so the text links, the small pill, the
    /// main action and the list rows look the same wherever they appear; callers sometimes append a
    /// margin class such as " mt-6".
    /// </summary>
    private const string Link =
        "inline-flex items-center gap-1.5 rounded-full text-small font-medium text-mist " +
        "underline decoration-white/20 underline-offset-4 transition-colors duration-200 ease-fluid hover:text-ink";

    private const string Quiet =
        "shrink-0 rounded-full bg-select px-3 py-1 text-caption font-medium text-ink " +
        "transition-transform duration-400 ease-fluid hover:scale-[1.04] active:scale-95";

    private const string Action =
        "rounded-full bg-ink px-6 py-3 text-body leading-normal font-medium text-void " +
        "transition-transform duration-400 ease-fluid hover:scale-[1.03] active:scale-[0.98]";

    private const string Row =
        "group flex min-h-9 w-full items-center gap-3 rounded-card px-3 py-2 text-left " +
        "transition-colors duration-200 ease-fluid hover:bg-glass";

    /// <summary>
    /// Tooltip for the marker that AddEntryText puts on any row whose id is in _partial.
    /// </summary>
    private const string PartialHint = "Part of this story could not be followed in the code";

    /// <summary>
    /// Fixed display order for the access chips in RenderAllowed; a kind whose count is zero is
    /// skipped, so this order decides where each remaining chip sits.
    /// </summary>
    private static readonly AccessKind[] AccessKinds = [AccessKind.Public, AccessKind.Authenticated, AccessKind.AuthorisedRoles, AccessKind.AuthorisedPolicy, AccessKind.Restricted, AccessKind.Unspecified];

    /// <summary>
    /// State supplies IsRefreshing, ReadAt and a Changed event, and Preferences supplies Technical
    /// and its own Changed event; both events are subscribed in OnInitialized and released in
    /// Dispose.
    /// </summary>
    [Inject] private AppState State { get; set; } = null!;

    [Inject] private ReaderPreferences Preferences { get; set; } = null!;

    [Inject] private IMediator Mediator { get; set; } = null!;

    /// <summary>
    /// Null until the first query finishes, which is when the spinner is shown; after that it is
    /// replaced only by a result that passed the stale check.
    /// </summary>
    private AppOverview? _overview;
    /// <summary>
    /// Ids of entries that were followed only in part, using ordinal comparison, rebuilt from each
    /// new overview. AddEntryText can then mark a row with one lookup instead of scanning
    /// Coverage.PartialEntries for every row.
    /// </summary>
    private HashSet<string> _partial = new(StringComparer.Ordinal);
    /// <summary>
    /// Names of groups the reader has opened, compared case-insensitively. Endpoint groups and
    /// background groups share this set, so a name used by both opens both. It is not cleared when
    /// a new overview arrives, so a group keeps its open state if its name survives.
    /// </summary>
    private readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The graph and filter of the query started most recently. They are compared by reference,
    /// both to skip repeat work and to recognise late results.
    /// </summary>
    private CodeGraph? _graph;
    private GraphFilter _filter;
    /// <summary>
    /// Whether RenderRead lists the partly followed entries; toggled by its "See which" / "Hide
    /// them" button.
    /// </summary>
    private bool _showPartial;

    /// <summary>Which endpoints name what each one uses.</summary>
    [Parameter, EditorRequired] public CodeGraph Graph { get; set; } = null!;

    /// <summary>The filters the overview is worked out under.</summary>
    [Parameter, EditorRequired] public GraphFilter Filter { get; set; } = GraphFilter.None;

    /// <summary>
    /// Whether the reading left something out. Said here rather than under
    /// every group, because it is one report for the whole reading.
    /// </summary>
    [Parameter] public bool HasErrors { get; set; }

    /// <summary>
    /// Raised with an entry id when an endpoint or background row is clicked, including rows in the
    /// partly followed list.
    /// </summary>
    [Parameter] public EventCallback<string> OnOpenEndpoint { get; set; }

    /// <summary>
    /// Raised with a stored thing's id, or with "?" for the row that gathers uses of information
    /// that could not be named.
    /// </summary>
    [Parameter] public EventCallback<string> OnOpenThing { get; set; }

    /// <summary>
    /// Raised with an AccessFilter for one access kind, with its other two values null, when an
    /// access chip is clicked.
    /// </summary>
    [Parameter] public EventCallback<AccessFilter> OnAccess { get; set; }

    /// <summary>
    /// Raised with Place.Does or Place.Keeps from the "All n" links, and with Place.Built from the
    /// "How it's built" card and from the button shown when nothing was found.
    /// </summary>
    [Parameter] public EventCallback<Place> OnPlace { get; set; }

    /// <summary>
    /// Raised by the "See what failed" button, which exists only while HasErrors is true.
    /// </summary>
    [Parameter] public EventCallback OnDiagnostics { get; set; }

    /// <summary>
    /// Clears the active filters, offered when they hide everything this
    /// application offers.
    /// </summary>
    [Parameter] public EventCallback OnClearFilters { get; set; }

    /// <summary>
    /// Raised by the "How this was read" link at the foot of RenderRead.
    /// </summary>
    [Parameter] public EventCallback OnExplain { get; set; }

    /// <summary>Whether there are so many groups that each starts closed.</summary>
    private bool Folded => _overview?.Groups is { } groups && groups.Count > FoldAbove;

    /// <summary>
    /// Subscribing here means a change to the technical-names preference or a refresh in State
    /// re-renders the cached overview without running the query again.
    /// </summary>
    protected override void OnInitialized()
    {
        Preferences.Changed += OnChanged;
        State.Changed += OnChanged;
    }

    /// <summary>
    /// Blazor renders as soon as this method first awaits, so the spinner (first load) or the
    /// previous overview stays visible while a new one is worked out.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // A parent re-render that passes the same graph and filter instances costs nothing. On the
        // first call _graph is null, so the query runs. A separate filter instance, even one that
        // compares equal, still runs it again.
        if (ReferenceEquals(Graph, _graph) && ReferenceEquals(Filter, _filter))
        {
            return;
        }

        // These are recorded before the await. A later call that arrives while this one is waiting
        // overwrites them, and that is how the check after the await recognises this query as
        // outdated.
        _graph = Graph;
        _filter = Filter;
        // The query object keeps its own Graph and Filter, so after the await they can be compared
        // with whatever _graph and _filter hold by then.
        var query = new GetOverviewQuery(Graph, Filter);
        // MediatR dispatches the query to its registered handler, which does the expensive reading
        // and returns the AppOverview.
        var overview = await Mediator.Send(query);
        // A query sent for a graph or filter that has since changed is late: the newer query's
        // overview is the one shown, whichever finishes first.
        if (!ReferenceEquals(query.Graph, _graph) || !ReferenceEquals(query.Filter, _filter))
        {
            return;
        }

        // The overview and the partial set are replaced together, after the stale check, so a
        // render never sees partial ids from one overview beside the groups of another.
        _overview = overview;
        // A new set is built rather than clearing the old one, so the swap is a single assignment.
        _partial = _overview.Coverage.PartialEntries
            .Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Sequence numbers are fixed for each position in the source, as Blazor's diffing expects. The
    /// helper methods use their own high ranges (900, 910, 930, 940) so they never collide with the
    /// numbers of the methods that call them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "scroll-thin fixed inset-x-0 bottom-0 top-[7.25rem] z-[25] overflow-y-auto");

        // After the first result this branch stays taken even while a newer query runs, because
        // _overview is never set back to null.
        if (_overview is { } overview)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "mx-auto max-w-[76rem] px-6 pb-12 pt-4");

            builder.OpenElement(4, "header");
            builder.AddAttribute(5, "class", "animate-rise");
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "text-label text-haze");
            builder.AddContent(8, overview.Name);
            builder.CloseElement();
            builder.OpenElement(9, "h1");
            builder.AddAttribute(10, "class", "selectable mt-4 max-w-[52rem] text-title");
            builder.AddContent(11, overview.Sentence);
            builder.CloseElement();
            builder.CloseElement();

            // This is one notice for the whole reading, placed under the headline rather than
            // repeated in each panel.
            if (HasErrors)
            {
                builder.OpenElement(12, "p");
                builder.AddAttribute(13, "class",
                    "mt-6 flex w-max max-w-full animate-rise items-center gap-3 rounded-full bg-rose-400/10 py-1.5 pl-4 pr-1.5 " +
                    "text-small text-problem ring-1 ring-rose-400/25 [animation-delay:60ms]");
                // AddIcon uses the sequence and the two after it, 14 to 16, so the next number
                // free here is 17.
                AddIcon(builder, 14, "warning", 14);
                builder.AddMarkupContent(17, "<span>Some of the code could not be read, so this picture is incomplete.</span>");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDiagnostics));
                builder.AddAttribute(21, "class", Quiet);
                builder.AddContent(22, "See what failed");
                builder.CloseElement();
                builder.CloseElement();
            }

            // When there are neither endpoints nor background work, a single explanatory panel
            // replaces the grid. If only background work exists, the grid still renders and
            // RenderDoes explains the missing endpoints.
            if (overview.Endpoints == 0 && overview.Background == 0)
            {
                // AddPanel takes four sequence numbers, here 23 to 26, which is why the next
                // element below starts at 27 and the panels in the grid step by four: 29, 35, 39,
                // 43.
                AddPanel(builder, 23, "mt-8 max-w-[40rem] animate-rise [animation-delay:60ms]", "p-8", RenderNothingFound);
            }
            else
            {
                // Twelve-column grid on large screens: "What it does" takes seven columns, the
                // stacked side panels take five, and the "How it's built" card spans all twelve
                // beneath them.
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "mt-8 grid grid-cols-1 items-start gap-8 lg:grid-cols-12");

                AddPanel(builder, 29, "animate-rise [animation-delay:60ms] lg:col-span-7", "p-6", b => RenderDoes(b, overview));

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "space-y-8 lg:col-span-5");
                AddPanel(builder, 35, "animate-rise [animation-delay:120ms]", "p-6", b => RenderKeeps(b, overview));
                // The access panel counts endpoints only and ends with "Of n endpoints", so it is
                // left out when there are none.
                if (overview.Endpoints > 0)
                {
                    AddPanel(builder, 39, "animate-rise [animation-delay:120ms]", "p-6", b => RenderAllowed(b, overview));
                }

                AddPanel(builder, 43, "animate-rise [animation-delay:180ms]", "p-6", b => RenderRead(b, overview));
                builder.CloseElement();

                // The whole card is one button, so clicking anywhere on it goes to the structural
                // maps.
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "type", "button");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPlace.InvokeAsync(Place.Built)));
                builder.AddAttribute(50, "class",
                    "group flex animate-rise items-center gap-5 rounded-shell bg-wash px-7 py-5 text-left ring-1 ring-line-soft " +
                    "transition-colors duration-200 ease-fluid [animation-delay:240ms] hover:bg-glass lg:col-span-12");
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "flex h-10 w-10 shrink-0 items-center justify-center rounded-full bg-glass text-mist ring-1 ring-line");
                AddIcon(builder, 53, "constellation", 18);
                builder.CloseElement();
                builder.AddMarkupContent(56,
                    "<span class=\"min-w-0 flex-1\"><span class=\"block text-subhead\">How it's built</span>\n" +
                    "<span class=\"mt-0.5 block text-body text-mist\">The maps, for people who work in the code: what depends on what, " +
                    "who calls whom, and where the trouble spots are.</span></span>");
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class",
                    "flex h-9 w-9 shrink-0 items-center justify-center rounded-full bg-lift text-mist transition-transform duration-400 " +
                    "ease-fluid group-hover:translate-x-1 group-hover:text-ink");
                AddIcon(builder, 59, "arrow-right", 15);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            // Shown only until the first overview arrives.
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "flex h-full items-center justify-center");
            builder.OpenComponent<Spinner>(64);
            builder.AddComponentParameter(65, "Label", "Working out what this application offers…");
            builder.AddComponentParameter(66, "Class", "text-body");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>What shows when neither an endpoint nor background work is left.</summary>
    private void RenderNothingFound(RenderTreeBuilder builder)
    {
        // The parameter Filter is read here rather than _filter. If any filter is active, the
        // empty result is blamed on the filters and a button to clear them is offered. Otherwise
        // the codebase itself is said to have nothing to show.
        if (Filter.ActiveCount > 0)
        {
            builder.AddMarkupContent(0, "<p class=\"text-subhead\">The active filters hide everything this application offers.</p>\n");
            builder.AddMarkupContent(1, "<p class=\"mt-2 text-body text-mist\">Clear them to see its endpoints and what it keeps.</p>\n");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClearFilters));
            builder.AddAttribute(5, "class", Action + " mt-6");
            builder.AddContent(6, "Clear filters");
            builder.CloseElement();
            return;
        }

        // With no filters active, the only way onward is the structural view, so its button
        // replaces "Clear filters".
        builder.AddMarkupContent(7, "<p class=\"text-subhead\">No endpoints were found here.</p>\n");
        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "mt-2 text-body text-mist");
        builder.AddContent(10, "An endpoint is something an application offers to the outside: a web address it answers, or a page it shows.");
        builder.AddContent(11, " This codebase does not appear to have any, and no work it starts by itself was found, so there are no stories to tell. Its structure can still be explored.");
        builder.CloseElement();
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPlace.InvokeAsync(Place.Built)));
        builder.AddAttribute(15, "class", Action + " mt-6");
        builder.AddContent(16, "Go to How it's built");
        builder.CloseElement();
    }

    /// <summary>The endpoints by group, then the background work.</summary>
    private void RenderDoes(RenderTreeBuilder builder, AppOverview overview)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-baseline justify-between gap-4");
        builder.AddMarkupContent(2, "<p class=\"text-label text-haze\">What it does</p>");
        // The "All n" count adds endpoints and background work together. With 7 endpoints and 2
        // background jobs, the link reads "All 9".
        AddAllLink(builder, overview.Endpoints + overview.Background, Place.Does);
        builder.CloseElement();

        // Only reached when background work exists, because both counts being zero takes the
        // NothingFound path. The explanation is given here and the background section below still
        // renders.
        if (overview.Endpoints == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"mt-4 text-subhead\">No endpoints were found here.</p>\n");
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "mt-2 text-body text-mist");
            builder.AddContent(6, "An endpoint is something an application offers to the outside: a web address it answers, or a page it shows.");
            builder.CloseElement();
        }

        builder.OpenElement(7, "ul");
        builder.AddAttribute(8, "class", "mt-5 space-y-5");
        foreach (var group in overview.Groups)
        {
            // An opened group shows every entry, whether or not the page is folded.
            var open = _open.Contains(group.Name);
            // There are three cases. An open group shows all its entries. A closed group on a
            // folded page (more than 12 groups) shows none, only its heading. Otherwise the first
            // five are shown. With 13 groups, a group of 8 closed shows 0 and opened shows 8. With
            // 4 groups, it shows 5 and then 8.
            IReadOnlyList<EndpointEntry> shown = open
                ? group.Entries
                : Folded ? Array.Empty<EndpointEntry>() : group.Entries.Take(PerGroup).ToList();

            builder.OpenElement(9, "li");
            // Keying by group name lets Blazor keep each group's elements matched when the order
            // or the number of groups changes between overviews.
            builder.SetKey(group.Name);

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(group.Name)));
            // When the page is not folded, the heading only toggles something if the group has
            // more than five entries. With five or fewer there is nothing to open, so the button
            // is disabled. On a folded page every heading opens and closes its group.
            builder.AddAttribute(13, "disabled", !Folded && group.Count <= PerGroup);
            builder.AddAttribute(14, "aria-expanded", open ? "true" : "false");
            builder.AddAttribute(15, "class", "flex w-full items-baseline gap-3 rounded-chip text-left");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "text-subhead");
            builder.AddContent(18, group.Name);
            builder.CloseElement();
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "text-figure text-haze");
            builder.AddContent(21, group.Count);
            builder.CloseElement();
            // The chevron appears only when folded, because only then does the heading itself
            // reveal or hide the list.
            if (Folded)
            {
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "ml-auto text-mist");
                AddIcon(builder, 24, open ? "chevron-down" : "chevron-right", 13);
                builder.CloseElement();
            }

            builder.CloseElement();

            // An empty list element is skipped, which happens for closed groups on a folded page.
            if (shown.Count > 0)
            {
                builder.OpenElement(27, "ul");
                builder.AddAttribute(28, "class", "mt-2 space-y-0.5");
                foreach (var entry in shown)
                {
                    // Semantic.Of maps the entry's action to a short label and a CSS colour, which
                    // is written into an inline style further down.
                    var (label, color) = Semantic.Of(entry.Action);

                    builder.OpenElement(29, "li");
                    builder.SetKey(entry.Id);
                    builder.OpenElement(30, "button");
                    builder.AddAttribute(31, "type", "button");
                    builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenEndpoint.InvokeAsync(entry.Id)));
                    builder.AddAttribute(33, "class", Row);
                    AddEntryText(builder, entry);
                    builder.OpenComponent<AccessBadge>(34);
                    builder.AddComponentParameter(35, "Statement", entry.Access);
                    builder.AddComponentParameter(36, "Technical", Preferences.Technical);
                    // Only Known.Yes fills the badge; any other value of ChangesData leaves it
                    // outlined.
                    builder.AddComponentParameter(37, "Filled", entry.ChangesData == Known.Yes);
                    builder.AddComponentParameter(38, "IconOnly", true);
                    builder.AddComponentParameter(39, "IconSize", 12);
                    builder.AddComponentParameter(40, "Class", "!px-1.5 !py-1");
                    builder.CloseComponent();
                    builder.OpenElement(41, "span");
                    builder.AddAttribute(42, "class", "w-14 shrink-0 text-right text-label");
                    builder.AddAttribute(43, "style", "color: " + color);
                    builder.AddContent(44, label);
                    builder.CloseElement();
                    AddChevron(builder);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            // On a folded page the heading does the opening, so the "All n" / "Show fewer" link
            // appears only on an unfolded page and only for groups of more than five.
            if (!Folded && group.Count > PerGroup)
            {
                AddMoreButton(builder, group, open);
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The background section always renders under the endpoint groups, even when its count is
        // zero, so that it can explain what background work means.
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "mt-6 border-t border-line-soft pt-5");
        builder.OpenElement(47, "p");
        builder.AddAttribute(48, "class", "flex items-baseline gap-3");
        builder.OpenElement(49, "span");
        builder.AddAttribute(50, "class", "text-subhead");
        builder.AddContent(51, "Background work");
        builder.CloseElement();
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "text-figure text-haze");
        builder.AddContent(54, overview.Background);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(55, "p");
        builder.AddAttribute(56, "class", "mt-1 text-small leading-normal text-mist");
        builder.AddContent(57, "What the application does without being asked.");
        builder.CloseElement();

        if (overview.Background == 0)
        {
            builder.OpenElement(58, "p");
            builder.AddAttribute(59, "class", "mt-3 text-body text-mist");
            builder.AddContent(60, "None was found. ");
            builder.AddContent(61, "Background work is whatever the application starts by itself: on a schedule, when a message arrives, when it starts up, or handed over to be done later.");
            builder.CloseElement();
        }

        // Background groups are never folded as a whole. Each one always shows its heading and up
        // to five entries until it is opened through _open.
        builder.OpenElement(62, "ul");
        builder.AddAttribute(63, "class", "mt-3 space-y-3");
        foreach (var group in overview.BackgroundGroups)
        {
            var open = _open.Contains(group.Name);

            builder.OpenElement(64, "li");
            builder.SetKey(group.Name);
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "class", "flex items-baseline gap-2 px-3 text-label text-haze");
            builder.AddContent(67, group.Name);
            builder.AddContent(68, " ");
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "font-mono tracking-normal");
            builder.AddContent(71, group.Count);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(72, "ul");
            builder.AddAttribute(73, "class", "mt-1 space-y-0.5");
            // Opened shows all entries, otherwise the first five. A background group of 7
            // therefore shows 5, with an "All 7" link below.
            IReadOnlyList<EndpointEntry> shown = open ? group.Entries : group.Entries.Take(PerGroup).ToList();
            foreach (var entry in shown)
            {
                builder.OpenElement(74, "li");
                builder.SetKey(entry.Id);
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "type", "button");
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenEndpoint.InvokeAsync(entry.Id)));
                builder.AddAttribute(78, "class", Row);
                AddEntryText(builder, entry);
                // The start badge is added only when the entry records how it starts; endpoint
                // rows do not render it.
                if (entry.Start is { } start)
                {
                    builder.OpenComponent<StartBadge>(79);
                    builder.AddComponentParameter(80, "Start", start);
                    builder.CloseComponent();
                }

                AddChevron(builder);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            // Unlike the endpoint groups, this link does not depend on folding, because background
            // groups never fold.
            if (group.Count > PerGroup)
            {
                AddMoreButton(builder, group, open);
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The stored things and how the endpoints use them.</summary>
    private void RenderKeeps(RenderTreeBuilder builder, AppOverview overview)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-baseline justify-between gap-4");
        builder.AddMarkupContent(2, "<p class=\"text-label text-haze\">What it keeps</p>");
        // The "All n" link counts only named things, so it is hidden when there are none, even if
        // unnamed uses exist.
        if (overview.Things.Count > 0)
        {
            AddAllLink(builder, overview.Things.Count, Place.Keeps);
        }

        builder.CloseElement();

        // The empty message needs both the named things and the unnamed uses to be zero. Unnamed
        // uses alone still produce the row at the end of the list.
        if (overview.Things.Count == 0 && overview.UnnamedUses == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"mt-4 text-subhead\">Nothing stored was recognised.</p>\n");
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "mt-2 text-body text-mist");
            builder.AddContent(6, "Stored information is whatever the endpoints are seen reading from, or saving to, the records the application keeps.");
            builder.AddContent(7, " None of these endpoints was seen doing either.");
            builder.CloseElement();
        }

        builder.OpenElement(8, "ul");
        builder.AddAttribute(9, "class", "mt-4 space-y-0.5");
        // Rows are keyed by thing id, so re-renders that only flip the technical names keep each
        // row's DOM in place.
        foreach (var thing in overview.Things)
        {
            builder.OpenElement(10, "li");
            builder.SetKey(thing.Id);
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenThing.InvokeAsync(thing.Id)));
            builder.AddAttribute(14, "class", "group flex w-full items-center gap-3 rounded-card px-3 py-2.5 text-left transition-colors duration-200 ease-fluid hover:bg-glass");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "flex h-8 w-8 shrink-0 items-center justify-center rounded-full bg-glass text-mist ring-1 ring-line-soft");
            AddIcon(builder, 17, "vault", 15);
            builder.CloseElement();

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "min-w-0 flex-1");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "flex items-center gap-2");
            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "truncate text-body leading-normal font-medium capitalize tracking-snug text-ink");
            builder.AddAttribute(26, "title", thing.Name);
            builder.AddContent(27, thing.Name);
            builder.CloseElement();
            // A small door icon flags things that OpenToAnyone marks, as its tooltip explains.
            if (thing.OpenToAnyone)
            {
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "flex h-5 w-5 shrink-0 items-center justify-center rounded-full");
                builder.AddAttribute(30, "style", "color: #fb923c; background: #fb923c26");
                builder.AddAttribute(31, "title", "Something open to anyone, or with no check found, can change it");
                AddIcon(builder, 32, "door", 11);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "mt-0.5 block truncate text-caption text-mist");
            builder.AddContent(37, Used(thing));
            builder.CloseElement();
            // The technical name line needs the preference to be on and also a non-empty name,
            // which is unlike AddEntryText where only the preference is checked.
            if (Preferences.Technical && thing.TechnicalName.Length > 0)
            {
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "mt-0.5 block truncate font-mono text-caption text-haze");
                builder.AddAttribute(40, "title", thing.TechnicalName);
                builder.AddContent(41, thing.TechnicalName);
                builder.CloseElement();
            }

            builder.CloseElement();
            AddChevron(builder);
            builder.CloseElement();
            builder.CloseElement();
        }

        // All uses of unnamed information collapse into one row at the end of the list. It opens
        // with the fixed id "?", which the OnOpenThing handler receives like any other thing id.
        if (overview.UnnamedUses > 0)
        {
            builder.OpenElement(42, "li");
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "type", "button");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenThing.InvokeAsync("?")));
            builder.AddAttribute(46, "class", "flex w-full items-center gap-3 rounded-card px-3 py-2.5 text-left transition-colors duration-200 ease-fluid hover:bg-glass");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "min-w-0 flex-1 text-small text-mist");
            // Plural picks the wording from the count: 1 gives "1 story reads or saves", and 3
            // gives "3 stories read or save", each followed by the text added next.
            builder.AddContent(49, Plural(overview.UnnamedUses, "story reads or saves", "stories read or save"));
            builder.AddContent(50, " information that could not be named");
            builder.CloseElement();
            builder.OpenComponent<Marker>(51);
            builder.AddComponentParameter(52, "Kind", MarkerKind.NotWorkedOut);
            builder.AddComponentParameter(53, "Hint", "The code reads or saves something stored without saying what it is");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Who the endpoints allow, as the code states it.</summary>
    private void RenderAllowed(RenderTreeBuilder builder, AppOverview overview)
    {
        builder.AddMarkupContent(0, "<p class=\"text-label text-haze\">Who is allowed</p>");

        // When the overview reports no restrictions and no endpoint counts as open to anyone, no
        // chips would say anything, so one sentence replaces the whole chip list and the footnote.
        if (overview.NoRestrictions && overview.Access.Anyone == 0)
        {
            builder.OpenElement(1, "p");
            builder.AddAttribute(2, "class", "mt-4 text-body text-mist");
            builder.AddContent(3, "No endpoint has a check in the code that was read. Sign-in may be handled somewhere this app does not read.");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(4, "ul");
        builder.AddAttribute(5, "class", "mt-4 flex flex-wrap gap-2");
        // Kinds are taken in AccessKinds order, with each zero-count kind dropped, so the chips
        // keep a steady order across filters.
        foreach (var kind in AccessKinds.Where(k => overview.Access.Of(k) > 0))
        {
            var (icon, color) = Semantic.Of(kind);

            builder.OpenElement(6, "li");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            // Clicking a chip asks the parent to list the endpoints of that access kind, passing
            // null for the filter's other two values.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAccess.InvokeAsync(new AccessFilter(kind, null, null))));
            builder.AddAttribute(10, "title", "List them");
            builder.AddAttribute(11, "class",
                "inline-flex items-center gap-2 rounded-full bg-glass py-1.5 pl-2.5 pr-3.5 text-small font-medium text-ink " +
                "ring-1 ring-line-soft transition-colors duration-200 ease-fluid hover:bg-lift");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "style", "color: " + color);
            AddIcon(builder, 14, icon, 13);
            builder.CloseElement();
            // AccessWords.Figure turns the kind and its count into the chip's text.
            builder.AddContent(17, AccessWords.Figure(kind, overview.Access.Of(kind)));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // This footnote names the total number of endpoints, not the sum of the chips shown.
        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "class", "mt-3 text-caption leading-normal text-haze");
        builder.AddContent(20, "Of ");
        builder.AddContent(21, Plural(overview.Endpoints, "endpoint", "endpoints"));
        builder.AddContent(22, ", as the code states it. Not a judgement of whether that is right or enough.");
        builder.CloseElement();
    }

    /// <summary>How far the code could be followed, and when it was read.</summary>
    private void RenderRead(RenderTreeBuilder builder, AppOverview overview)
    {
        builder.AddMarkupContent(0, "<p class=\"text-label text-haze\">How it was read</p>\n");
        builder.OpenElement(1, "p");
        builder.AddAttribute(2, "class", "mt-4 text-subhead");
        // When background work exists, the headline counts "stories" (endpoints and background
        // work together); otherwise it counts "endpoints".
        builder.AddContent(3, Followed(overview.Coverage, overview.Background > 0));
        builder.CloseElement();

        // The toggle and the list appear only when something was followed in part. _showPartial
        // survives a new overview, so the list stays open if the new one also has partial entries.
        if (overview.Coverage.Partial > 0)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            // The handler flips the flag, and Blazor re-renders the component after an event
            // callback, so no explicit StateHasChanged is needed.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showPartial = !_showPartial));
            builder.AddAttribute(7, "aria-expanded", _showPartial ? "true" : "false");
            builder.AddAttribute(8, "class", Link + " mt-2");
            builder.AddContent(9, _showPartial ? "Hide them" : "See which");
            builder.CloseElement();

            if (_showPartial)
            {
                // Two passes, endpoints first and then background work. A pass with no entries is
                // skipped along with its heading.
                foreach (var background in new[] { false, true })
                {
                    var entries = overview.Coverage.PartialEntries.Where(e => e.IsBackground == background).ToList();
                    if (entries.Count == 0)
                    {
                        continue;
                    }

                    // The "Endpoints" / "Background work" headings are only needed when background
                    // work exists; otherwise every partial entry is an endpoint and one unlabelled
                    // list is enough.
                    if (overview.Background > 0)
                    {
                        builder.OpenElement(10, "p");
                        builder.AddAttribute(11, "class", "mt-3 px-3 text-label text-haze");
                        builder.AddContent(12, background ? "Background work" : "Endpoints");
                        builder.CloseElement();
                    }

                    builder.OpenElement(13, "ul");
                    builder.AddAttribute(14, "class", "mt-2 space-y-0.5");
                    foreach (var entry in entries)
                    {
                        builder.OpenElement(15, "li");
                        builder.SetKey(entry.Id);
                        builder.OpenElement(16, "button");
                        builder.AddAttribute(17, "type", "button");
                        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenEndpoint.InvokeAsync(entry.Id)));
                        builder.AddAttribute(19, "class", "flex w-full items-center gap-3 rounded-card px-3 py-2 text-left transition-colors duration-200 ease-fluid hover:bg-glass");
                        builder.OpenElement(20, "span");
                        builder.AddAttribute(21, "class", "min-w-0 flex-1 truncate text-body text-ink");
                        builder.AddAttribute(22, "title", entry.Title);
                        builder.AddContent(23, entry.Title);
                        builder.CloseElement();
                        builder.OpenComponent<Marker>(24);
                        builder.AddComponentParameter(25, "Kind", MarkerKind.NotWorkedOut);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }
        }

        // Three cases. A refresh in progress shows "Reading again…". A known ReadAt gives, for
        // example, "Read 5 minutes ago, on this machine." if LocalMarker.Ago returns "5 minutes
        // ago". Otherwise it shows "Read on this machine." State.Changed re-renders this line as
        // the refresh starts and ends.
        var read = State.IsRefreshing
            ? "Reading again…"
            : State.ReadAt is { } at ? "Read " + LocalMarker.Ago(at) + ", on this machine." : "Read on this machine.";

        builder.OpenElement(26, "p");
        builder.AddAttribute(27, "class", "mt-4 flex flex-wrap items-center gap-x-3 gap-y-2 border-t border-line-soft pt-4 text-small text-mist");
        builder.OpenElement(28, "span");
        builder.AddContent(29, read);
        builder.AddContent(30, " Nothing is guessed.");
        builder.CloseElement();
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnExplain));
        builder.AddAttribute(34, "class", Link);
        builder.AddContent(35, "How this was read");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>A bezelled panel around one part of the page.</summary>
    private static void AddPanel(RenderTreeBuilder builder, int sequence, string cssClass, string innerClass, RenderFragment content)
    {
        // The content goes in as ChildContent through AddAttribute. The three parameters take
        // sequence+1 to sequence+3, so callers leave a gap of four.
        builder.OpenComponent<Bezel>(sequence);
        builder.AddComponentParameter(sequence + 1, "Class", cssClass);
        builder.AddComponentParameter(sequence + 2, "InnerClass", innerClass);
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the named icon at the given pixel size. It uses sequence, sequence+1 and sequence+2,
    /// so callers reserve three numbers.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>The arrow at the end of a row that opens something.</summary>
    private static void AddChevron(RenderTreeBuilder builder)
    {
        // The 900 range keeps this helper's numbers apart from those of RenderDoes and
        // RenderKeeps, which call it inside their rows.
        builder.OpenElement(900, "span");
        builder.AddAttribute(901, "class", "text-haze transition-transform duration-400 ease-fluid group-hover:translate-x-0.5 group-hover:text-ink");
        AddIcon(builder, 902, "chevron-right", 13);
        builder.CloseElement();
    }

    /// <summary>An entry's title, its technical name when asked for, and whether it was followed only in part.</summary>
    private void AddEntryText(RenderTreeBuilder builder, EndpointEntry entry)
    {
        // Uses the 910 range because it is called from rows in both RenderDoes loops.
        builder.OpenElement(910, "span");
        builder.AddAttribute(911, "class", "min-w-0 flex-1");
        builder.OpenElement(912, "span");
        builder.AddAttribute(913, "class", "block truncate text-body leading-normal font-medium tracking-snug text-ink");
        builder.AddAttribute(914, "title", entry.Title);
        builder.AddContent(915, entry.Title);
        builder.CloseElement();
        // The technical name is shown whenever the preference is on, with no check for an empty
        // value.
        if (Preferences.Technical)
        {
            builder.OpenElement(916, "span");
            builder.AddAttribute(917, "class", "mt-0.5 block truncate font-mono text-caption text-haze");
            builder.AddAttribute(918, "title", entry.TechnicalName);
            builder.AddContent(919, entry.TechnicalName);
            builder.CloseElement();
        }

        builder.CloseElement();

        // The marker comes from _partial, so it reflects the cached overview and not Coverage
        // directly.
        if (_partial.Contains(entry.Id))
        {
            builder.OpenComponent<Marker>(920);
            builder.AddComponentParameter(921, "Kind", MarkerKind.NotWorkedOut);
            builder.AddComponentParameter(922, "Hint", PartialHint);
            builder.CloseComponent();
        }
    }

    /// <summary>"All n" under a group, or "Show fewer" once it is open.</summary>
    private void AddMoreButton(RenderTreeBuilder builder, OverviewGroup group, bool open)
    {
        // Uses the 930 range. It calls Toggle just as the folded heading does, so both controls
        // act on the same _open entry.
        builder.OpenElement(930, "button");
        builder.AddAttribute(931, "type", "button");
        builder.AddAttribute(932, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(group.Name)));
        builder.AddAttribute(933, "class", Link + " ml-3 mt-1.5");
        // The label follows the open state, for example "All 8" while closed and "Show fewer"
        // while open.
        builder.AddContent(934, open ? "Show fewer" : $"All {group.Count}");
        builder.CloseElement();
    }

    /// <summary>The link to the full list of a part of the page.</summary>
    private void AddAllLink(RenderTreeBuilder builder, int count, Place place)
    {
        // Uses the 940 range. The count passed in is rendered as it stands, so RenderDoes passes
        // endpoints plus background and RenderKeeps passes the number of named things.
        builder.OpenElement(940, "button");
        builder.AddAttribute(941, "type", "button");
        builder.AddAttribute(942, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPlace.InvokeAsync(place)));
        builder.AddAttribute(943, "class", Link);
        builder.AddContent(944, "All ");
        builder.AddContent(945, count);
        builder.AddContent(946, " ");
        AddIcon(builder, 947, "arrow-right", 12);
        builder.CloseElement();
    }

    /// <summary>
    /// Puts a long group away, or gets it back, without paying for the reading
    /// again: the data is in the record and only the view of it changes.
    /// </summary>
    private void Toggle(string group)
    {
        // Remove returns false when the name is absent, so a single call opens a closed group and
        // closes an open one. No query runs, and the re-render that follows the click redraws from
        // the cached overview.
        if (!_open.Remove(group))
        {
            _open.Add(group);
        }
    }

    /// <summary>What a thing is read with, in one line for the list of them.</summary>
    private static string Used(OverviewThing thing)
    {
        // Endpoint wording comes first. For example, ChangedBy 3 and ReadBy 2 gives "Changed by 3
        // · only read by 2". ChangedBy 1 alone gives "Changed by 1 endpoint". ReadBy 4 alone gives
        // "Only read, by 4 endpoints". Both zero gives "No endpoint was seen using it".
        var both = thing.ChangedBy > 0 && thing.ReadBy > 0;
        var named = both
            ? $"Changed by {thing.ChangedBy} · only read by {thing.ReadBy}"
            : thing.ChangedBy > 0 ? "Changed by " + Plural(thing.ChangedBy, "endpoint", "endpoints")
            : thing.ReadBy > 0 ? "Only read, by " + Plural(thing.ReadBy, "endpoint", "endpoints")
            : "No endpoint was seen using it";

        // Background usage is appended as a suffix, or as nothing when both of its counts are
        // zero. Both counts non-zero gives ", background work: 2 can change it, 1 only read it";
        // one alone is phrased by StartWords.Count.
        var background = thing.ChangedByBackground > 0 && thing.ReadByBackground > 0
            ? $" · background work: {thing.ChangedByBackground} can change it, {thing.ReadByBackground} only read it"
            : thing.ChangedByBackground > 0 ? " · changed by " + StartWords.Count(thing.ChangedByBackground)
            : thing.ReadByBackground > 0 ? " · read by " + StartWords.Count(thing.ReadByBackground) : "";

        // The two parts are joined directly, because every non-empty suffix begins with its own "
        // · " separator.
        return named + background;
    }

    /// <summary>The headline of how far the code was followed.</summary>
    private static string Followed(Coverage coverage, bool both)
    {
        // The nouns depend only on whether background work exists, so "stories" covers endpoints
        // and background work together.
        var (one, many) = both ? ("story", "stories") : ("endpoint", "endpoints");
        var full = coverage.Full;
        var partial = coverage.Partial;

        // Arms are tried in order. (1, 0) gives "Its one endpoint was followed in full.", (4, 0)
        // gives "All 4 endpoints were followed in full.", (0, 1) gives "Its one endpoint was
        // followed only in part.", and (4, 2) gives "4 followed in full, 2 in part.". (0, 0)
        // matches the first arm and gives "All 0 endpoints were followed in full.".
        return (full, partial) switch
        {
            (_, 0) => full == 1 ? $"Its one {one} was followed in full." : $"All {full} {many} were followed in full.",
            (0, _) => partial == 1 ? $"Its one {one} was followed only in part." : $"All {partial} {many} were followed only in part.",
            _ => $"{full} followed in full, {partial} in part.",
        };
    }

    /// <summary>
    /// The count is always printed and only the noun changes: 1 gives "1 endpoint", while 0 and 2
    /// give "0 endpoints" and "2 endpoints".
    /// </summary>
    private static string Plural(int count, string one, string many) => $"{count} {(count == 1 ? one : many)}";

    /// <summary>
    /// The services' events may be raised outside the renderer's dispatcher. InvokeAsync queues
    /// StateHasChanged onto it, and the returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <inheritdoc />
    public void Dispose()
    {
        // Removes the same handler that OnInitialized added, so the services' events no longer
        // hold this component or try to re-render it after it has been removed.
        Preferences.Changed -= OnChanged;
        State.Changed -= OnChanged;
    }
}
