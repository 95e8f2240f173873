/*
 * Renders a filterable panel that lists endpoints and background work from a catalog, with a
 * search box, action pills, a who-is-allowed dropdown and an area/who grouping switch. The parent
 * owns the filter values: it passes them in as parameters and gets changes back through the
 * callbacks, so this component never changes Search, Action, Access or ByAccess itself. Each time
 * parameters arrive, OnParametersSet filters the catalog and caches the visible entries and
 * groups. BuildRenderTree then draws only from those caches. The only state kept locally is
 * whether the dropdown is open, the dropdown's find text and the two fold flags.
 */
using CodeConstellation.App.Components.Shared;
using CodeConstellation.Core.Endpoints;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Endpoints;

public class EndpointList : ComponentBase
{
    /// <summary>
    /// Defaults to the empty catalog so the render and filter code can read counts and groups
    /// without null checks before the parent assigns a value.
    /// </summary>
    [Parameter, EditorRequired]
    public EndpointCatalog Catalog { get; set; } = EndpointCatalog.Empty;

    [Parameter]
    public string Search { get; set; } = "";

    [Parameter]
    public EndpointAction? Action { get; set; }

    [Parameter]
    public AccessFilter? Access { get; set; }

    [Parameter]
    public bool ByAccess { get; set; }

    /// <summary>
    /// Compared with each entry's Id using string equality, which is ordinal, to highlight the
    /// selected row and set aria-current on it.
    /// </summary>
    [Parameter]
    public string? SelectedId { get; set; }

    /// <summary>
    /// Switches rule headings to their technical form, is passed to every AccessBadge, and adds a
    /// line with each entry's TechnicalName.
    /// </summary>
    [Parameter]
    public bool Technical { get; set; }

    /// <summary>
    /// Raised on every keystroke with the raw input text; a null value is sent as an empty string.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSearch { get; set; }

    /// <summary>
    /// Receives null when the user picks "All", which clears the action filter.
    /// </summary>
    [Parameter]
    public EventCallback<EndpointAction?> OnAction { get; set; }

    [Parameter]
    public EventCallback<AccessFilter?> OnAccess { get; set; }

    [Parameter]
    public EventCallback<bool> OnGroupBy { get; set; }

    [Parameter]
    public EventCallback<EndpointEntry> OnSelect { get; set; }

    /// <summary>
    /// Shared class for the small "changes stored information" and "no description" tags in each
    /// row.
    /// </summary>
    const string Tag = "inline-flex items-center gap-1 rounded-full bg-glass px-2 py-0.5 text-micro text-mist ring-1 ring-line-soft";

    /// <summary>
    /// Filtered results cached by OnParametersSet and read by every render. They start empty so a
    /// render before the first parameter pass draws nothing.
    /// </summary>
    IReadOnlyList<EndpointEntry> _endpoints = Array.Empty<EndpointEntry>();
    IReadOnlyList<EndpointEntry> _background = Array.Empty<EndpointEntry>();
    IReadOnlyList<EndpointGroup> _groups = Array.Empty<EndpointGroup>();
    IReadOnlyList<EndpointGroup> _backgroundGroups = Array.Empty<EndpointGroup>();
    /// <summary>
    /// Distinct actions across the whole catalog, not only the filtered entries, so an action pill
    /// does not disappear while a search hides its entries.
    /// </summary>
    List<EndpointAction> _actions = new();

    /// <summary>
    /// Whether the access dropdown is open. The key button toggles it; Choose and any click in the
    /// list area close it.
    /// </summary>
    bool _menu;
    /// <summary>
    /// Find text typed into the dropdown. Only Wanted reads it, and Choose clears it.
    /// </summary>
    string _menuSearch = "";
    bool _foldEndpoints;
    bool _foldBackground;

    /// <summary>
    /// Count of everything in the catalog. For example, 12 endpoints and 3 background items give
    /// 15.
    /// </summary>
    int Total => Catalog.Total + Catalog.BackgroundTotal;
    /// <summary>
    /// Background entries have neither an action nor an access rule, so either filter leaves no
    /// background entry to show.
    /// </summary>
    bool HidesBackground => Action is not null || Access is not null;

    /// <summary>
    /// Wraps the header and the lists in a Bezel. Both are drawn by the child fragment through the
    /// Bezel's builder, so their sequence numbers share one numbering space.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Bezel>(0);
        builder.AddComponentParameter(1, "Class", "flex h-full min-h-0 flex-col");
        builder.AddComponentParameter(2, "InnerClass", "flex h-full min-h-0 flex-col");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(inner =>
        {
            Header(inner);
            Lists(inner);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers here run 4 to 66 and then 123 to 144, around Menu's 67 to 122. Each
    /// position keeps a fixed, rising number so the render diff matches frames between renders.
    /// </summary>
    void Header(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "border-b border-line-soft px-5 pb-4 pt-5");

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "flex items-baseline justify-between text-label text-haze");
        builder.AddMarkupContent(8, "\r\n            What this application does\r\n            ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "font-mono normal-case tracking-normal");
        // Compares the shown count with the catalog total. With Total 15 and 4 entries showing,
        // the label reads "4 of 15"; when all show, it reads "15".
        var shown = _endpoints.Count + _background.Count;
        builder.AddContent(11, shown == Total ? $"{Total}" : $"{shown} of {Total}");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n\r\n        ");

        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "mt-4 flex items-center gap-3 rounded-full bg-glass px-4 py-2 ring-1 ring-line-soft focus-within:ring-line-strong");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "text-mist");
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Name", "search");
        builder.AddComponentParameter(19, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n            ");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "type", "text");
        // The value comes from the parent on each render, so the box always shows the parent's
        // current search text.
        builder.AddAttribute(23, "value", Search);
        builder.AddAttribute(24, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => OnSearch.InvokeAsync(e.Value?.ToString() ?? string.Empty)));
        builder.AddAttribute(25, "placeholder", "Search in ordinary words");
        builder.AddAttribute(26, "spellcheck", "false");
        builder.AddAttribute(27, "autocomplete", "off");
        builder.AddAttribute(28, "aria-label", "Search what the application does");
        builder.AddAttribute(29, "class", "selectable min-w-0 flex-1 bg-transparent text-body text-ink outline-none placeholder:text-haze");
        builder.CloseElement();
        builder.CloseElement();

        // The filter controls appear only when the catalog has at least one endpoint; a catalog
        // with only background work shows just the search box.
        if (Catalog.Total > 0)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "mt-3 flex flex-wrap gap-1");
            builder.AddAttribute(32, "role", "radiogroup");
            builder.AddAttribute(33, "aria-label", "Kind of action");

            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "role", "radio");
            builder.AddAttribute(37, "aria-checked", Action is null ? "true" : "false");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(null)));
            builder.AddAttribute(39, "class", Pill(Action is null));
            builder.AddContent(40, "All");
            builder.CloseElement();

            // The foreach variable is a new variable on each pass, so each click lambda captures
            // its own action.
            foreach (var action in _actions)
            {
                var active = Action == action;
                builder.OpenElement(41, "button");
                builder.AddAttribute(42, "type", "button");
                builder.AddAttribute(43, "role", "radio");
                builder.AddAttribute(44, "aria-checked", active ? "true" : "false");
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAction.InvokeAsync(action)));
                builder.AddAttribute(46, "class", Pill(active));
                // The pill label is the verb FlowStyle gives for the action, not the enum name.
                builder.AddContent(47, FlowStyle.Of(action).Verb);
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "mt-2.5 flex flex-wrap items-center gap-x-2 gap-y-1.5");

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "relative");
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "type", "button");
            // This changes local state only and calls no parent callback. Blazor re-renders this
            // component after its own event handler runs, which shows or hides the menu.
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _menu = !_menu; }));
            builder.AddAttribute(55, "aria-haspopup", "listbox");
            builder.AddAttribute(56, "aria-expanded", _menu ? "true" : "false");
            builder.AddAttribute(57, "class", "inline-flex items-center gap-1.5 rounded-full px-3 py-1 text-caption font-medium ring-1 transition-colors duration-200 ease-fluid "
                                              + (Access is null
                                                  ? "text-mist ring-line-soft hover:text-ink"
                                                  : "bg-select text-ink ring-line-strong"));
            builder.OpenComponent<Icon>(58);
            builder.AddComponentParameter(59, "Name", "key");
            builder.AddComponentParameter(60, "Size", 11);
            builder.CloseComponent();
            builder.AddContent(61, " ");
            // Shows the active filter's label in place of the prompt, so the button also shows
            // which access filter is in force.
            builder.AddContent(62, Access is null ? "Who is allowed" : Access.Label);
            builder.AddContent(63, " ");
            builder.OpenComponent<Icon>(64);
            builder.AddComponentParameter(65, "Name", "chevron-down");
            builder.AddComponentParameter(66, "Size", 10);
            builder.CloseComponent();
            builder.CloseElement();

            // Menu is drawn inside the relative wrapper so that its absolutely positioned panel
            // sits under this button.
            if (_menu)
                Menu(builder);

            builder.CloseElement();
            // Numbering resumes at 123 because Menu uses 67 to 122 inside this wrapper.
            builder.AddMarkupContent(123, "\r\n\r\n                ");

            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "ml-auto flex items-center gap-0.5 rounded-full p-0.5 ring-1 ring-line-soft");
            builder.AddAttribute(126, "role", "radiogroup");
            builder.AddAttribute(127, "aria-label", "Group endpoints by");

            // Area and Who act as a two-option radio. Each reports its value to the parent, and
            // the checked state is the opposite on the two buttons.
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "type", "button");
            builder.AddAttribute(130, "role", "radio");
            builder.AddAttribute(131, "aria-checked", ByAccess ? "false" : "true");
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnGroupBy.InvokeAsync(false)));
            builder.AddAttribute(133, "class", Pill(!ByAccess));
            builder.AddAttribute(134, "title", "Group endpoints by the area they belong to");
            builder.AddContent(135, "Area");
            builder.CloseElement();
            builder.AddMarkupContent(136, "\r\n                    ");

            builder.OpenElement(137, "button");
            builder.AddAttribute(138, "type", "button");
            builder.AddAttribute(139, "role", "radio");
            builder.AddAttribute(140, "aria-checked", ByAccess ? "true" : "false");
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnGroupBy.InvokeAsync(true)));
            builder.AddAttribute(142, "class", Pill(ByAccess));
            builder.AddAttribute(143, "title", "Group endpoints by who is allowed to use them");
            builder.AddContent(144, "Who");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the dropdown in this order: an optional find box, the "Everyone" option, one option
    /// for each access kind that has endpoints, then the named roles and rules that match the find
    /// text.
    /// </summary>
    void Menu(RenderTreeBuilder builder)
    {
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "absolute left-0 top-full z-10 mt-1.5 w-[17rem] animate-menu rounded-card bg-raised p-2 shadow-float ring-1 ring-line");
        builder.AddAttribute(69, "role", "listbox");
        builder.AddAttribute(70, "aria-label", "Who is allowed");

        // The find box appears only for more than 8 names. For example, 9 names show it and 8 do
        // not.
        if (Catalog.AccessNames.Count > 8)
        {
            builder.OpenElement(71, "input");
            builder.AddAttribute(72, "type", "text");
            builder.AddAttribute(73, "placeholder", "Find a role or rule");
            builder.AddAttribute(74, "spellcheck", "false");
            builder.AddAttribute(75, "autocomplete", "off");
            builder.AddAttribute(76, "aria-label", "Find a role or rule");
            builder.AddAttribute(77, "class", "selectable mb-1.5 w-full rounded-full bg-glass px-3 py-1.5 text-small text-ink outline-none ring-1 ring-line-soft placeholder:text-haze focus:ring-line-strong");
            // BindConverter, CreateBinder and SetUpdatesAttributeName together act as a two-way
            // binding on _menuSearch. The binder updates the field on each input, and the renderer
            // treats the value attribute as already updated by that event.
            builder.AddAttribute(78, "value", BindConverter.FormatValue(_menuSearch));
            builder.AddAttribute(79, "oninput", EventCallback.Factory.CreateBinder(this, value => _menuSearch = value ?? "", _menuSearch));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "scroll-thin max-h-[19rem] overflow-y-auto");

        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "type", "button");
        builder.AddAttribute(84, "role", "option");
        // Choosing "Everyone" sends null, which clears the access filter.
        builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(null)));
        builder.AddAttribute(86, "class", Option(Access is null));
        builder.AddContent(87, "Everyone ");
        builder.OpenElement(88, "span");
        builder.AddAttribute(89, "class", "font-mono text-haze");
        // The count is Catalog.Total, the number of endpoints, because background work is never
        // filtered by access.
        builder.AddContent(90, Catalog.Total);
        builder.CloseElement();
        builder.CloseElement();

        // Kinds are listed in the fixed order of the Kinds array. A kind with a count of zero is
        // skipped, so the menu offers no option that would empty the list.
        foreach (var kind in Kinds.Where(k => Catalog.Access.Of(k) > 0))
        {
            // The filter carries only the kind, with the other two parts left null. The highlight
            // on the next line compares the current Access with this newly built filter.
            var filter = new AccessFilter(kind, null, null);
            var (icon, colour) = Semantic.Of(kind);

            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "type", "button");
            builder.AddAttribute(93, "role", "option");
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(filter)));
            builder.AddAttribute(95, "class", Option(Access == filter));
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "flex min-w-0 items-center gap-2");
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "style", "color: " + colour);
            builder.OpenComponent<Icon>(100);
            builder.AddComponentParameter(101, "Name", icon);
            builder.AddComponentParameter(102, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(103, "span");
            builder.AddAttribute(104, "class", "truncate");
            builder.AddContent(105, AccessWords.Heading(kind));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n                                        ");
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "font-mono text-haze");
            builder.AddContent(109, Catalog.Access.Of(kind));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Wanted narrows the names by the find text; with no find text every name is listed.
        foreach (var name in Catalog.AccessNames.Where(Wanted))
        {
            var filter = name.Filter;
            // Rule headings depend on the Technical switch; role headings do not.
            var heading = name.IsRule ? AccessWords.RuleHeading(name.Name, Technical) : AccessWords.RoleHeading(name.Name);

            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "type", "button");
            builder.AddAttribute(112, "role", "option");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(filter)));
            builder.AddAttribute(114, "class", Option(Access == filter));
            builder.OpenElement(115, "span");
            builder.AddAttribute(116, "class", "min-w-0 truncate");
            builder.AddAttribute(117, "title", heading);
            builder.AddContent(118, heading);
            builder.CloseElement();
            builder.AddMarkupContent(119, "\r\n                                        ");
            builder.OpenElement(120, "span");
            builder.AddAttribute(121, "class", "font-mono text-haze");
            builder.AddContent(122, name.Count);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the scrollable body: an empty-result message, the foldable Endpoints section, then the
    /// foldable Background work section. Sequence numbers run 145 to 215.
    /// </summary>
    void Lists(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(145, "\r\n\r\n    ");
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "scroll-thin min-h-0 flex-1 overflow-y-auto px-2 pb-3 pt-2");
        // Any click inside the list area closes the access menu. The menu is in the header, so
        // clicks inside the menu itself do not reach this handler.
        builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _menu = false; }));

        // The message appears when both filtered lists are empty, which also covers a catalog that
        // has no entries.
        if (_endpoints.Count + _background.Count == 0)
            builder.AddMarkupContent(149, "<p class=\"px-4 py-10 text-center text-body leading-relaxed text-mist\">Nothing matches. Try fewer or different words.</p>");

        // The Endpoints section is skipped entirely when the catalog has no endpoints; the
        // background section below is always drawn.
        if (Catalog.Total > 0)
        {
            builder.OpenElement(150, "button");
            builder.AddAttribute(151, "type", "button");
            builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _foldEndpoints = !_foldEndpoints; }));
            builder.AddAttribute(153, "aria-expanded", _foldEndpoints ? "false" : "true");
            builder.AddAttribute(154, "class", "flex w-full items-center gap-2 rounded-chip px-3 pb-1 pt-3 text-left text-small font-medium tracking-snug text-ink");
            builder.OpenComponent<Icon>(155);
            builder.AddComponentParameter(156, "Name", _foldEndpoints ? "chevron-right" : "chevron-down");
            builder.AddComponentParameter(157, "Size", 11);
            builder.CloseComponent();
            builder.AddMarkupContent(158, "\r\n                ");
            builder.AddMarkupContent(159, "<span class=\"flex-1\">Endpoints</span>\r\n                ");
            builder.OpenElement(160, "span");
            builder.AddAttribute(161, "class", "font-mono text-caption text-haze");
            // Counts only endpoints. For example, 3 of 12 shows "3 of 12".
            builder.AddContent(162, _endpoints.Count == Catalog.Total ? $"{Catalog.Total}" : $"{_endpoints.Count} of {Catalog.Total}");
            builder.CloseElement();
            builder.CloseElement();

            if (!_foldEndpoints)
            {
                // When grouped by access, an endpoint can sit in several groups. For example, 5
                // endpoints with one of them under two rules sum to 6 group rows, and 6 is more
                // than 5, so the note is shown.
                if (ByAccess && _groups.Sum(g => g.Entries.Count) > _endpoints.Count)
                    builder.AddMarkupContent(163, "<p class=\"px-3 pt-1 text-caption leading-normal text-haze\">An endpoint that names more than one role or rule appears under each. It is still one endpoint.</p>");

                foreach (var group in _groups)
                {
                    builder.OpenElement(164, "p");
                    builder.AddAttribute(165, "class", "flex items-center justify-between px-3 pb-1.5 pt-3.5 text-label text-haze");
                    builder.AddContent(166, group.Name);
                    builder.AddMarkupContent(167, "\r\n                        ");
                    builder.OpenElement(168, "span");
                    builder.AddAttribute(169, "class", "font-mono tracking-normal");
                    builder.AddContent(170, group.Entries.Count);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(171, "\r\n                    ");
                    builder.OpenElement(172, "ul");
                    builder.AddAttribute(173, "class", "space-y-0.5");
                    foreach (var entry in group.Entries)
                    {
                        builder.OpenElement(174, "li");
                        // The key pairs the group name with the Id, so the same endpoint listed
                        // under two groups gets two different keys and each row keeps its identity
                        // across re-renders.
                        builder.SetKey((group.Name, entry.Id));
                        builder.AddContent(175, Row(entry));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
        }

        // The Background work header is always drawn, even when the catalog has none, so the
        // explanation below can say what background work means.
        builder.OpenElement(176, "button");
        builder.AddAttribute(177, "type", "button");
        builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _foldBackground = !_foldBackground; }));
        builder.AddAttribute(179, "aria-expanded", _foldBackground ? "false" : "true");
        builder.AddAttribute(180, "class", "mt-3 flex w-full items-center gap-2 rounded-chip border-t border-line-soft px-3 pb-1 pt-4 text-left text-small font-medium tracking-snug text-ink");
        builder.OpenComponent<Icon>(181);
        builder.AddComponentParameter(182, "Name", _foldBackground ? "chevron-right" : "chevron-down");
        builder.AddComponentParameter(183, "Size", 11);
        builder.CloseComponent();
        builder.AddMarkupContent(184, "\r\n            ");
        builder.OpenElement(185, "span");
        builder.AddAttribute(186, "class", "flex-1");
        builder.AddContent(187, "Background work");
        builder.CloseElement();
        builder.AddMarkupContent(188, "\r\n            ");
        builder.OpenElement(189, "span");
        builder.AddAttribute(190, "class", "font-mono text-caption text-haze");
        // Shows the visible count against the background total. While a filter hides background
        // work it reads "0 of N".
        builder.AddContent(191, _background.Count == Catalog.BackgroundTotal ? $"{Catalog.BackgroundTotal}" : $"{_background.Count} of {Catalog.BackgroundTotal}");
        builder.CloseElement();
        builder.CloseElement();

        if (!_foldBackground)
        {
            builder.OpenElement(192, "p");
            builder.AddAttribute(193, "class", "px-3 pt-1 text-caption leading-normal text-haze");
            builder.AddContent(194, "What the application does without being asked.");
            builder.CloseElement();

            // An empty catalog explains what background work is. Otherwise, if a filter hides
            // background work, a note says why. In that case _backgroundGroups is empty, because
            // Narrow keeps nothing from an empty visible list, so no groups follow the note.
            if (Catalog.BackgroundTotal == 0)
            {
                builder.OpenElement(195, "p");
                builder.AddAttribute(196, "class", "px-3 pb-2 pt-3 text-small leading-relaxed text-mist");
                builder.AddContent(197, "None was found. ");
                builder.AddContent(198, "Background work is whatever the application starts by itself: on a schedule, when a message arrives, when it starts up, or handed over to be done later.");
                builder.CloseElement();
            }
            else if (HidesBackground)
            {
                builder.OpenElement(199, "p");
                builder.AddAttribute(200, "class", "px-3 pb-2 pt-3 text-small leading-relaxed text-mist");
                builder.AddMarkupContent(201, "\r\n                    Hidden while the list is narrowed by ");
                // When both filters are set, the message names the access filter.
                builder.AddContent(202, Access is not null ? "who is allowed" : "kind of action");
                builder.AddMarkupContent(203, ": background work has neither.\r\n                ");
                builder.CloseElement();
            }

            foreach (var group in _backgroundGroups)
            {
                builder.OpenElement(204, "p");
                builder.AddAttribute(205, "class", "flex items-center justify-between px-3 pb-1.5 pt-3.5 text-label text-haze");
                builder.AddContent(206, group.Name);
                builder.AddMarkupContent(207, "\r\n                    ");
                builder.OpenElement(208, "span");
                builder.AddAttribute(209, "class", "font-mono tracking-normal");
                builder.AddContent(210, group.Entries.Count);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(211, "\r\n                ");
                builder.OpenElement(212, "ul");
                builder.AddAttribute(213, "class", "space-y-0.5");
                foreach (var entry in group.Entries)
                {
                    builder.OpenElement(214, "li");
                    // Background rows appear in only one group each, so the Id alone serves as the
                    // key.
                    builder.SetKey(entry.Id);
                    builder.AddContent(215, Row(entry));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs each time the parent supplies parameters and rebuilds every cache from the current
    /// Catalog and filters, so renders never filter on their own.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Endpoints are searched with the current action and access filters. The background search
        // on the next lines passes null for both and sets the named background flag.
        _endpoints = EndpointCatalog.Search(Catalog, Search, Action, false, Access, false);
        _background = HidesBackground
            ? Array.Empty<EndpointEntry>()
            : EndpointCatalog.Search(Catalog, Search, null, false, null, background: true);

        // Ids of everything that survived the search, compared ordinally, so the grouped views can
        // be cut down to match.
        var visible = _endpoints.Concat(_background).Select(e => e.Id)
            .ToHashSet(StringComparer.Ordinal);

        // Keeps each group's order and entry order from the catalog and drops groups left empty.
        // For example, a group of 3 with 1 visible entry becomes a group of 1, and a group with
        // none visible disappears.
        IReadOnlyList<EndpointGroup> Narrow(IEnumerable<EndpointGroup> groups) => groups
            .Select(g => new EndpointGroup(g.Name, g.Entries.Where(e => visible.Contains(e.Id)).ToList()))
            .Where(g => g.Entries.Count > 0).ToList();

        // In access mode, groups are built fresh from the filtered endpoints. In area mode, the
        // catalog's own groups are narrowed to the visible Ids.
        _groups = ByAccess ? EndpointCatalog.ByAccess(Catalog, _endpoints, Technical) : Narrow(Catalog.Groups);
        _backgroundGroups = Narrow(Catalog.Background);

        _actions = Catalog.Groups.SelectMany(g => g.Entries).Select(e => e.Action)
            .Distinct().Order().ToList();
    }

    /// <summary>
    /// Closes the menu and clears its find text before notifying the parent, so the render after
    /// the choice shows a closed menu with an empty find box.
    /// </summary>
    async Task Choose(AccessFilter? filter)
    {
        _menu = false;
        _menuSearch = "";
        await OnAccess.InvokeAsync(filter);
    }

    /// <summary>
    /// An empty find text matches every name. Otherwise a name matches if its Name or PlainName
    /// contains the text, ignoring case.
    /// </summary>
    bool Wanted(AccessName name) => _menuSearch.Length == 0
        || name.Name.Contains(_menuSearch, StringComparison.OrdinalIgnoreCase)
        || name.PlainName.Contains(_menuSearch, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fixes the order of the kind options in the dropdown.
    /// </summary>
    static readonly AccessKind[] Kinds =
        [AccessKind.AnyoneAuthenticated, AccessKind.Named, AccessKind.Rule];

    /// <summary>
    /// Returns a separate fragment per entry, with its own sequence numbering from 0, which is
    /// placed inside each list item.
    /// </summary>
    RenderFragment Row(EndpointEntry entry) => builder =>
    {
        // Background rows get a fixed word and a grey colour. Other rows take their verb and
        // colour from the entry's action. The word is only drawn for non-background rows; the
        // colour is used for the dot in both.
        var (word, colour) = entry.IsBackground ? ("On its own", "#9a9aaa") : FlowStyle.Of(entry.Action);
        var selected = entry.Id == SelectedId;

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () => OnSelect.InvokeAsync(entry)));
        // A null value leaves aria-current off the element, so only the selected row carries it.
        builder.AddAttribute(3, "aria-current", selected ? "true" : null);
        builder.AddAttribute(4, "class", "group w-full rounded-card px-3 py-2.5 text-left transition-colors duration-200 ease-fluid "
                                         + (selected
                                             ? "bg-lift ring-1 ring-line"
                                             : "hover:bg-glass"));

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "flex items-start gap-3");

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "mt-[0.4rem] h-1.5 w-1.5 shrink-0 rounded-full");
        builder.AddAttribute(9, "style", $"background: {colour}; box-shadow: 0 0 8px {colour}");
        builder.CloseElement();

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "min-w-0 flex-1");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "block text-body font-medium leading-snug tracking-snug "
                                          + (selected ? "text-ink" : "text-ink/90"));
        builder.AddContent(14, entry.Title);
        builder.CloseElement();

        if (!entry.IsBackground)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "mt-1 flex flex-wrap items-center gap-x-2 gap-y-1 text-micro text-haze");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "text-label");
            builder.AddAttribute(19, "style", $"color: {colour}");
            builder.AddContent(20, word);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\r\n                            ");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "truncate font-mono text-caption");
            builder.AddAttribute(24, "title", entry.Route);
            builder.AddContent(25, entry.Route);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "mt-1.5 flex flex-wrap items-center gap-1.5");
        // An entry with a Start value shows how it starts instead of an access badge. The access
        // badge is filled when the entry changes stored data.
        if (entry.Start is not null)
        {
            builder.OpenComponent<StartBadge>(28);
            builder.AddComponentParameter(29, "Start", entry.Start);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<AccessBadge>(30);
            builder.AddComponentParameter(31, "Statement", entry.Access);
            builder.AddComponentParameter(32, "Technical", Technical);
            builder.AddComponentParameter(33, "Filled", entry.ChangesData == Known.Yes);
            builder.CloseComponent();
        }

        if (entry.ChangesData == Known.Yes)
        {
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", Tag);
            builder.AddAttribute(36, "title", entry.IsBackground
                ? "This changes stored information"
                : "Using this changes stored information");
            builder.OpenComponent<Icon>(37);
            builder.AddComponentParameter(38, "Name", "database");
            builder.AddComponentParameter(39, "Size", 10);
            builder.CloseComponent();
            builder.AddContent(40, " changes stored information");
            builder.CloseElement();
        }

        if (!entry.HasDescription)
        {
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", Tag);
            builder.AddAttribute(43, "title", "The code gave no words to describe this");
            builder.AddContent(44, "no description");
            builder.CloseElement();
        }

        builder.CloseElement();

        // Lists what hands work to this entry, naming at most two. For example, 5 starters show
        // two titles followed by " and 3 more"; 2 starters show just the two titles.
        if (Catalog.StartedBy.TryGetValue(entry.Id, out var starters))
        {
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "mt-1.5 flex flex-wrap items-center gap-x-1.5 gap-y-1 text-caption leading-normal text-haze");
            builder.OpenComponent<Icon>(47);
            builder.AddComponentParameter(48, "Name", "handover");
            builder.AddComponentParameter(49, "Size", 10);
            builder.CloseComponent();
            builder.AddMarkupContent(50, "\r\n                            from ");
            builder.AddContent(51, PlainLanguage.List(starters.Take(2).Select(s => s.Title).ToList()));
            builder.AddContent(52, starters.Count > 2 ? $" and {starters.Count - 2} more" : "");
            // The "may" marker appears when no starter's link has Named certainty.
            if (starters.All(s => s.Certainty != Certainty.Named))
            {
                builder.OpenComponent<Marker>(53);
                builder.AddComponentParameter(54, "Kind", MarkerKind.May);
                builder.AddComponentParameter(55, "Hint", "Worked out from the kind of message or item that starts this work, not read from a line that names it");
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        if (Technical)
        {
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "selectable mt-1.5 block break-all font-mono text-micro leading-normal text-haze");
            builder.AddContent(58, entry.TechnicalName);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Class for the action and grouping pills; the active pill gets the selected background.
    /// </summary>
    static string Pill(bool active) => "rounded-full px-3 py-1 text-caption font-medium transition-colors duration-200 ease-fluid "
        + (active ? "bg-select text-ink" : "text-mist hover:text-ink");

    /// <summary>
    /// Class for the dropdown options; the active option gets the selected background, and the
    /// others highlight on hover.
    /// </summary>
    static string Option(bool active) => "flex w-full items-center justify-between gap-3 rounded-chip px-3 py-1.5 text-left text-small transition-colors duration-200 ease-fluid "
        + (active ? "bg-select text-ink" : "text-mist hover:bg-glass hover:text-ink");
}
