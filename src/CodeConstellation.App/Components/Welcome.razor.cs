/*
 * Renders the welcome screen by building the Blazor render tree by hand: a fixed header, a pitch
 * whose buttons hand opening off to the shared State object, a list of trust lines, an error card
 * while State.Error is set, an illustration with the recent-codebases list, and a modal for
 * choosing among State.Candidates. The component keeps two pieces of its own state: the sample
 * path, looked up once at startup, and a local copy of the recents list, which it reloads through
 * the mediator after every pin or remove command. Everything else it shows comes from State and is
 * read again on each render.
 */
using CodeConstellation.App.Components.Shared;
using CodeConstellation.App.Features.Codebases;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Discovery;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Storage;
using MediatR;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components;

/// <summary>
/// The first screen: one pill action, the sample, the reading account, errors,
/// recents and the choice between found candidates.
/// </summary>
public class Welcome : StateComponent
{
    /// <summary>
    /// Blazor assigns injected properties before any lifecycle method runs, so the null!
    /// placeholder is never read by OnInitializedAsync or the click handlers.
    /// </summary>
    [Inject] private IMediator Mediator { get; set; } = null!;

    // The built sample solution, or null when it is not there — in which case the
    // button is hidden instead of offering a dead end.
    private string? _sample;

    // Recents do not live in app state: the page owns the list and this copy is
    // what renders. It is fetched once and again after each change.
    private IReadOnlyList<RecentItem> _recents = [];

    /// <summary>
    /// The sample lookup runs synchronously before the first await. If the recents query completes
    /// asynchronously, the first render already knows whether to show the sample button but still
    /// has the empty recents array, so the empty-state note shows until the query returns.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _sample = SampleLocator.FindSampleSolution();
        _recents = await Mediator.Send(new GetRecentsQuery());
    }

    /// <summary>
    /// Each literal integer marks one fixed source position for Blazor's diff. Inside loops the
    /// same numbers repeat on every pass, and skipped branches simply leave their numbers out. When
    /// editing, give a new frame a fresh constant in source order rather than renumbering the
    /// existing ones or computing numbers at runtime, or the diff will match the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // --- header: chip, product, the surface's one LOCAL marker --------------
        // Fixed so it rides over the page rather than being laid out with it.
        __builder.OpenElement(0, "header");
        // The header sits at z-20, above main's z-10, and the candidate overlay's z-40 covers it
        // in turn.
        __builder.AddAttribute(1, "class", "fixed inset-x-0 top-6 z-20 flex justify-center");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "flex w-max animate-rise items-center gap-3 rounded-full bg-glass py-2 pl-3 pr-4 ring-1 ring-line backdrop-blur-2xl");
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "flex h-7 w-7 items-center justify-center rounded-full bg-select text-ink");
        __builder.OpenComponent<Icon>(6);
        __builder.AddComponentParameter(7, "Name", "constellation");
        __builder.AddComponentParameter(8, "Size", 15);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n        ");
        __builder.AddMarkupContent(10, "<span class=\"text-body leading-normal font-medium tracking-snug\">CodeConstellation</span>\r\n        <span class=\"h-3 w-px bg-bright\"></span>\r\n        ");
        __builder.OpenComponent<Trust.LocalMarker>(11);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n\r\n");
        // --- the pitch and the action -------------------------------------------
        __builder.OpenElement(13, "main");
        __builder.AddAttribute(14, "class", "relative z-10 mx-auto grid h-full max-w-[1320px] grid-cols-1 items-center gap-14 px-8 pb-8 pt-24 lg:grid-cols-[minmax(0,1.08fr)_minmax(0,0.92fr)] lg:px-16");
        __builder.OpenElement(15, "section");
        __builder.AddAttribute(16, "class", "min-w-0");
        __builder.AddMarkupContent(17, "<span class=\"inline-flex animate-rise rounded-full bg-glass px-3 py-1.5 text-label text-mist ring-1 ring-line\">\r\n            For .NET codebases\r\n        </span>\r\n\r\n        ");
        __builder.AddMarkupContent(18, "<h1 class=\"mt-7 animate-rise text-display [animation-delay:60ms]\">\r\n            See what every endpoint\r\n            <span class=\"block bg-gradient-to-r from-ink via-nebula to-aurora bg-clip-text text-transparent\">actually does.</span></h1>\r\n\r\n        ");
        __builder.AddMarkupContent(19, "<p class=\"mt-7 max-w-[35rem] animate-rise text-subhead font-normal leading-relaxed text-mist [animation-delay:120ms]\">\r\n            And everything that touches a piece of stored information. Read from your code, told in plain words.\r\n        </p>\r\n\r\n        ");
        // Two doors, weighted: the real one first as the one action; the sample a ghost.
        __builder.OpenElement(20, "div");
        __builder.AddAttribute(21, "class", "mt-9 flex animate-rise flex-wrap items-center gap-3 [animation-delay:180ms]");
        __builder.OpenElement(22, "button");
        __builder.AddAttribute(23, "type", "button");
        // The callback's receiver is this component, so Blazor routes the click through it. The
        // actual opening is left entirely to State.
        __builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.OpenFileDialogAsync));
        __builder.AddAttribute(25, "class", "group inline-flex items-center gap-5 rounded-full bg-ink py-1.5 pl-7 pr-1.5 text-subhead text-void transition-transform duration-400 ease-fluid hover:scale-[1.02] active:scale-[0.98]");
        __builder.AddMarkupContent(26, "\r\n                Open your code\r\n                ");
        __builder.OpenElement(27, "span");
        __builder.AddAttribute(28, "class", "flex h-10 w-10 items-center justify-center rounded-full bg-black/10 transition-transform duration-400 ease-fluid group-hover:-translate-y-px group-hover:translate-x-1 group-hover:scale-105");
        __builder.OpenComponent<Icon>(29);
        __builder.AddComponentParameter(30, "Name", "arrow-up-right");
        __builder.AddComponentParameter(31, "Size", 18);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        // With no sample found, frames 32 to 42 are never emitted, and only the one action button
        // remains in this row.
        if (_sample is not null)
        {
            __builder.OpenElement(32, "button");
            __builder.AddAttribute(33, "type", "button");
            __builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.OpenSampleAsync));
            __builder.AddAttribute(35, "title", "Opens a small shop on the story of placing an order");
            __builder.AddAttribute(36, "class", "group inline-flex items-center gap-4 rounded-full bg-glass py-1.5 pl-7 pr-1.5 text-subhead text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.02] active:scale-[0.98]");
            __builder.AddMarkupContent(37, "\r\n                    See it on the sample\r\n                    ");
            __builder.OpenElement(38, "span");
            __builder.AddAttribute(39, "class", "flex h-10 w-10 items-center justify-center rounded-full bg-lift transition-transform duration-400 ease-fluid group-hover:scale-105");
            __builder.OpenComponent<Icon>(40);
            __builder.AddComponentParameter(41, "Name", "play");
            __builder.AddComponentParameter(42, "Size", 16);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\r\n\r\n        ");
        __builder.OpenElement(44, "p");
        __builder.AddAttribute(45, "class", "mt-5 animate-rise text-body text-mist [animation-delay:180ms]");
        __builder.AddMarkupContent(46, "\r\n            Pick a solution or project file, or\r\n            ");
        __builder.OpenElement(47, "button");
        __builder.AddAttribute(48, "type", "button");
        // The folder route is a separate State entry point from the file dialog above, offered
        // inline within the sentence.
        __builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.OpenFolderDialogAsync));
        __builder.AddAttribute(50, "class", "rounded text-mist underline decoration-white/20 underline-offset-4 transition-colors duration-200 ease-fluid hover:text-ink");
        __builder.AddMarkupContent(51, "\r\n                open a folder instead\r\n            ");
        __builder.CloseElement();
        __builder.AddMarkupContent(52, ".\r\n        ");
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\r\n\r\n        ");
        // What opening will and will not do — readable before a folder is chosen.
        __builder.OpenElement(54, "ul");
        __builder.AddAttribute(55, "class", "mt-9 grid max-w-[40rem] animate-rise grid-cols-1 gap-x-6 gap-y-4 border-t border-line-soft pt-6 [animation-delay:240ms] sm:grid-cols-3");
        // Trust lines carry no key, so Blazor diffs them by position. This is enough while the
        // list stays fixed between renders.
        foreach (AccountLine line in ReadingAccount.TrustLines)
        {
            __builder.OpenElement(56, "li");
            __builder.OpenElement(57, "p");
            __builder.AddAttribute(58, "class", "flex items-center gap-2 text-body leading-normal font-medium text-ink");
            __builder.AddMarkupContent(59, "<span class=\"h-1.5 w-1.5 shrink-0 rounded-full bg-aurora\"></span>");
            __builder.AddContent(60, line.Title);
            __builder.CloseElement();
            __builder.AddMarkupContent(61, "\r\n                    ");
            __builder.OpenElement(62, "p");
            __builder.AddAttribute(63, "class", "mt-1.5 text-small leading-normal text-mist");
            __builder.AddContent(64, line.Detail);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The error card is emitted inside the first section, after the trust lines, so it appears
        // under them rather than as an overlay. The dismiss button below hands clearing to
        // State.DismissError.
        if (State.Error is not null)
        {
            __builder.OpenComponent<Bezel>(65);
            __builder.AddComponentParameter(66, "Class", "mt-7 max-w-[35rem] animate-rise ring-rose-400/25");
            __builder.AddComponentParameter(67, "InnerClass", "flex items-start gap-4 p-5");
            // This fragment runs when Bezel renders it, not while this method runs, so State.Error
            // is read at that later moment.
            __builder.AddComponentParameter(68, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenElement(69, "span");
                __builder2.AddAttribute(70, "class", "mt-0.5 text-rose-300");
                __builder2.OpenComponent<Icon>(71);
                __builder2.AddComponentParameter(72, "Name", "warning");
                __builder2.AddComponentParameter(73, "Size", 18);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(74, "\r\n                ");
                __builder2.OpenElement(75, "div");
                __builder2.AddAttribute(76, "class", "min-w-0 flex-1");
                __builder2.AddMarkupContent(77, "<p class=\"text-body leading-normal font-medium\">That could not be opened</p>\r\n                    ");
                __builder2.OpenElement(78, "p");
                __builder2.AddAttribute(79, "class", "selectable mt-1 break-words text-small leading-relaxed text-mist");
                __builder2.AddContent(80, State.Error);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(81, "\r\n                ");
                __builder2.OpenElement(82, "button");
                __builder2.AddAttribute(83, "type", "button");
                __builder2.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.DismissError));
                __builder2.AddAttribute(85, "aria-label", "Dismiss");
                __builder2.AddAttribute(86, "class", "flex h-8 w-8 shrink-0 items-center justify-center rounded-full bg-glass text-mist transition-transform duration-400 ease-fluid hover:scale-110 hover:text-ink active:scale-95");
                __builder2.OpenComponent<Icon>(87);
                __builder2.AddComponentParameter(88, "Name", "close");
                __builder2.AddComponentParameter(89, "Size", 14);
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
        // This closes the pitch section opened at frame 15; the next section fills the grid's
        // second column.
        __builder.CloseElement();
        __builder.AddMarkupContent(90, "\r\n\r\n    ");
        // --- the story illustration and the recents, in one bezel ---------------
        __builder.OpenElement(91, "section");
        // The hidden and lg:block pair shows this section only at the lg breakpoint and above. On
        // narrower windows the illustration and the recents list are not on screen at all.
        __builder.AddAttribute(92, "class", "hidden min-w-0 animate-rise [animation-delay:200ms] lg:block");
        __builder.OpenComponent<Bezel>(93);
        __builder.AddComponentParameter(94, "InnerClass", "relative overflow-hidden");
        __builder.AddComponentParameter(95, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenElement(96, "div");
            // Padding shifts with the list: with no recents the illustration gets more room at the
            // top and bottom, and with recents it is framed tighter so the list fits below it.
            __builder2.AddAttribute(97, "class", _recents.Count == 0 ? "px-5 pb-2 pt-7" : "px-12 pb-0 pt-5");
            __builder2.OpenComponent<StoryIllustration>(98);
            __builder2.CloseComponent();
            __builder2.CloseElement();
            if (_recents.Count == 0)
            {
                __builder2.AddMarkupContent(99, "<div class=\"border-t border-line-soft p-6\"><p class=\"text-label text-haze\">Recent</p>\r\n                    <p class=\"mt-3 text-body leading-relaxed text-mist\">Codebases you open will be listed here, with the ones you pin kept on top.</p></div>");
                // This return leaves only the Bezel child fragment, not BuildRenderTree. The outer
                // method goes on to close the section and render any candidate overlay.
                return;
            }
            __builder2.OpenElement(100, "div");
            __builder2.AddAttribute(101, "class", "flex items-center justify-between border-t border-line-soft px-6 pb-2 pt-5");
            __builder2.AddMarkupContent(102, "<p class=\"text-label text-haze\">Recent</p>\r\n                    ");
            __builder2.OpenElement(103, "p");
            __builder2.AddAttribute(104, "class", "text-figure text-haze");
            __builder2.AddContent(105, _recents.Count);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(106, "\r\n                ");
            __builder2.OpenElement(107, "ul");
            __builder2.AddAttribute(108, "class", "scroll-thin max-h-[34vh] overflow-y-auto px-3 pb-3");
            foreach (RecentItem item in _recents)
            {
                // The foreach variable is fresh on each pass, so the row's lambdas below each
                // capture their own entry and not the last one in the list.
                var entry = item.Entry;
                __builder2.OpenElement(109, "li");
                __builder2.AddAttribute(110, "class", "group relative");
                // Keying rows by path lets Blazor move a row's elements when pinning reorders the
                // list instead of rewriting them in place. Two rows with the same path would be
                // duplicate sibling keys, which Blazor rejects, so paths must be unique within
                // _recents.
                __builder2.SetKey(entry.Path);
                __builder2.OpenElement(111, "button");
                __builder2.AddAttribute(112, "type", "button");
                // Blazor omits a false boolean attribute and renders a true one, so only missing
                // entries get disabled and cannot be opened from here.
                __builder2.AddAttribute(113, "disabled", !item.Exists);
                __builder2.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.OpenAsync(entry.Path)));
                __builder2.AddAttribute(115, "class", "flex w-full items-center gap-4 rounded-card px-3 py-3 text-left transition-colors duration-200 ease-fluid hover:bg-glass");
                __builder2.OpenElement(116, "span");
                // Pinned rows get the pin icon in the accent colour, and others get the file icon
                // in mist. This matches the order that GetRecentsQuery returns after a pin change.
                __builder2.AddAttribute(117, "class", "flex h-9 w-9 shrink-0 items-center justify-center rounded-full bg-glass ring-1 ring-line " + (entry.Pinned ? "text-accent" : "text-mist"));
                __builder2.OpenComponent<Icon>(118);
                __builder2.AddComponentParameter(119, "Name", entry.Pinned ? "pin" : "file");
                __builder2.AddComponentParameter(120, "Size", 15);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(121, "\r\n                                ");
                __builder2.OpenElement(122, "span");
                // The right padding keeps the name and path clear of the absolutely positioned age
                // and action buttons, so truncation happens before the text runs under them.
                __builder2.AddAttribute(123, "class", "min-w-0 flex-1 pr-20");
                __builder2.OpenElement(124, "span");
                __builder2.AddAttribute(125, "class", "flex items-center gap-2");
                __builder2.OpenElement(126, "span");
                __builder2.AddAttribute(127, "class", "truncate text-body leading-normal font-medium tracking-snug");
                __builder2.AddAttribute(128, "title", entry.Name);
                __builder2.AddContent(129, entry.Name);
                __builder2.CloseElement();
                if (!item.Exists)
                {
                    __builder2.AddMarkupContent(130, "<span class=\"rounded-full bg-rose-400/10 px-2 py-0.5 text-label text-rose-200 ring-1 ring-rose-400/25\">Missing</span>");
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(131, "\r\n                                    ");
                __builder2.OpenElement(132, "span");
                __builder2.AddAttribute(133, "class", "mt-0.5 block truncate font-mono text-caption text-haze");
                __builder2.AddAttribute(134, "title", entry.Path);
                __builder2.AddContent(135, entry.Path);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(136, "\r\n\r\n                            ");
                __builder2.OpenElement(137, "span");
                // The age label and the action buttons share the row's right edge. On hover or
                // focus within the row the label fades out as the buttons fade in, so only one is
                // visible at a time.
                __builder2.AddAttribute(138, "class", "pointer-events-none absolute right-4 top-1/2 -translate-y-1/2 text-figure text-haze transition-opacity duration-400 ease-fluid group-hover:opacity-0 group-focus-within:opacity-0");
                // Ago is computed during rendering, so "5 min ago" stays as it is until something
                // else makes this component render again.
                __builder2.AddContent(139, Ago(entry.LastOpened));
                __builder2.CloseElement();
                __builder2.AddMarkupContent(140, "\r\n                            ");
                __builder2.OpenElement(141, "span");
                __builder2.AddAttribute(142, "class", "absolute right-3 top-1/2 flex -translate-y-1/2 gap-1 opacity-0 transition-opacity duration-400 ease-fluid group-hover:opacity-100 group-focus-within:opacity-100");
                __builder2.OpenElement(143, "button");
                __builder2.AddAttribute(144, "type", "button");
                // The pin button passes the row's current entry, and TogglePin sends the opposite
                // of its Pinned flag.
                __builder2.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePin(entry)));
                __builder2.AddAttribute(146, "title", entry.Pinned ? "Unpin" : "Pin");
                __builder2.AddAttribute(147, "aria-label", entry.Pinned ? "Unpin" : "Pin");
                __builder2.AddAttribute(148, "class", "flex h-8 w-8 items-center justify-center rounded-full bg-raised text-mist ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-110 hover:text-ink active:scale-95 " + (entry.Pinned ? "text-accent" : ""));
                __builder2.OpenComponent<Icon>(149);
                __builder2.AddComponentParameter(150, "Name", "pin");
                __builder2.AddComponentParameter(151, "Size", 14);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(152, "\r\n                                ");
                __builder2.OpenElement(153, "button");
                __builder2.AddAttribute(154, "type", "button");
                __builder2.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(entry)));
                __builder2.AddAttribute(156, "title", "Remove from list");
                __builder2.AddAttribute(157, "aria-label", "Remove from list");
                // The remove button uses the shared RowAction classes as they are. The pin button
                // above repeats the same string and only appends the accent colour when pinned.
                __builder2.AddAttribute(158, "class", RowAction);
                __builder2.OpenComponent<Icon>(159);
                __builder2.AddComponentParameter(160, "Name", "close");
                __builder2.AddComponentParameter(161, "Size", 13);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        // --- candidate choice -----------------------------------------------------
        var candidates = State.Candidates;
        if (candidates is not null)
        {
            __builder.OpenElement(162, "div");
            // The overlay is fixed over the whole viewport at z-40, so while candidates are set it
            // covers the header and the page, and only its own buttons can be used.
            __builder.AddAttribute(163, "class", "fixed inset-0 z-40 flex items-center justify-center bg-black/70 px-6 backdrop-blur-xl");
            __builder.OpenComponent<Bezel>(164);
            __builder.AddComponentParameter(165, "Class", "w-full max-w-[36rem] animate-rise");
            __builder.AddComponentParameter(166, "InnerClass", "p-7");
            __builder.AddComponentParameter(167, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenElement(168, "p");
                __builder2.AddAttribute(169, "class", "text-label text-haze");
                __builder2.AddContent(170, candidates.Count);
                __builder2.AddContent(171, " found");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(172, "\r\n            ");
                __builder2.OpenElement(173, "h2");
                __builder2.AddAttribute(174, "class", "mt-3 text-heading");
                __builder2.AddMarkupContent(175, "\r\n                Which ");
                // The heading word comes from the first candidate's kind, so the list must hold at
                // least one item whenever it is non-null. A list mixing kinds is titled by
                // whichever comes first.
                __builder2.AddContent(176, candidates[0].Kind == CandidateKind.Solution ? "solution" : "project");
                __builder2.AddMarkupContent(177, "?\r\n            ");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(178, "\r\n            ");
                __builder2.OpenElement(179, "ul");
                __builder2.AddAttribute(180, "class", "scroll-thin mt-6 max-h-[46vh] space-y-1 overflow-y-auto pr-1");
                foreach (var candidate in candidates)
                {
                    __builder2.OpenElement(181, "li");
                    __builder2.OpenElement(182, "button");
                    __builder2.AddAttribute(183, "type", "button");
                    // As with the recents rows, each pass has its own candidate variable, so each
                    // button passes its own choice to State.ChooseCandidateAsync.
                    __builder2.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => State.ChooseCandidateAsync(candidate)));
                    __builder2.AddAttribute(185, "class", "group flex w-full items-center gap-4 rounded-card px-4 py-3 text-left transition-colors duration-200 ease-fluid hover:bg-glass");
                    __builder2.OpenElement(186, "span");
                    __builder2.AddAttribute(187, "class", "min-w-0 flex-1");
                    __builder2.OpenElement(188, "span");
                    __builder2.AddAttribute(189, "class", "block truncate text-body leading-normal font-medium");
                    __builder2.AddAttribute(190, "title", candidate.Name);
                    __builder2.AddContent(191, candidate.Name);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(192, "\r\n                                ");
                    __builder2.OpenElement(193, "span");
                    __builder2.AddAttribute(194, "class", "mt-0.5 block truncate font-mono text-caption text-haze");
                    __builder2.AddAttribute(195, "title", candidate.Path);
                    __builder2.AddContent(196, candidate.Path);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(197, "\r\n                            ");
                    __builder2.OpenElement(198, "span");
                    __builder2.AddAttribute(199, "class", "flex h-8 w-8 shrink-0 items-center justify-center rounded-full bg-glass text-mist transition-transform duration-400 ease-fluid group-hover:translate-x-1 group-hover:text-ink");
                    __builder2.OpenComponent<Icon>(200);
                    __builder2.AddComponentParameter(201, "Name", "chevron-right");
                    __builder2.AddComponentParameter(202, "Size", 14);
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(203, "\r\n            ");
                __builder2.OpenElement(204, "div");
                __builder2.AddAttribute(205, "class", "mt-6 flex justify-end");
                __builder2.OpenElement(206, "button");
                __builder2.AddAttribute(207, "type", "button");
                // Cancel only hands the list back to State.DismissCandidates. The overlay goes
                // away once State.Candidates reads null on a later render.
                __builder2.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.DismissCandidates));
                __builder2.AddAttribute(209, "class", "rounded-full bg-glass px-6 py-3 text-body leading-normal font-medium ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.03] active:scale-[0.98]");
                __builder2.AddMarkupContent(210, "\r\n                    Cancel\r\n                ");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }

    /// <summary>Toggles a recent's pin and reloads the list, so the pinned entry
    /// moves to the top.</summary>
    private async Task TogglePin(RecentEntry entry)
    {
        // The command is awaited before the query so the reload sees the new pin state.
        // Reassigning _recents from the fresh result, rather than editing the copy, picks up
        // whatever order the query gives pinned entries.
        await Mediator.Send(new SetRecentPinnedCommand(entry.Path, !entry.Pinned));
        _recents = await Mediator.Send(new GetRecentsQuery());
    }

    private async Task Remove(RecentEntry entry)
    {
        // As with pinning, the removal finishes before the list is fetched again, so the removed
        // path is gone from the rows that render next.
        await Mediator.Send(new RemoveRecentCommand(entry.Path));
        _recents = await Mediator.Send(new GetRecentsQuery());
    }

    // The classes of one hover-reveal row action.
    private const string RowAction = "flex h-8 w-8 items-center justify-center rounded-full bg-raised text-mist ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-110 hover:text-ink active:scale-95";

    /// <summary>A plain-words date for the rows.</summary>
    private static string Ago(DateTimeOffset when)
    {
        // The difference is taken from UTC now. A when slightly in the future, for example from
        // clock skew, gives a negative span, which is under one minute and so reads "just now".
        var ago = DateTimeOffset.UtcNow - when;
        // The thresholds are checked in order and each count is truncated. For example, 45 seconds
        // gives "just now", 59.9 minutes gives "59 min ago", 90 minutes is 1.5 hours and gives "1
        // h ago", and 29.5 days gives "29 d ago". From 30 days on, the local date is shown with
        // invariant culture: the day without a leading zero, an abbreviated English month and a
        // four-digit year.
        return ago.TotalMinutes < 1 ? "just now"
            : ago.TotalHours < 1 ? $"{(int)ago.TotalMinutes} min ago"
            : ago.TotalDays < 1 ? $"{(int)ago.TotalHours} h ago"
            : ago.TotalDays < 30 ? $"{(int)ago.TotalDays} d ago"
            : when.LocalDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
}
