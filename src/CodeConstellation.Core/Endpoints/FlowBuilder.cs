/*
 * Builds the step-by-step story of one entry point from the code graph. Build accepts only an id
 * with the "E:" or "B:" prefix that names an entry node, then hands it to a Story, which is used
 * for a single Tell call. Tell records the caller's inputs, adds the opening and access steps, and
 * walks the handler's outline. Along the way it follows calls, mediator requests and published
 * notifications into the members they reach, as nested divisions. Each added step stores in _uses
 * the input keys it reads, with Scope objects tracking which keys every local carries. Traces runs
 * only after the walk, joining those keys with the inputs to work out what becomes of each item.
 */
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Core.Endpoints;

/// <summary>
/// The story of one endpoint or piece of background work, read from the graph alone: the request ("in"),
/// the access check ("access"), then the outline of its handler with calls followed into the members they
/// reach. The same graph always gives the same story, step ids included; the graph is only read.
/// </summary>
public static partial class FlowBuilder
{
    /// <summary>The story of the entry with this id, or null when the graph has no such entry.</summary>
    public static EndpointFlow? Build(CodeGraph graph, string entryId) =>
        (entryId.StartsWith("E:", StringComparison.Ordinal) || entryId.StartsWith("B:", StringComparison.Ordinal))
        && graph.Node(entryId) is { IsEntry: true } node
            ? new Story(graph, node).Tell()
            : null;

    /// <summary>What the names in one member's body stand for: the input keys they carry and their types.</summary>
    private sealed class Scope
    {
        /// <summary>
        /// Maps a parameter or local name to the input keys its value came from. A kept entry input
        /// "order" carries {"order"}, and a local bound to a step that read order.total carries
        /// {"order.total"}.
        /// </summary>
        public Dictionary<string, HashSet<string>> Carries { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps a name to its type so that TypeAt and Given can find the type of a dotted path read
        /// off it. Names with no known type are simply absent.
        /// </summary>
        public Dictionary<string, TypeRef> Types { get; } = new(StringComparer.Ordinal);
        /// <summary>Locals bound to a step's result: a new value, so a path read off it is not a part of an input.</summary>
        public HashSet<string> Made { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>Where a step goes: its division and arm, how deep in followed calls, and whose body it is from.</summary>
    private sealed record Place(string? Parent, int Arm, int Depth, string Member, Scope Scope);

    private sealed partial class Story(CodeGraph graph, GraphNode node)
    {
        /// <summary>
        /// Only Enter raises Depth, so this limits how many followed calls are nested. Decision and
        /// loop divisions pass the same Depth to their arms. A member reached at depth 6 is shown
        /// as a plain step with a note.
        /// </summary>
        private const int MaxDepth = 6;
        /// <summary>
        /// Item stops adding parts when its own depth reaches 3. Entry inputs start at 0, so they
        /// show three levels of parts, while the items from Given and Made start at 1 and show two.
        /// </summary>
        private const int MaxItemDepth = 3;

        /// <summary>
        /// Steps in the order they were added. Records cannot be changed, so Append and Decide
        /// replace an entry at its index.
        /// </summary>
        private readonly List<FlowStep> _steps = [];
        /// <summary>
        /// Step id to the input keys it reads. Add fills this for every step, so Traces can index
        /// it for any id in _steps.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _uses = new(StringComparer.Ordinal);
        /// <summary>
        /// Filled by Ending, with no two entries sharing the same kind and description.
        /// </summary>
        private readonly List<FlowOutcome> _outcomes = [];
        /// <summary>
        /// Ids of divisions that start expanded. Each caller adds an id here only when the step
        /// sits at depth 0.
        /// </summary>
        private readonly List<string> _open = [];
        /// <summary>
        /// Members on the current follow path. Enter adds a member before walking it and removes it
        /// afterwards, so a member is not opened inside itself. The entry's body is added once and
        /// never removed.
        /// </summary>
        private readonly HashSet<string> _following = new(StringComparer.Ordinal);
        private readonly List<DataItem> _inputs = [];
        /// <summary>
        /// Background work gets no access step, turns a top-level return into an End step, and
        /// labels a successful ending "Finishes".
        /// </summary>
        private readonly bool _background = node.Id.StartsWith("B:", StringComparison.Ordinal);
        /// <summary>
        /// Built on first use in Handlers: methods grouped by the id of their containing type.
        /// </summary>
        private ILookup<string, GraphNode>? _members;
        /// <summary>
        /// Built on first use in Work: the background entries that have a start spec, sorted by id.
        /// </summary>
        private List<GraphNode>? _work;
        /// <summary>
        /// Set when a call leads to a gap, when a request has no handler with an outline, or when a
        /// non-page entry has no body to walk.
        /// </summary>
        private bool _partial;
        /// <summary>
        /// Counter behind Id(). Each call to Id() raises it by one.
        /// </summary>
        private int _count;

        /// <summary>
        /// The order matters. Inputs go into the scope before the body is walked, so the steps'
        /// reads can be tied back to them. Traces needs every step and its _uses entry, so it runs
        /// last.
        /// </summary>
        public EndpointFlow Tell()
        {
            // The entry's own outline, if it has one, supplies the inputs. This holds even when
            // the body comes from the handler found by Handler.
            var own = graph.Outlines.GetValueOrDefault(node.Id);
            // The entry's own outline is used as the body when it has steps; otherwise Handler
            // picks the first routed member with an outline, or gives null.
            var bodyId = own is { Steps.Count: > 0 } ? node.Id : Handler(node);
            var start = node.Start is { } spec ? StartWords.Describe(spec, graph) : null;
            // The final argument is true for entries whose id starts with "E:M:".
            var access = _background
                ? AccessWords.NotAsked
                : AccessWords.Statement(node.Access, graph.Access, node.Id.StartsWith("E:M:", StringComparison.Ordinal));

            var scope = new Scope();
            // Each kept input carries just its own name as key and is listed at item depth 0, so
            // it may show up to three levels of parts.
            foreach (var input in own?.Inputs ?? [])
            {
                // What the framework hands in is not something the caller provides.
                if (input.Source == InputSource.Services || (input.Source == InputSource.FromInput && input.Type.Kind == DataKind.None))
                    continue;
                _inputs.Add(Item(input.Name, input.Name, input.Type, input.Required, input.Description, 0, []));
                scope.Carries[input.Name] = [input.Name];
                scope.Types[input.Name] = input.Type;
            }

            // Opening and access are added with no place, so they sit at the top level and keep
            // their own file path and line. They read no input keys.
            Add(Opening(start), [], null);
            // DecidesAccess is false only for a public or unspecified access kind.
            if (!_background)
                Add(new FlowStep("access", StepKind.Access, access.Text)
                {
                    Explanation = $"Before anything else, the application checks who is asking: {Allowed(access)}.",
                    DecidesAccess = access.Kind is not (AccessKind.Public or AccessKind.Unspecified),
                    TechnicalName = access.TechnicalText,
                    FilePath = access.FilePath,
                    Line = access.Line,
                }, [], null);

            // The body's id goes into _following first, so a call back into the body is not opened
            // again.
            if (bodyId is not null && graph.Outlines.TryGetValue(bodyId, out var body))
            {
                _following.Add(bodyId);
                Walk(body.Steps, new Place(null, 0, 0, bodyId, scope));
            }
            // A page draws itself; anything else without a body to read is a story that could not be followed.
            else if (node.HttpVerb != "PAGE") _partial = true;

            // Builds a lookup by step id for the parent test below, so step ids must be unique.
            var steps = _steps.ToDictionary(s => s.Id, StringComparer.Ordinal);
            // Further checks are the steps, other than "access", that can refuse the caller, minus
            // any whose parent division already can. A caller-check decision holding a "refuses"
            // ending is listed once, as the decision.
            var checks = _steps.Where(s => s.DecidesAccess && s.Id != "access"
                && !(s.ParentId is { } p && steps[p].DecidesAccess)).Select(s => s.Id).ToList();
            // The access statement is copied with the further checks, and the entry, summary and
            // flow are built from that copy.
            var entry = Entry(node, start, access with { FurtherChecks = checks });
            return new EndpointFlow(entry)
            {
                Summary = Summary(entry),
                Notice = _partial ? "Part of this story could not be followed in the code that was read; it is shown as a gap." : null,
                Steps = _steps,
                Inputs = _inputs,
                Traces = Traces(),
                Outcomes = _outcomes,
                DefaultExpanded = _open,
                Partial = _partial,
            };
        }

        private void Walk(IReadOnlyList<OutlineStep> steps, Place at)
        {
            foreach (var step in steps)
                Step(step, at);
        }

        /// <summary>
        /// Reads are turned into input keys against the scope as it stood before this step, so a
        /// step's own result binding does not affect what it reads. A Call, Ask, Publish or
        /// Represent step whose TargetId is null matches no case and adds no step, but its result
        /// is still bound below.
        /// </summary>
        private void Step(OutlineStep s, Place at)
        {
            var used = Uses(s.Reads, at.Scope);
            switch (s.Kind)
            {
                case OutlineStepKind.Call when s.TargetId is { } target:
                    Follow(s, target, used, at);
                    break;
                case OutlineStepKind.Ask when s.TargetId is { } request:
                    Ask(s, request, used, at);
                    break;
                case OutlineStepKind.Publish when s.TargetId is { } message:
                    Publish(s, message, used, at);
                    break;
                // An external step appears only when Outside gives a step for it; otherwise
                // nothing is added.
                case OutlineStepKind.External when s.External is { } external && Outside(s, external, at) is { } outside:
                    Add(outside, used, at, s);
                    break;
                case OutlineStepKind.Throw:
                    Ending(s, at, StepKind.End, s.Outcome ?? OutcomeKind.Failed, used);
                    break;
                // A followed member's return hands back to its caller: only the entry's own ends the story.
                case OutlineStepKind.Return when at.Depth == 0:
                    Ending(s, at, _background ? StepKind.End : StepKind.Response, s.Outcome ?? OutcomeKind.Ok, used);
                    break;
                case OutlineStepKind.Branch:
                    Decide(s, at);
                    break;
                case OutlineStepKind.Loop:
                    Repeat(s, used, at);
                    break;
                // A Represent step becomes a Command that produces one record item of the target
                // type. It is named after the result local when there is one, otherwise after the
                // type.
                case OutlineStepKind.Represent when s.TargetId is { } type:
                    var made = Thing(type);
                    Add(new FlowStep(Id(), StepKind.Command, $"Puts together {PlainLanguage.Article(made)} {made}")
                    {
                        Explanation = $"Puts together {PlainLanguage.Article(made)} {made} from what it has so far.",
                        Produces = [Item(s.Result ?? Name(type), s.Result ?? Name(type), Record(type), true, null, 1, [])],
                        TechnicalName = "new " + Name(type),
                        NodeId = type,
                    }, used, at, s);
                    break;
                case OutlineStepKind.BackgroundHandOver:
                    HandOver(s, used, at);
                    break;
            }

            // The local a step's result is bound to carries what the step was given.
            if (s.Result is { } result)
            {
                // Runs after the case, so it also runs after a loop's body has been walked. The
                // local carries the keys the step read and is marked Made, which stops Uses from
                // extending them with paths. Example: after total = Sum(order.lines), a read of
                // total.amount still yields "order.lines".
                at.Scope.Carries[result] = used;
                at.Scope.Made.Add(result);
                // The local's type is known only from Yields, or from the target type of a
                // Represent step.
                if ((s.Yields ?? (s.Kind == OutlineStepKind.Represent ? s.TargetId : null)) is { } thing)
                    at.Scope.Types[result] = Record(thing);
            }
        }

        /// <summary>A call into the application's own code: a division holding the called member's steps.</summary>
        private void Follow(OutlineStep s, string target, HashSet<string> used, Place at)
        {
            // The target itself is used when it has an outline. Otherwise the implementations
            // listed in Dispatch are sorted by ordinal order and the first one with an outline is
            // taken; if none has one, member is null.
            var member = graph.Outlines.ContainsKey(target) ? target
                : graph.Dispatch.GetValueOrDefault(target)?.Order(StringComparer.Ordinal).FirstOrDefault(graph.Outlines.ContainsKey);
            var called = graph.Node(member ?? target);
            var words = PlainLanguage.Words(called?.Name ?? target);
            // The first word of the plain-language name acts as the verb. It is matched against
            // Writes and Lookups, which hold lower-case words.
            var verb = words.Split(' ')[0];
            // When the call yields a type, that type alone is the thing touched; otherwise every
            // subject of the step counts.
            var things = s.Yields is { } y ? [y] : s.Subjects.ToList();
            var holder = graph.Node(called?.ContainerId ?? "");
            var declared = graph.Node(graph.Node(target)?.ContainerId ?? "");
            // A call counts as keeping data when it touches at least one thing and either its
            // implementing or its declaring type has a keeper word in its name, or its verb is
            // save, store or persist. Example: a call to OrderRepository.Add with subject Order
            // has holder "OrderRepository" and verb "add", so it becomes a Save step.
            var keeps = things.Count > 0 && (Keepers.Any(k => $"{holder?.Name} {declared?.Name}".Contains(k, StringComparison.Ordinal))
                || verb is "save" or "store" or "persist");
            // Not followable: a member the graph does not hold, or one declared on an interface with no implementation.
            var kind = called is null || (member is null && declared?.Kind == NodeKind.Interface) ? StepKind.Gap
                : keeps && Writes.Contains(verb) ? StepKind.Save
                : keeps && Lookups.Contains(verb) ? StepKind.Read
                : StepKind.Call;
            var named = PlainLanguage.List(things.Select(Thing).ToList());
            // A gap marks the whole flow as partial, which produces the notice in Tell.
            if (kind == StepKind.Gap) _partial = true;

            // For a plain call, "the" and the first thing are added to the label only when the
            // words of the call do not already name that thing.
            var step = Add(new FlowStep(Id(), kind, kind switch
            {
                StepKind.Save => "Saves the " + named,
                StepKind.Read => "Looks up the " + named,
                _ when things.Count > 0 && !words.Contains(Thing(things[0]), StringComparison.Ordinal) => $"{PlainLanguage.Sentence(words)} the {Thing(things[0])}",
                _ => PlainLanguage.Sentence(words),
            })
            {
                Explanation = kind switch
                {
                    StepKind.Gap => $"“{words}” could not be followed in the code that was read, so what happens there is shown as a gap and not guessed.",
                    StepKind.Save => $"Saves the {named} that the application keeps, through “{words}”.",
                    StepKind.Read => $"Looks up the {named} that the application keeps, through “{words}”.",
                    _ => $"Hands over to “{words}”, a part of the application's own code.",
                },
                Things = kind is StepKind.Save or StepKind.Read ? things.Select(Ref).ToList() : [],
                Receives = Given(s.Reads, at.Scope),
                Produces = Made(s),
                TechnicalName = called?.Name ?? target,
                NodeId = called?.Id,
            }, used, at, s);
            // Only a member with an outline is entered. Save and Read divisions start closed;
            // plain calls open when at depth 0.
            if (member is not null) Enter(step, 0, member, s.Reads, at, open: kind == StepKind.Call);
        }

        /// <summary>
        /// A member's steps under a division, its parameters carrying what the call handed it. A member already being
        /// followed, or one too deep, is not opened again; a division with nothing inside stays a plain step.
        /// </summary>
        private void Enter(FlowStep step, int arm, string member, IReadOnlyList<DataRef> reads, Place at, bool open)
        {
            // Every caller passes a member taken from Outlines, so this lookup finds it.
            var outline = graph.Outlines[member];
            // An empty outline leaves the step plain, with no note added.
            if (outline.Steps.Count == 0) return;
            if (at.Depth >= MaxDepth || _following.Contains(member))
            {
                Append(step, " It is not opened again here.");
                return;
            }
            // The member gets a fresh scope, so names from the caller's body do not leak into it.
            // Only the parameters are bound, below.
            var inside = new Place(step.Id, arm, at.Depth + 1, member, new Scope());
            // Parameter i carries the keys of the reads passed as argument i. Example:
            // Save(order.total) with that read at argument 0 gives parameter 0 the key
            // "order.total".
            for (var i = 0; i < outline.Inputs.Count; i++)
            {
                var input = outline.Inputs[i];
                inside.Scope.Carries[input.Name] = Uses(reads.Where(r => r.Argument == i), at.Scope);
                if (input.Type.Kind != DataKind.None) inside.Scope.Types[input.Name] = input.Type;
            }
            // If the count has not changed after the walk, nothing inside was shown and the
            // division stays a plain step.
            var before = _steps.Count;
            _following.Add(member);
            Walk(outline.Steps, inside);
            _following.Remove(member);
            // Publish calls this once for each handler on the same Event step, so the note is not
            // added to Event steps, where it would be repeated.
            if (_steps.Count == before || step.Kind == StepKind.Event) return;
            Append(step, " Open it to see the steps inside.");
            if (open && at.Depth == 0) _open.Add(step.Id);
        }

        /// <summary>Adds a sentence to a step already placed.</summary>
        private void Append(FlowStep step, string more)
        {
            // The current version is read from _steps, so an earlier Append or replacement of the
            // same step is kept, and the caption stays in step with the explanation.
            var i = _steps.FindIndex(x => x.Id == step.Id);
            _steps[i] = _steps[i] with { Explanation = _steps[i].Explanation + more, Caption = _steps[i].Caption + more };
        }

        /// <summary>A request sent through the mediator, followed into its handler.</summary>
        private void Ask(OutlineStep s, string request, HashSet<string> used, Place at)
        {
            // Handlers come back in ordinal order, and the first one with an outline is used.
            var handler = Handlers(request, EdgeKind.RequestHandler).FirstOrDefault(graph.Outlines.ContainsKey);
            var words = Thing(request);
            if (handler is null) _partial = true;
            var step = Add(new FlowStep(Id(), handler is null ? StepKind.Gap : StepKind.Command, PlainLanguage.Sentence(words))
            {
                Explanation = handler is null
                    ? $"Sends the request “{words}”, and what handles it could not be found in the code that was read."
                    : $"Sends the request “{words}” to the part of the application that handles it.",
                Receives = Given(s.Reads, at.Scope),
                Produces = Made(s),
                TechnicalName = Name(request),
                NodeId = handler ?? request,
            }, used, at, s);
            if (handler is not null) Enter(step, 0, handler, s.Reads, at, open: true);
        }

        /// <summary>A notification published through the mediator: each handler is one reaction.</summary>
        private void Publish(OutlineStep s, string message, HashSet<string> used, Place at)
        {
            // Only handlers with an outline are kept. The arms below come from this same list, so
            // arm i belongs to handler i in Enter.
            var handlers = Handlers(message, EdgeKind.NotificationHandler).Where(graph.Outlines.ContainsKey).ToList();
            var words = Thing(message);
            var step = Add(new FlowStep(Id(), StepKind.Event, "Announces: " + words)
            {
                Explanation = handlers.Count == 0
                    ? $"Announces “{words}”. Nothing in the code that was read reacts to it."
                    : $"Announces “{words}”, and {handlers.Count} {(handlers.Count == 1 ? "part" : "parts")} of the application react to it.",
                Arms = handlers.Select(h => new FlowArm(ArmKind.Reaction, PlainLanguage.Sentence(Thing(graph.Node(h)?.ContainerId ?? h)), graph.Node(h)?.Name)).ToList(),
                Starts = Work(StartKind.Message, [message]),
                Receives = Given(s.Reads, at.Scope),
                TechnicalName = Name(message),
                NodeId = message,
            }, used, at, s);
            for (var i = 0; i < handlers.Count; i++)
                Enter(step, i, handlers[i], s.Reads, at, open: false);
            // Each handler was entered with open: false, so the announcement opens at depth 0 only
            // if some handler added steps under it.
            if (at.Depth == 0 && _steps.Any(x => x.ParentId == step.Id)) _open.Add(step.Id);
        }

        /// <summary>A branch: one arm per way on, the missing else read as carrying on.</summary>
        private void Decide(OutlineStep s, Place at)
        {
            // An arm with no condition reads "Otherwise"; every other arm is labelled with its
            // condition.
            var arms = s.Arms.Select(a => new FlowArm(ArmKind.Possibility,
                a.Condition is { } c ? PlainLanguage.Sentence("if " + PlainLanguage.Phrase(c)) : "Otherwise", a.Condition?.Source)).ToList();
            // When every arm has a condition, an extra "Otherwise" arm is added. It has no steps
            // and its index equals s.Arms.Count, so it is never walked and is described as "it
            // carries on".
            if (s.Arms.All(a => a.Condition is not null)) arms.Add(new FlowArm(ArmKind.Possibility, "Otherwise", null));
            var conditions = s.Arms.Select(a => a.Condition).OfType<Condition>().ToList();
            // When every condition is about an exception, the label is "If something goes wrong".
            // With one condition the label states it; otherwise the first condition with a subject
            // names what is checked.
            var label = conditions.Count > 0 && conditions.All(c => c.Kind == ConditionKind.Exception) ? "If something goes wrong"
                : conditions.Count == 1 ? PlainLanguage.Sentence("checks whether " + PlainLanguage.Phrase(conditions[0]))
                : conditions.FirstOrDefault(c => c.Subject.Length > 0) is { } first ? "Checks the " + PlainLanguage.Words(first.Subject.Replace("()", "", StringComparison.Ordinal))
                : "Chooses a way on";
            // The guard reads what its conditions name.
            var used = Uses(conditions.Select(c => c.Subject.Replace("()", "", StringComparison.Ordinal).Split('.', 2))
                .Select(p => new DataRef(p[0], p.Length > 1 ? p[1] : "", 0)), at.Scope);
            // Only the steps placed directly in an arm are checked for a Forbidden outcome; steps
            // nested deeper are not.
            var refuses = s.AboutCaller || s.Arms.Any(a => a.Steps.Any(x => x.Outcome == OutcomeKind.Forbidden));
            var step = Add(new FlowStep(Id(), StepKind.Decision, label)
            {
                Arms = arms,
                DecidesAccess = refuses,
                TechnicalName = string.Join(" / ", conditions.Select(c => c.Source)),
            }, used, at, s);
            if (at.Depth == 0) _open.Add(step.Id);

            // Arms keep the same depth and body member and share the same scope, so a local bound
            // inside one arm is visible to later arms and steps.
            for (var i = 0; i < s.Arms.Count; i++)
                Walk(s.Arms[i].Steps, at with { Parent = step.Id, Arm = i });

            // Said once the arms are read: each way on, and what it does first.
            var ways = arms.Select((arm, i) => PlainLanguage.Lower(arm.Label) + ", "
                + (_steps.FirstOrDefault(x => x.ParentId == step.Id && x.Arm == i) is { } next ? PlainLanguage.Lower(next.Label) : "it carries on")).ToList();
            var told = PlainLanguage.Sentence(string.Join("; ", ways)) + ".";
            // IndexOf finds the instance Add stored, since nothing replaces the decision step
            // between Add and this line. The caption is set too, because Add copied the empty
            // explanation into it.
            _steps[_steps.IndexOf(step)] = step with { Explanation = told, Caption = label + ". " + told };
        }

        private void Repeat(OutlineStep s, HashSet<string> used, Place at)
        {
            // The first read is taken as the collection. Read order.lines gives the singular of
            // the words for "lines".
            var over = s.Reads.FirstOrDefault();
            var each = over is null ? null : PlainLanguage.Singular(PlainLanguage.Words(over.Path.Length > 0 ? over.Path : over.Root));
            var step = Add(new FlowStep(Id(), StepKind.Loop, each is null ? "Repeats" : $"Repeats for each {each}")
            {
                Explanation = each is null ? "Goes through the steps inside over and over, for as long as it is meant to go on."
                    : $"Goes through the steps inside once for each {each}.",
                Receives = Given(s.Reads, at.Scope),
            }, used, at, s);
            // While the body is walked, the loop variable is not yet marked Made, so reads off it
            // extend the collection's keys: item.price gives "order.lines.price". Step marks it
            // Made only once the loop has finished.
            if (s.Result is { } local && over is not null)
            {
                at.Scope.Carries[local] = used;
                // The loop variable takes the collection's type with IsList cleared, when that
                // type can be resolved and is a list.
                if (TypeAt(at.Scope.Types.GetValueOrDefault(over.Root), over.Path) is { IsList: true } list)
                    at.Scope.Types[local] = list with { IsList = false };
            }
            if (at.Depth == 0) _open.Add(step.Id);
            Walk(s.Body, at with { Parent = step.Id, Arm = 0 });
        }

        /// <summary>A response sent back, or an end: the outcome is listed once among the flow's outcomes.</summary>
        private void Ending(OutlineStep s, Place at, StepKind kind, OutcomeKind outcome, HashSet<string> used)
        {
            // Only a Response sends data back. An End or a throw lists nothing.
            var back = kind == StepKind.Response ? Given(s.Reads, at.Scope) : [];
            var label = outcome switch
            {
                OutcomeKind.Ok when _background || kind == StepKind.End => "Finishes",
                OutcomeKind.Ok => back.Count == 1 ? "Sends back the " + back[0].Name : "Sends back the answer",
                OutcomeKind.Missing => "Answers that it was not found",
                OutcomeKind.Invalid => "Refuses it as not valid",
                OutcomeKind.Forbidden => "Refuses the person asking",
                OutcomeKind.Failed => "Stops with an error",
                _ => "Answers with a status code",
            };
            // Trailing periods are trimmed from the step's text before it is quoted, because the
            // description adds its own period.
            var description = Outcome(outcome) + (s.Text is { } text ? ": " + AccessWords.Quote(text.TrimEnd('.')) : "") + ".";
            // The same ending reached by several paths is listed once.
            if (!_outcomes.Any(o => o.Kind == outcome && o.Description == description))
                _outcomes.Add(new FlowOutcome(outcome, description));
            Add(new FlowStep(Id(), kind, label)
            {
                Explanation = outcome == OutcomeKind.Ok && back.Count > 0
                    ? $"It succeeds, and sends back {PlainLanguage.List(back.Select(b => "the " + b.Name).ToList())}."
                    : description + (kind == StepKind.End && outcome != OutcomeKind.Ok ? " The story stops here." : ""),
                Outcome = outcome,
                DecidesAccess = outcome == OutcomeKind.Forbidden,
                Receives = back,
            }, used, at, s);
        }

        /// <summary>Work handed over to run in the background: read from the line, or worked out from what it carries.</summary>
        private void HandOver(OutlineStep s, HashSet<string> used, Place at)
        {
            // A known target node gives a certain link; otherwise background work is matched by
            // the queued item types, as inferred links.
            var starts = s.TargetId is { } id && graph.Node(id) is { } job
                ? [new WorkLink(id, Title(job), Certainty.Certain)]
                : Work(StartKind.Queued, s.Subjects);
            var carried = s.Subjects.Count > 0 ? Thing(s.Subjects[0]) : null;
            Add(new FlowStep(Id(), StepKind.Queue, carried is null ? "Hands work over to the background" : $"Hands the {carried} over to the background")
            {
                Explanation = "Leaves work for the application to do by itself, after this story has moved on"
                    + (starts.Count == 0 ? "; what picks it up could not be found." : "."),
                Starts = starts,
                Receives = Given(s.Reads, at.Scope),
                TechnicalName = s.TargetId ?? "",
                NodeId = s.TargetId,
            }, used, at, s);
        }

        /// <summary>Adds a step under its place, remembering the input keys it reads.</summary>
        private FlowStep Add(FlowStep step, HashSet<string> used, Place? at, OutlineStep? from = null)
        {
            // A placed step takes the division and arm from its place, the file of the member
            // whose body it comes from unless it already has one, and the line of its outline
            // step.
            if (at is not null)
            {
                step = step with
                {
                    ParentId = at.Parent,
                    Arm = at.Arm,
                    FilePath = step.FilePath ?? graph.Node(at.Member)?.FilePath,
                    Line = from?.Line ?? step.Line,
                };
            }
            // The caption defaults to the explanation, which is why later changes update both.
            if (step.Caption.Length == 0) step = step with { Caption = step.Explanation };
            _steps.Add(step);
            _uses[step.Id] = used;
            return step;
        }

        /// <summary>
        /// The counter is raised first, so the first id is "s1".
        /// </summary>
        private string Id() => "s" + ++_count;

        /// <summary>The input keys a step reads: each root's carried keys, extended by the path read off it.</summary>
        private static HashSet<string> Uses(IEnumerable<DataRef> reads, Scope scope)
        {
            // A root with no carried keys, such as a constant or a field, adds nothing. Example:
            // with "order" carrying {"order"}, a read of order.total adds "order.total". If
            // "total" were a Made local carrying {"order.lines"}, a read of total.amount would add
            // just "order.lines".
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var read in reads)
                if (scope.Carries.TryGetValue(read.Root, out var keys))
                    foreach (var key in keys)
                        used.Add(read.Path.Length == 0 || scope.Made.Contains(read.Root) ? key : key + "." + read.Path);
            return used;
        }

        /// <summary>Each input and its direct parts: the steps whose reads reach it, and what becomes of it.</summary>
        private List<ItemTrace> Traces()
        {
            // Covers each input and its first level of parts only.
            var traces = new List<ItemTrace>();
            foreach (var item in _inputs.Concat(_inputs.SelectMany(i => i.Parts)))
            {
                var key = item.Key;
                // A key counts as reached when it matches exactly, when the step read something
                // deeper, or when the step read a whole that contains it. A step reading "order"
                // reaches "order.total", and one reading "order.total.amount" reaches
                // "order.total".
                var reached = _steps.Where(s => _uses[s.Id].Any(u => u == key
                    || u.StartsWith(key + ".", StringComparison.Ordinal) || key.StartsWith(u + ".", StringComparison.Ordinal))).ToList();
                // The fates add up: an item that is saved and also sent back gets both State and
                // Decides.
                var fate = Fate.None;
                if (reached.Any(s => s.Kind == StepKind.Save)) fate |= Fate.State;
                if (reached.Any(s => s.Kind is StepKind.Outside or StepKind.Queue or StepKind.Event)) fate |= Fate.Outside;
                if (reached.Any(s => s.Kind == StepKind.Response)) fate |= Fate.Decides;
                traces.Add(new ItemTrace(key, reached.Select(s => s.Id).ToList(), fate));
            }
            return traces;
        }

        /// <summary>A piece of data and, for a shape of the project's own, its parts; a shape inside itself is marked, not repeated.</summary>
        private DataItem Item(string name, string key, TypeRef type, bool required, string? description, int depth, HashSet<string> seen)
        {
            // Parts are added only for a record type whose TypeId has a shape with parts; anything
            // else stays a leaf.
            var item = new DataItem(key, PlainLanguage.Words(name), PlainLanguage.Kind(type, graph))
            {
                Required = required,
                Description = description,
                TechnicalName = type.Name.Length > 0 ? $"{name}: {type.Name}" : name,
            };
            if (type is not { Kind: DataKind.Record, TypeId: { } id } || !graph.Shapes.TryGetValue(id, out var shape) || shape.Parts.Count == 0)
                return item;
            // The type is already an enclosing shape on this path, so it is marked as repeating
            // and not expanded again. This check runs before the depth limit.
            if (seen.Contains(id)) return item with { Repeats = true };
            if (depth >= MaxItemDepth) return item;
            // Each branch gets its own copy of seen, so a type used by two sibling parts is
            // expanded under both.
            var inside = new HashSet<string>(seen, StringComparer.Ordinal) { id };
            return item with { Parts = shape.Parts.Select(p => Item(p.Name, key + "." + p.Name, p.Type, p.Required, p.Summary, depth + 1, inside)).ToList() };
        }

        /// <summary>What a step is given: the data its reads name, without repeating a part of something already listed.</summary>
        private List<DataItem> Given(IEnumerable<DataRef> reads, Scope scope)
        {
            // A read counts only when it is an argument (Argument 0 or more) and its root has a
            // known type or carries input keys. Each read becomes a dotted key, and duplicate keys
            // are dropped.
            var keys = reads.Where(r => r.Argument >= 0 && (scope.Types.ContainsKey(r.Root) || scope.Carries.GetValueOrDefault(r.Root)?.Count > 0)).Select(r => r.Path.Length == 0 ? r.Root : r.Root + "." + r.Path)
                .Distinct(StringComparer.Ordinal).ToList();
            // A key that extends another listed key is dropped: with "order" listed, "order.total"
            // is left out. No more than six items are kept.
            return keys.Where(k => !keys.Any(o => k.StartsWith(o + ".", StringComparison.Ordinal))).Take(6).Select(k =>
            {
                var split = k.Split('.', 2);
                var type = TypeAt(scope.Types.GetValueOrDefault(split[0]), split.Length > 1 ? split[1] : "");
                // When no type can be found, a bare required item with an empty kind is made; it
                // still gets a name below.
                var item = type is null ? new DataItem(k, "", "") { Required = true, TechnicalName = k } : Item(k, k, type, true, null, 1, []);
                // A part is named with what it is part of: "order total".
                return item with { Name = PlainLanguage.Words(split[0]) + (split.Length > 1 ? " " + PlainLanguage.Words(k[(k.LastIndexOf('.') + 1)..]) : "") };
            }).ToList();
        }

        /// <summary>
        /// Only a step that both binds a result and yields a type produces an item.
        /// </summary>
        private List<DataItem> Made(OutlineStep s) =>
            s is { Result: { } result, Yields: { } thing } ? [Item(result, result, Record(thing), true, null, 1, [])] : [];

        /// <summary>The type of a dotted path read off a value of this type, through the shapes.</summary>
        private TypeRef? TypeAt(TypeRef? type, string path)
        {
            // Each segment is looked up in the shape of the current type. Once a type has no shape
            // or no such part, the result stays null; an empty path gives back the type unchanged.
            foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
                type = type?.TypeId is { } id && graph.Shapes.TryGetValue(id, out var shape)
                    ? shape.Parts.FirstOrDefault(p => p.Name == part)?.Type
                    : null;
            return type;
        }

        /// <summary>Background work that waits for this kind of message or item: worked out, so only "may".</summary>
        private List<WorkLink> Work(StartKind kind, IReadOnlyList<string> things)
        {
            // Every flattened start spec is searched, so one job with several starts can match
            // through any of them.
            _work ??= graph.Nodes.Where(n => n.Id.StartsWith("B:", StringComparison.Ordinal) && n.Start is not null)
                .OrderBy(n => n.Id, StringComparer.Ordinal).ToList();
            return _work.Where(n => n.Start!.Flatten().Any(s => s.Kind == kind && s.MessageTypeId is { } m && things.Contains(m)))
                .Select(n => new WorkLink(n.Id, Title(n), Certainty.Inferred)).ToList();
        }

        /// <summary>The handling methods of the types that handle a mediator message.</summary>
        private IEnumerable<string> Handlers(string message, EdgeKind kind)
        {
            // The methods named Handle are taken from each handler type. Both the types and their
            // methods are in ordinal order, so the first match found is the same every time.
            _members ??= graph.Nodes.Where(n => n.Kind == NodeKind.Method && n.ContainerId is not null).ToLookup(n => n.ContainerId!, StringComparer.Ordinal);
            return graph.Outgoing(message).Where(e => e.Kind == kind).Select(e => e.TargetId).Order(StringComparer.Ordinal)
                .SelectMany(type => _members[type].Where(m => Method(m.Name) == "Handle").Select(m => m.Id).Order(StringComparer.Ordinal));
        }

        /// <summary>The member an endpoint's route or a job's node leads to, when its body was read.</summary>
        private string? Handler(GraphNode entry) =>
            graph.Outgoing(entry.Id).Where(e => e.Kind == (entry.Id.StartsWith("B:", StringComparison.Ordinal) ? EdgeKind.Calls : EdgeKind.Rest))
                .Select(e => e.TargetId)
                .Order(StringComparer.Ordinal).FirstOrDefault(graph.Outlines.ContainsKey);

        private ThingRef Ref(string typeId) => new(Thing(typeId), typeId);

        private string Thing(string typeId) => PlainLanguage.Words(Name(typeId));

        /// <summary>
        /// When the graph has no such node, the id is used after its first colon: "T:Shop.Order"
        /// gives "Shop.Order".
        /// </summary>
        private string Name(string id) => graph.Node(id)?.Name ?? id[(id.IndexOf(':') + 1)..];

        /// <summary>
        /// Only the part after the last dot becomes the name: "T:Shop.Order" gives "Order", and the
        /// full id is kept in TypeId.
        /// </summary>
        private static TypeRef Record(string typeId) => new(DataKind.Record, typeId[(typeId.LastIndexOf('.') + 1)..]) { TypeId = typeId };

        /// <summary>A member's own name: "Store.Add(Order)" gives "Add".</summary>
        private static string Method(string name)
        {
            var cut = name.IndexOf('(');
            var bare = cut < 0 ? name : name[..cut];
            return bare[(bare.LastIndexOf('.') + 1)..];
        }

        /// <summary>Types whose members keep the application's data, by the words in their names.</summary>
        private static readonly string[] Keepers = ["Store", "Repository", "Repo", "Database", "Db", "Context", "Storage", "Catalog"];

        /// <summary>
        /// Checked before Lookups, with ordinal comparison against the first word of the called
        /// member. These apply only when the call keeps data.
        /// </summary>
        private static readonly HashSet<string> Writes = new(StringComparer.Ordinal)
            { "save", "add", "insert", "create", "update", "upsert", "delete", "remove", "store", "put", "persist", "set", "place" };

        /// <summary>
        /// Used only when the verb is not in Writes.
        /// </summary>
        private static readonly HashSet<string> Lookups = new(StringComparer.Ordinal)
            { "get", "find", "load", "list", "fetch", "read", "query", "search", "all", "count", "exists", "try" };
    }
}
