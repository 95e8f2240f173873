/*
 * Renders one stored item as a three-column picture: endpoints that change it on the left, the
 * item's own card in the middle, and endpoints that read it on the right, with every connector
 * ending in a rightward chevron so the flow reads left to right. Everything drawn comes from the
 * Thing and View parameters, and the component keeps no state of its own. Every press is handed
 * back to the parent through OnPart, OnEndpoint, OnThing or OnStarter. BuildRenderTree lays out
 * the columns and hands repeated pieces to the Card, Stub and Parts fragments, with Who wording
 * each column's header. PartKey only changes wording, keys and the highlighted detail; the
 * component never filters View by it, so the lists are drawn exactly as given.
 */
using CodeConstellation.App.Components.Shared;
using CodeConstellation.Core.Endpoints;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CodeConstellation.App.Components.Information;

/// <summary>
/// The read side of one piece of stored information: what changes it on
/// the left, what reads it on the right, and which way the data flows.
/// The middle card describes the information and lists the details it
/// holds, so a single detail can be picked.
/// </summary>
public class ThingPicture : ComponentBase
{
	/// <summary>
	/// Supplies the name, area, optional description and technical name, and the tree of parts for
	/// the middle card. It is required and assumed set before the first render, since it is
	/// dereferenced without a null check.
	/// </summary>
	[Parameter, EditorRequired] public StoredThing Thing { get; set; } = default!;
	/// <summary>
	/// Supplies the four lists drawn around the card: Changes on the left, Starts beneath them,
	/// Reads on the right and Whole beneath those. None of them is checked for null, so each must
	/// be at least an empty list.
	/// </summary>
	[Parameter, EditorRequired] public LookupView View { get; set; } = default!;
	/// <summary>
	/// Shown as plain text under the description in the middle card. It is always rendered, even
	/// when empty.
	/// </summary>
	[Parameter, EditorRequired] public string Summary { get; set; } = "";

	/// <summary>
	/// An extra sentence shown beneath the summary, marked with a key.
	/// Left out when empty.
	/// </summary>
	[Parameter] public string WhoSentence { get; set; } = "";

	/// <summary>
	/// Whether the information is shown under its name, with the area it is
	/// in. Otherwise the badge above the name shows a question mark.
	/// </summary>
	[Parameter] public bool Named { get; set; } = true;

	/// <summary>
	/// Emitted when a card under "Starts work that changes it" is pressed,
	/// so its story can be opened at the step that starts the work.
	/// </summary>
	[Parameter] public EventCallback<StarterUse> OnStarter { get; set; }

	/// <summary>The key of the picked detail, or null when the whole thing is shown.</summary>
	[Parameter] public string? PartKey { get; set; }

	/// <summary>The endpoint whose route is open, so its card can say so.</summary>
	[Parameter] public string? SelectedEndpointId { get; set; }

	/// <summary>Whether the technical names are shown, which is the researcher's vocabulary, not the prose's.</summary>
	[Parameter] public bool Technical { get; set; }

	/// <summary>
	/// True where the picture is shown by itself: it then neither scrolls on
	/// its own nor draws the glow behind the middle card.
	/// </summary>
	[Parameter] public bool Static { get; set; }

	/// <summary>
	/// Emitted with a detail's key when one is picked, and with null when
	/// the whole thing is to be shown again.
	/// </summary>
	[Parameter] public EventCallback<string?> OnPart { get; set; }
	/// <summary>
	/// Raised with an endpoint's Id when any change, read or whole card is pressed.
	/// SelectedEndpointId is compared with the same Id to mark the card as pressed.
	/// </summary>
	[Parameter] public EventCallback<string> OnEndpoint { get; set; }
	/// <summary>
	/// Raised with a part's LinksTo value when its arrow button is pressed, so the parent can move
	/// to that other stored item.
	/// </summary>
	[Parameter] public EventCallback<string> OnThing { get; set; }

	/// <summary>
	/// The sequence numbers below are fixed constants, so the diff can match frames between
	/// renders. Lists repeat the same numbers on each pass, and SetKey on each item tells those
	/// items apart.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		// When Static is set, the wrapper gets no classes at all, so the picture grows with its
		// content and lets the page scroll instead.
		builder.AddAttribute(1, "class", Static ? "" : "scroll-thin h-full overflow-y-auto pr-1");
		builder.OpenElement(2, "div");
		// Three columns: the middle card is held between 17rem and 22rem, and the two sides share
		// the rest equally, never narrower than 12rem each.
		builder.AddAttribute(3, "class", "grid min-h-full grid-cols-[minmax(12rem,1fr)_minmax(17rem,22rem)_minmax(12rem,1fr)] items-stretch");

		// What changes it.
		builder.OpenElement(4, "section");
		builder.AddAttribute(5, "class", "flex min-w-0 flex-col pb-6");
		builder.AddAttribute(6, "aria-label", "Endpoints that change it");
		builder.OpenElement(7, "header");
		builder.AddAttribute(8, "class", "flex items-end gap-3 pb-5 pr-6");
		builder.OpenElement(9, "span");
		builder.AddAttribute(10, "class", "font-mono text-title font-light leading-none text-ink");
		// The big number counts every line in Changes, endpoints and background work alike. Who
		// supplies the noun beneath it.
		builder.AddContent(11, View.Changes.Count);
		builder.CloseElement();
		builder.OpenElement(13, "span");
		builder.AddAttribute(14, "class", "pb-1 text-label leading-normal text-haze");
		builder.AddContent(15, Who(View.Changes));
		builder.AddMarkupContent(16, "<br>");
		// Once a detail is picked, the wording moves from the whole item to that detail. The same
		// switch recurs in the empty messages and in the reads header.
		builder.AddContent(17, PartKey is null ? "can change it" : "can change this");
		builder.CloseElement();
		builder.CloseElement();
		// The empty message is drawn in addition to the list, not instead of it. The ul below is
		// still emitted with no items, which keeps the column's structure the same either way.
		if (View.Changes.Count == 0)
		{
			builder.OpenElement(18, "p");
			builder.AddAttribute(19, "class", "mr-6 rounded-card bg-wash px-4 py-3.5 text-small leading-relaxed text-mist ring-1 ring-line-soft");
			builder.AddContent(20, PartKey is null ? "Nothing that could be followed changes it." : "Nothing was seen changing this.");
			builder.CloseElement();
		}
		builder.OpenElement(21, "ul");
		builder.AddAttribute(22, "class", "space-y-2.5");
		foreach (UseLine change in View.Changes)
		{
			// The style's Colour is the stub's. Card takes its colour from the same call, so a
			// stub and its card always match.
			string colour = InformationStyle.Of(Shown(change)).Colour;
			builder.OpenElement(23, "li");
			builder.AddAttribute(24, "class", "flex items-center");
			// The key pairs the picked detail with the endpoint Id. Picking another detail changes
			// every key, so the items are rebuilt rather than patched. Duplicate keys among
			// siblings make the Blazor diff throw, so each endpoint may appear at most once in
			// Changes.
			builder.SetKey((PartKey, change.Use.Endpoint.Id));
			builder.OpenElement(25, "div");
			builder.AddAttribute(26, "class", "min-w-0 flex-1");
			builder.AddContent(27, Card(change, false));
			builder.CloseElement();
			// The connector comes after the card, so it sits between the card and the middle
			// column. It is drawn with its dot end, and dashed when the change is only possible.
			builder.AddContent(29, Stub(colour, change.Possible, true));
			builder.CloseElement();
		}
		builder.CloseElement();
		// The starters block is left out entirely when there are none, unlike the change list,
		// which shows an empty message.
		if (View.Starts.Count > 0)
		{
			builder.OpenElement(30, "div");
			builder.AddAttribute(31, "class", "mr-6 mt-8 border-t border-line-soft pt-5");
			builder.AddMarkupContent(32, "<p class=\"text-label text-haze\">Starts work that changes it</p>");
			builder.OpenElement(33, "p");
			builder.AddAttribute(34, "class", "mt-2 text-caption leading-normal text-haze");
			builder.AddContent(35, "These do not change the ");
			builder.AddContent(36, Thing.Name);
			builder.AddContent(37, " themselves. Their story starts background work that does.");
			builder.CloseElement();
			builder.OpenElement(39, "ul");
			builder.AddAttribute(40, "class", "mt-3 space-y-2.5");
			foreach (StarterLine starterLine in View.Starts)
			{
				StarterUse starter = starterLine.Use;
				builder.OpenElement(41, "li");
				// Work.Id is part of the key, so one endpoint can appear several times here as
				// long as each appearance starts different work.
				builder.SetKey((PartKey, starter.Endpoint.Id, starter.Work.Id));
				builder.OpenElement(42, "button");
				builder.AddAttribute(43, "type", "button");
				// The foreach variable is fresh on each pass, so each button's lambda captures its
				// own starter rather than the last one in the list.
				builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStarter.InvokeAsync(starter)));
				builder.AddAttribute(45, "title", "Open its story at the step that starts the work");
				// A dashed border marks a starter that is only possible. The solid case adds an
				// empty string, which leaves a double space in the class list.
				builder.AddAttribute(46, "class", "group block w-full rounded-core border " + (starterLine.Possible ? "border-dashed" : "") + " border-line bg-wash px-4 py-3 text-left transition-colors duration-200 ease-fluid hover:bg-glass");
				builder.OpenElement(47, "span");
				builder.AddAttribute(48, "class", "flex items-start gap-2 text-caption font-medium text-mist");
				builder.OpenElement(49, "span");
				builder.AddAttribute(50, "class", "-mt-0.5 flex h-5 w-5 shrink-0 items-center justify-center rounded-full bg-glass ring-1 ring-line");
				builder.OpenComponent<Icon>(51);
				builder.AddComponentParameter(52, "Name", "handover");
				builder.AddComponentParameter(53, "Size", 11);
				builder.CloseComponent();
				builder.CloseElement();
				builder.OpenElement(55, "span");
				builder.AddAttribute(56, "class", "min-w-0 flex-1 leading-snug");
				builder.AddContent(57, starterLine.What);
				builder.CloseElement();
				if (starterLine.Possible)
				{
					builder.OpenComponent<Marker>(58);
					builder.AddComponentParameter(59, "Kind", MarkerKind.May);
					builder.AddComponentParameter(60, "Hint", "Worked out from the kind of message or item that starts the work, not read from a line that names it");
					builder.CloseComponent();
				}
				builder.CloseElement();
				builder.OpenElement(62, "span");
				builder.AddAttribute(63, "class", "mt-2 block text-body font-medium leading-snug tracking-snug text-ink");
				builder.AddContent(64, starter.Endpoint.Title);
				builder.CloseElement();
				builder.OpenElement(66, "span");
				builder.AddAttribute(67, "class", "mt-1.5 flex flex-wrap items-center gap-x-2.5 gap-y-1 text-caption text-haze");
				// Starter cards show either the start badge or the access badge, never the route.
				// Card, by contrast, shows the route when there is no Start.
				if (starter.Endpoint.Start is { } start)
				{
					builder.OpenComponent<StartBadge>(68);
					builder.AddComponentParameter(69, "Start", start);
					builder.AddComponentParameter(70, "Technical", Technical);
					builder.CloseComponent();
				}
				else
				{
					builder.OpenComponent<AccessBadge>(71);
					builder.AddComponentParameter(72, "Statement", starter.Endpoint.Access);
					builder.AddComponentParameter(73, "Technical", Technical);
					builder.CloseComponent();
				}
				builder.CloseElement();
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();

		// The information itself.
		builder.OpenElement(75, "div");
		builder.AddAttribute(76, "class", "relative px-5");
		// A thin vertical rule is drawn on a side of the middle column only when that side has
		// lines to connect. Reads uses the same test on the right.
		if (View.Changes.Count > 0)
		{
			builder.AddMarkupContent(77, "<span class=\"pointer-events-none absolute inset-y-0 left-0 w-px bg-gradient-to-b from-transparent via-white/20 to-transparent\" aria-hidden=\"true\"></span>");
		}
		if (View.Reads.Count > 0)
		{
			builder.AddMarkupContent(78, "<span class=\"pointer-events-none absolute inset-y-0 right-0 w-px bg-gradient-to-b from-transparent via-white/20 to-transparent\" aria-hidden=\"true\"></span>");
		}
		builder.OpenElement(79, "div");
		// Sticky at the top, so the middle card stays in view while long side lists scroll past
		// inside the outer container.
		builder.AddAttribute(80, "class", "sticky top-0 pb-6");
		if (View.Changes.Count > 0)
		{
			// Short arrow from the left rule into the card, at a fixed 4.5rem from the top. The
			// arrow on the right uses the same chevron-right, pointing out of the card, so both
			// read as one flow.
			builder.OpenElement(81, "span");
			builder.AddAttribute(82, "class", "pointer-events-none absolute -left-5 top-[4.5rem] flex w-5 items-center text-white/40");
			builder.AddAttribute(83, "aria-hidden", "true");
			builder.AddMarkupContent(84, "<span class=\"h-px flex-1 bg-bright\"></span>");
			builder.OpenComponent<Icon>(85);
			builder.AddComponentParameter(86, "Name", "chevron-right");
			builder.AddComponentParameter(87, "Size", 10);
			builder.AddComponentParameter(88, "Class", "-ml-1.5");
			builder.CloseComponent();
			builder.CloseElement();
		}
		if (View.Reads.Count > 0)
		{
			builder.OpenElement(89, "span");
			builder.AddAttribute(90, "class", "pointer-events-none absolute -right-5 top-[4.5rem] flex w-5 items-center text-white/40");
			builder.AddAttribute(91, "aria-hidden", "true");
			builder.AddMarkupContent(92, "<span class=\"h-px flex-1 bg-bright\"></span>");
			builder.OpenComponent<Icon>(93);
			builder.AddComponentParameter(94, "Name", "chevron-right");
			builder.AddComponentParameter(95, "Size", 10);
			builder.AddComponentParameter(96, "Class", "-ml-1.5");
			builder.CloseComponent();
			builder.CloseElement();
		}
		builder.OpenElement(97, "div");
		builder.AddAttribute(98, "class", "relative animate-rise");
		// The glow behind the card is drawn only when not Static. This is the second and last
		// place where Static has an effect.
		if (!Static)
		{
			builder.AddMarkupContent(99, "<span class=\"pointer-events-none absolute -inset-x-6 -top-8 h-44 rounded-full bg-accent/[0.13] blur-3xl\" aria-hidden=\"true\"></span>");
		}
		builder.OpenComponent<Bezel>(100);
		builder.AddComponentParameter(101, "Class", "relative");
		builder.AddComponentParameter(102, "InnerClass", "p-5");
		// The cast gives the lambda a delegate type. AddComponentParameter takes an object, and a
		// bare lambda cannot be converted to object.
		builder.AddComponentParameter(103, "ChildContent", (RenderFragment)(inner =>
		{
			inner.OpenElement(104, "span");
			inner.AddAttribute(105, "class", "inline-flex items-center gap-1.5 rounded-full bg-glass px-3 py-1 text-label text-mist ring-1 ring-line");
			inner.OpenComponent<Icon>(106);
			// The badge icon follows Named: "vault" when the item is named, "question" otherwise.
			// The badge text stays "Stored information" either way.
			inner.AddComponentParameter(107, "Name", Named ? "vault" : "question");
			inner.AddComponentParameter(108, "Size", 11);
			inner.CloseComponent();
			inner.AddMarkupContent(109, " Stored information");
			inner.CloseElement();
			inner.OpenElement(111, "h2");
			inner.AddAttribute(112, "class", "selectable mt-4 break-words text-title capitalize");
			inner.AddContent(113, Thing.Name);
			inner.CloseElement();
			// The area line is shown only when Named, since the badge already signals an unnamed
			// item.
			if (Named)
			{
				inner.OpenElement(114, "p");
				inner.AddAttribute(115, "class", "mt-1.5 text-caption text-haze");
				inner.AddContent(116, "in ");
				inner.AddContent(117, Thing.Area);
				inner.CloseElement();
			}
			// Both conditions are needed: Technical alone would draw an empty monospaced line for
			// an item with no technical name.
			if (Technical && Thing.TechnicalName.Length > 0)
			{
				inner.OpenElement(118, "p");
				inner.AddAttribute(119, "class", "selectable mt-1 break-all font-mono text-caption text-haze");
				inner.AddContent(120, Thing.TechnicalName);
				inner.CloseElement();
			}
			if (Thing.Description is not null)
			{
				inner.OpenElement(121, "p");
				inner.AddAttribute(122, "class", "selectable mt-4 text-body leading-relaxed text-mist");
				inner.AddContent(123, Thing.Description);
				inner.CloseElement();
			}
			inner.OpenElement(124, "p");
			inner.AddAttribute(125, "class", "selectable mt-4 text-small leading-relaxed text-ink/90");
			inner.AddContent(126, Summary);
			inner.CloseElement();
			// Null and empty are both treated as absent, so the key line and its top border appear
			// only when there is a sentence to show.
			if (!string.IsNullOrEmpty(WhoSentence))
			{
				inner.OpenElement(127, "p");
				inner.AddAttribute(128, "class", "selectable mt-3 flex items-start gap-2 border-t border-line-soft pt-3 text-small leading-relaxed text-mist");
				inner.OpenElement(129, "span");
				inner.AddAttribute(130, "class", "mt-1 shrink-0 text-haze");
				inner.OpenComponent<Icon>(131);
				inner.AddComponentParameter(132, "Name", "key");
				inner.AddComponentParameter(133, "Size", 12);
				inner.CloseComponent();
				inner.CloseElement();
				inner.OpenElement(135, "span");
				inner.AddContent(136, WhoSentence);
				inner.CloseElement();
				inner.CloseElement();
			}
			// The "What it holds" block, including the reset button and the hint, exists only when
			// the item has parts.
			if (Thing.Parts.Count > 0)
			{
				inner.OpenElement(137, "div");
				inner.AddAttribute(138, "class", "mt-6 border-t border-line-soft pt-5");
				inner.OpenElement(139, "p");
				inner.AddAttribute(140, "class", "flex items-baseline justify-between text-label text-haze");
				inner.AddMarkupContent(141, "What it holds");
				// The reset button is present only while a detail is picked. Pressing it raises
				// OnPart with null, the same value a picked part's own button sends.
				if (PartKey is not null)
				{
					inner.OpenElement(142, "button");
					inner.AddAttribute(143, "type", "button");
					inner.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPart.InvokeAsync(null)));
					inner.AddAttribute(145, "class", "rounded-full bg-lift px-2.5 py-0.5 text-micro normal-case tracking-normal text-ink ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-[1.04] active:scale-95");
					inner.AddMarkupContent(146, "Show the whole ");
					inner.AddContent(147, Thing.Name);
					inner.CloseElement();
				}
				inner.CloseElement();
				if (PartKey is null)
				{
					inner.AddMarkupContent(148, "<p class=\"mt-2 text-caption leading-normal text-haze\">Pick a detail to see only the endpoints that change or read it.</p>");
				}
				// Depth 0 starts the part tree. Parts calls itself for each level of children.
				inner.AddContent(149, Parts(Thing.Parts, 0));
				inner.CloseElement();
			}
		}));
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// What reads it.
		builder.OpenElement(151, "section");
		builder.AddAttribute(152, "class", "flex min-w-0 flex-col pb-6");
		builder.AddAttribute(153, "aria-label", "Endpoints that read it");
		builder.OpenElement(154, "header");
		builder.AddAttribute(155, "class", "flex items-end justify-end gap-3 pb-5 pl-6 text-right");
		builder.OpenElement(156, "span");
		builder.AddAttribute(157, "class", "pb-1 text-label leading-normal text-haze");
		builder.AddContent(158, Who(View.Reads));
		builder.AddMarkupContent(159, "<br>");
		// The verb follows the count. One reader gives "only reads it" or "reads this"; zero or
		// several give "only read it" or "read this".
		builder.AddContent(160, PartKey is null
			? (View.Reads.Count == 1 ? "only reads it" : "only read it")
			: (View.Reads.Count == 1 ? "reads this" : "read this"));
		builder.CloseElement();
		builder.OpenElement(162, "span");
		builder.AddAttribute(163, "class", "font-mono text-title font-light leading-none text-ink");
		builder.AddContent(164, View.Reads.Count);
		builder.CloseElement();
		builder.CloseElement();
		if (View.Reads.Count == 0)
		{
			builder.OpenElement(165, "p");
			builder.AddAttribute(166, "class", "ml-6 rounded-card bg-wash px-4 py-3.5 text-small leading-relaxed text-mist ring-1 ring-line-soft");
			// The picked-detail message is more guarded, because a reader that uses the whole item
			// without naming the detail is listed under Whole, not here.
			builder.AddContent(167, PartKey is null ? "No other endpoint reads it." : "No other endpoint was seen reading this by name.");
			builder.CloseElement();
		}
		builder.OpenElement(168, "ul");
		builder.AddAttribute(169, "class", "space-y-2.5");
		foreach (UseLine read in View.Reads)
		{
			builder.OpenElement(170, "li");
			builder.AddAttribute(171, "class", "flex items-center");
			builder.SetKey((PartKey, read.Use.Endpoint.Id));
			// On this side the connector comes before the card and has no dot. It uses the single
			// Reads colour, so every read connector shares one colour while each card takes its
			// own from Of.
			builder.AddContent(172, Stub(InformationStyle.Reads, read.Possible, false));
			builder.OpenElement(174, "div");
			builder.AddAttribute(175, "class", "min-w-0 flex-1");
			builder.AddContent(176, Card(read, false));
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		// The Whole section's cards are passed quiet = true, so they fade to 70% opacity unless
		// hovered or selected. This sets them apart from readers that name the detail.
		if (View.Whole.Count > 0)
		{
			builder.OpenElement(177, "div");
			builder.AddAttribute(178, "class", "ml-6 mt-8 border-t border-line-soft pt-5");
			builder.OpenElement(179, "p");
			builder.AddAttribute(180, "class", "text-label text-haze");
			builder.AddContent(181, "Handles the whole ");
			builder.AddContent(182, Thing.Name);
			builder.CloseElement();
			builder.OpenElement(184, "p");
			builder.AddAttribute(185, "class", "mt-2 text-caption leading-normal text-haze");
			builder.AddContent(186, "These use the ");
			builder.AddContent(187, Thing.Name);
			builder.AddContent(188, " without singling this detail out, so they may still see it.");
			builder.CloseElement();
			builder.OpenElement(190, "ul");
			builder.AddAttribute(191, "class", "mt-3 space-y-2.5");
			foreach (UseLine whole in View.Whole)
			{
				builder.OpenElement(192, "li");
				// Keyed like the read list, so each endpoint may appear at most once in Whole.
				builder.SetKey((PartKey, whole.Use.Endpoint.Id));
				builder.AddContent(193, Card(whole, true));
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Words the header noun from how many lines are background work. For example, 3 lines with 1
	/// background give "2 endpoints · 1 background"; all background gives the "background work"
	/// nouns; none gives "endpoint" or "endpoints".
	/// </summary>
	private static string Who(IReadOnlyList<UseLine> lines)
	{
		int back = lines.Count(l => l.Use.Endpoint.IsBackground);
		// An empty list lands here, since no lines means back is 0. It yields "endpoints" beside
		// the 0 count.
		if (back == 0)
			return lines.Count == 1 ? "endpoint" : "endpoints";
		if (back == lines.Count)
			return lines.Count == 1 ? "piece of background work" : "pieces of background work";
		return $"{lines.Count - back} {(lines.Count - back == 1 ? "endpoint" : "endpoints")} · {back} background";
	}

	/// <summary>
	/// What a line is coloured and worded as: what the endpoint does with
	/// the information.
	/// </summary>
	private static DataAccess Shown(UseLine line) => line.Does;

	/// <summary>
	/// One connector between a card and the column's edge. Towards the
	/// information it starts with a dot; either way it ends in a chevron,
	/// and a line that is only possible is drawn dashed.
	/// </summary>
	private RenderFragment Stub(string colour, bool dashed, bool towardsThing) => builder =>
	{
		// The fragment is added as its own region, so these sequence numbers are compared only
		// against other renders of Stub.
		builder.OpenElement(194, "span");
		builder.AddAttribute(195, "class", "flex w-6 shrink-0 items-center");
		// The colour is set on the wrapper, which the chevron icon picks up as its text colour.
		// The line span below sets the same colour explicitly.
		builder.AddAttribute(196, "style", "color: " + colour);
		builder.AddAttribute(197, "aria-hidden", "true");
		// Towards the middle card, the connector starts with a 4px dot. Away from it, the line
		// runs straight into the chevron.
		if (!towardsThing)
		{
			builder.OpenElement(198, "span");
			builder.AddAttribute(199, "class", "h-px flex-1 " + (dashed ? "border-t border-dashed" : ""));
			// A dashed line is drawn as a dashed top border, so it needs border-color. A solid
			// line is a 1px tall box filled with background. Both are drawn at 55% opacity.
			builder.AddAttribute(200, "style", (dashed ? "border-color: " + colour : "background: " + colour) + "; opacity: 0.55");
			builder.CloseElement();
			builder.OpenComponent<Icon>(202);
			builder.AddComponentParameter(203, "Name", "chevron-right");
			builder.AddComponentParameter(204, "Size", 10);
			builder.AddComponentParameter(205, "Class", "-ml-1.5 opacity-80");
			builder.CloseComponent();
		}
		else
		{
			builder.OpenElement(206, "span");
			builder.AddAttribute(207, "class", "h-1 w-1 shrink-0 rounded-full");
			builder.AddAttribute(208, "style", "background: " + colour);
			builder.CloseElement();
			builder.OpenElement(210, "span");
			builder.AddAttribute(211, "class", "h-px flex-1 " + (dashed ? "border-t border-dashed" : ""));
			builder.AddAttribute(212, "style", (dashed ? "border-color: " + colour : "background: " + colour) + "; opacity: 0.55");
			builder.CloseElement();
			builder.OpenComponent<Icon>(214);
			builder.AddComponentParameter(215, "Name", "chevron-right");
			builder.AddComponentParameter(216, "Size", 10);
			builder.AddComponentParameter(217, "Class", "-ml-1.5 opacity-80");
			builder.CloseComponent();
		}
		builder.CloseElement();
	};

	private RenderFragment Card(UseLine line, bool quiet) => builder =>
	{
		EndpointEntry entry = line.Use.Endpoint;
		(string icon, string colour, _) = InformationStyle.Of(Shown(line));
		// If SelectedEndpointId is null, no card counts as selected unless an endpoint's Id is
		// null as well.
		bool selected = entry.Id == SelectedEndpointId;

		builder.OpenElement(218, "button");
		builder.AddAttribute(219, "type", "button");
		builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEndpoint.InvokeAsync(entry.Id)));
		builder.AddAttribute(221, "aria-pressed", selected ? "true" : "false");
		// A selected card is lifted and outlined. A quiet card is faded unless it is selected, so
		// the open route always shows at full strength.
		builder.AddAttribute(222, "class", "group block w-full rounded-core p-1 text-left outline-none ring-1 transition-[transform,background-color,box-shadow] duration-400 ease-fluid hover:-translate-y-0.5 focus-visible:ring-line-strong active:scale-[0.98] " + (selected ? "bg-lift ring-line-strong" : "bg-wash ring-line-soft hover:bg-glass") + " " + (quiet && !selected ? "opacity-70 hover:opacity-100" : ""));
		// The 55 appended to the colour acts as a hex alpha pair, giving a translucent outline,
		// only when the colour is written as a six-digit hex value.
		builder.AddAttribute(223, "style", selected ? $"box-shadow: 0 0 0 1px {colour}55, 0 18px 50px -24px {colour}" : string.Empty);
		builder.OpenElement(224, "span");
		builder.AddAttribute(225, "class", "block rounded-card bg-[#0c0c11] px-4 py-3 shadow-core");
		builder.OpenElement(226, "span");
		builder.AddAttribute(227, "class", "flex items-start gap-2 text-caption font-medium");
		builder.AddAttribute(228, "style", "color: " + colour);
		builder.OpenElement(229, "span");
		builder.AddAttribute(230, "class", "-mt-0.5 flex h-5 w-5 shrink-0 items-center justify-center rounded-full bg-glass ring-1 ring-line");
		builder.OpenComponent<Icon>(231);
		builder.AddComponentParameter(232, "Name", icon);
		builder.AddComponentParameter(233, "Size", 11);
		builder.CloseComponent();
		builder.CloseElement();
		builder.OpenElement(235, "span");
		builder.AddAttribute(236, "class", "min-w-0 flex-1 leading-snug");
		builder.AddContent(237, line.What);
		builder.CloseElement();
		// Possible lines get the "may" marker with no hint here, whereas the starter cards attach
		// an explanatory hint.
		if (line.Possible)
		{
			builder.OpenComponent<Marker>(238);
			builder.AddComponentParameter(239, "Kind", MarkerKind.May);
			builder.CloseComponent();
		}
		builder.CloseElement();
		builder.OpenElement(241, "span");
		builder.AddAttribute(242, "class", "mt-2 block text-body font-medium leading-snug tracking-snug text-ink");
		builder.AddContent(243, entry.Title);
		builder.CloseElement();
		builder.OpenElement(245, "span");
		builder.AddAttribute(246, "class", "mt-1.5 flex flex-wrap items-center gap-x-2.5 gap-y-1 text-caption text-haze");
		// Background work has a Start, so it shows a "background" pill and its start badge. Other
		// endpoints show their route, truncated with the full text in the title, and their access
		// badge.
		if (entry.Start is { } start)
		{
			builder.OpenElement(247, "span");
			builder.AddAttribute(248, "class", "inline-flex items-center gap-1 rounded-full bg-glass px-2 py-px text-micro font-medium text-mist ring-1 ring-line");
			builder.OpenComponent<Icon>(249);
			builder.AddComponentParameter(250, "Name", "cog-clock");
			builder.AddComponentParameter(251, "Size", 10);
			builder.CloseComponent();
			builder.AddContent(252, " background");
			builder.CloseElement();
			builder.OpenComponent<StartBadge>(254);
			builder.AddComponentParameter(255, "Start", start);
			builder.AddComponentParameter(256, "Technical", Technical);
			builder.CloseComponent();
		}
		else
		{
			builder.OpenElement(257, "span");
			builder.AddAttribute(258, "class", "truncate font-mono");
			builder.AddAttribute(259, "title", entry.Route);
			builder.AddContent(260, entry.Route);
			builder.CloseElement();
			builder.OpenComponent<AccessBadge>(262);
			builder.AddComponentParameter(263, "Statement", entry.Access);
			builder.AddComponentParameter(264, "Technical", Technical);
			// Filled reflects whether this use alters the item. Background cards never pass it,
			// because they take the start-badge branch.
			builder.AddComponentParameter(265, "Filled", line.Use.Alters);
			builder.CloseComponent();
		}
		builder.CloseElement();
		if (Technical)
		{
			builder.OpenElement(266, "span");
			builder.AddAttribute(267, "class", "selectable mt-1.5 block break-all font-mono text-micro leading-normal text-haze");
			builder.AddContent(268, entry.TechnicalName);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
	};

	private RenderFragment Parts(IReadOnlyList<StoredPart> parts, int depth) => builder =>
	{
		builder.OpenElement(270, "ul");
		// Nested levels are indented and drawn with a left rule, so the tree's depth shows
		// visually.
		builder.AddAttribute(271, "class", depth == 0 ? "mt-3 space-y-0.5" : "ml-3 mt-0.5 space-y-0.5 border-l border-line-soft pl-2");
		foreach (var part in parts)
		{
			// A picked part is matched by key equality, so at most one part in the tree is
			// highlighted, unless keys repeat.
			bool picked = part.Key == PartKey;

			builder.OpenElement(272, "li");
			builder.OpenElement(273, "div");
			builder.AddAttribute(274, "class", "flex items-center gap-1");
			builder.OpenElement(275, "button");
			builder.AddAttribute(276, "type", "button");
			// Pressing the picked part again sends null, which returns to the whole item. Any
			// other part sends its own key.
			builder.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPart.InvokeAsync(picked ? null : part.Key)));
			builder.AddAttribute(278, "aria-pressed", picked ? "true" : "false");
			builder.AddAttribute(279, "title", picked ? "Show the whole thing again" : "Show only the endpoints that change or read this");
			builder.AddAttribute(280, "class", "flex min-w-0 flex-1 items-baseline gap-2 rounded-chip px-2.5 py-1.5 text-left text-small leading-snug transition-colors duration-200 ease-fluid " + (picked ? "bg-accent/15 ring-1 ring-accent/40" : "hover:bg-glass"));
			builder.OpenElement(281, "span");
			builder.AddAttribute(282, "class", "min-w-0 flex-1");
			builder.OpenElement(283, "span");
			builder.AddAttribute(284, "class", "font-medium text-ink");
			builder.AddContent(285, part.Name);
			builder.CloseElement();
			// The kind is shown only for leaf parts that do not link elsewhere, and only when it
			// adds something. A kind that is empty or equal to the name is skipped.
			if (part.Kind.Length > 0 && part.Kind != part.Name && part.Parts.Count == 0 && part.LinksTo is null)
			{
				builder.OpenElement(286, "span");
				builder.AddAttribute(287, "class", "text-haze");
				builder.AddMarkupContent(288, " · ");
				builder.AddContent(289, part.Kind);
				builder.CloseElement();
			}
			if (part.Description is not null)
			{
				builder.OpenElement(290, "span");
				builder.AddAttribute(291, "class", "mt-0.5 block text-caption text-mist");
				builder.AddContent(292, part.Description);
				builder.CloseElement();
			}
			if (Technical)
			{
				builder.OpenElement(293, "span");
				builder.AddAttribute(294, "class", "mt-0.5 block break-all font-mono text-micro text-haze");
				builder.AddContent(295, part.TechnicalName);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.OpenElement(297, "span");
			builder.AddAttribute(298, "class", "flex shrink-0 items-center gap-2 font-mono text-caption");
			// The counts appear only when non-zero. A part nobody was seen touching shows no
			// counters at all.
			if (part.ChangedBy > 0)
			{
				builder.OpenElement(299, "span");
				builder.AddAttribute(300, "class", "flex items-center gap-1 text-amber-200/90");
				builder.AddAttribute(301, "title", "Endpoints seen setting this");
				builder.OpenComponent<Icon>(302);
				builder.AddComponentParameter(303, "Name", "pencil");
				builder.AddComponentParameter(304, "Size", 10);
				builder.CloseComponent();
				builder.AddContent(305, part.ChangedBy);
				builder.CloseElement();
			}
			if (part.ReadBy > 0)
			{
				builder.OpenElement(306, "span");
				builder.AddAttribute(307, "class", "flex items-center gap-1 text-teal-200/90");
				builder.AddAttribute(308, "title", "Endpoints seen reading this");
				builder.OpenComponent<Icon>(309);
				builder.AddComponentParameter(310, "Name", "eye");
				builder.AddComponentParameter(311, "Size", 10);
				builder.CloseComponent();
				builder.AddContent(312, part.ReadBy);
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
			// A part that is itself a stored item gets a separate arrow button beside it. That
			// button raises OnThing rather than picking the part.
			if (part.LinksTo is { } other)
			{
				builder.OpenElement(313, "button");
				builder.AddAttribute(314, "type", "button");
				builder.AddAttribute(315, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnThing.InvokeAsync(other)));
				builder.AddAttribute(316, "title", "This is stored information in its own right: go to it");
				builder.AddAttribute(317, "class", "hit flex h-6 w-6 shrink-0 items-center justify-center rounded-full bg-glass text-mist ring-1 ring-line transition-transform duration-400 ease-fluid hover:scale-110 hover:text-ink active:scale-95");
				builder.OpenComponent<Icon>(318);
				builder.AddComponentParameter(319, "Name", "arrow-up-right");
				builder.AddComponentParameter(320, "Size", 11);
				builder.CloseComponent();
				builder.CloseElement();
			}
			builder.CloseElement();
			// The children are rendered inside the same li as their parent, one level deeper. The
			// recursion stops at parts with no children.
			if (part.Parts.Count > 0)
			{
				builder.AddContent(321, Parts(part.Parts, depth + 1));
			}
			builder.CloseElement();
		}
		builder.CloseElement();
	};
}
