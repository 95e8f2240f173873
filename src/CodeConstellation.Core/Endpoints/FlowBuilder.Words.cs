/*
 * Turns the traced story of an endpoint or background work into plain words: the opening step, the
 * steps for calls at the application's edge, the catalog entry with its title and group, and the
 * summary sentences. Each method reads the Story's collected state (the inputs, the steps in
 * _steps, whether it is background work, whether following it was partial, and its outcomes).
 * Entry and Summary therefore reflect only the steps already built. Outside turns one outline step
 * that has an external call into a Save, Read, Outside, Event or Queue step, or into nothing for
 * web calls that only read or check an answer.
 */
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Core.Endpoints;

public static partial class FlowBuilder
{
    private sealed partial class Story
    {
        /// <summary>Step "in": the request that arrives, or what starts the background work.</summary>
        private FlowStep Opening(StartStatement? start)
        {
            // The " It is given …" sentence is left off when there are no inputs, so an
            // explanation never ends with an empty list.
            var needs = _inputs.Count == 0 ? "" : " It is given " + Given() + ".";
            // Background work is labelled from its start text, with a fallback when that could not
            // be worked out; an endpoint is labelled by verb and route, such as "POST /orders".
            return _background
                ? new FlowStep("in", StepKind.Request, PlainLanguage.Sentence(start?.Text ?? "When the application starts it"))
                {
                    Explanation = $"Nobody asks for this: the application starts it by itself, {start?.Text ?? "in a way that could not be worked out"}.{needs}",
                    TechnicalName = start?.TechnicalText ?? "",
                    NodeId = node.Id,
                }
                : new FlowStep("in", StepKind.Request, $"{node.HttpVerb} {node.Route}")
                {
                    Explanation = $"A request arrives for {node.HttpVerb} {node.Route}.{needs}",
                    TechnicalName = node.Name,
                    NodeId = node.Id,
                };
        }

        /// <summary>A call at the application's edge: stored information, or a system outside it.</summary>
        private FlowStep? Outside(OutlineStep s, ExternalCall call, Place at)
        {
            var op = call.Operation;
            // Matching is by case-sensitive prefix, so "SaveChangesAsync" counts as "SaveChanges"
            // and "GetStringAsync" as "Get".
            bool Starts(params string[] words) => words.Any(w => op.StartsWith(w, StringComparison.Ordinal));
            // Reading or checking the answer of a web call is part of that call, not another one.
            if (call.Category == ExternalCategory.Http && !Starts("Send", "Get", "Post", "Put", "Patch", "Delete"))
                return null;
            // The named things are the step's subjects plus the thing it yields, without repeats;
            // subjects [T:Order] with Yields T:Order give one entry.
            var things = s.Subjects.Concat(s.Yields is { } y ? [y] : []).Distinct(StringComparer.Ordinal).ToList();
            // named stays empty when there are no things, and each label below then falls back to
            // a generic wording.
            var named = things.Count == 0 ? "" : PlainLanguage.List(things.Select(Thing).ToList());
            // The result becomes both the "It is given" sentence and the step's Receives.
            var given = Given(s.Reads, at.Scope);
            // Cases are tried in order. A database call whose name begins with a write verb is a
            // Save, and any other database call is a Read. Storage reads are told from writes by
            // prefix. Messaging falls to the last arm, where "Publish…" is an Event and anything
            // else a Queue step.
            var (kind, label, told) = call.Category switch
            {
                ExternalCategory.Database when Starts("SaveChanges", "Add", "Update", "Remove", "Insert", "Execute", "Delete", "Attach") =>
                    (StepKind.Save, named.Length > 0 ? "Saves the " + named : "Saves the changes",
                        $"Saves {(named.Length > 0 ? "the " + named : "its changes")} in the database the application keeps."),
                ExternalCategory.Database =>
                    (StepKind.Read, named.Length > 0 ? "Looks up the " + named : "Reads stored information",
                        $"Reads {(named.Length > 0 ? "the " + named : "what it needs")} from the database the application keeps."),
                ExternalCategory.Http => (StepKind.Outside, "Calls an outside web service",
                    "Sends a request to a web service outside the application, and goes on with its answer."),
                ExternalCategory.Email => (StepKind.Outside, "Sends an email", "Hands an email to a mail service to send."),
                ExternalCategory.Storage => Starts("Read", "Open", "Exists", "Get", "Download", "Enumerate")
                    ? (StepKind.Outside, "Reads a file", "Reads a file kept outside the application's own data.")
                    : (StepKind.Outside, "Writes a file", "Writes a file kept outside the application's own data."),
                ExternalCategory.Cache => (StepKind.Outside, "Uses the cache", "Keeps or fetches a copy in a cache, to answer faster next time."),
                _ => Starts("Publish")
                    ? (StepKind.Event, named.Length > 0 ? "Announces the " + named : "Announces a message", "Announces a message for other systems to react to.")
                    : (StepKind.Queue, named.Length > 0 ? "Sends the " + named + " on" : "Sends a message", "Sends a message on, to be handled elsewhere."),
            };
            // Only Save and Read steps list their stored things, and only messaging calls start
            // further work of the Message kind for those things.
            return new FlowStep(Id(), kind, label)
            {
                Explanation = told + (given.Count > 0 ? " It is given " + PlainLanguage.List(given.Select(g => "the " + g.Name).ToList()) + "." : ""),
                Things = kind is StepKind.Save or StepKind.Read ? things.Select(Ref).ToList() : [],
                Starts = call.Category == ExternalCategory.Messaging ? Work(StartKind.Message, things) : [],
                Receives = given,
                Produces = Made(s),
                TechnicalName = $"{call.Category}: {op}",
            };
        }

        /// <summary>
        /// The HTTP verb picks the action: "PATCH" is a Change, "PAGE" a Page, and any unlisted
        /// verb, null included, is Other.
        /// </summary>
        private EndpointEntry Entry(GraphNode entry, StartStatement? start, AccessStatement access)
        {
            // The handler is kept only when it is a node other than the entry itself.
            var handler = Handler(entry) is { } id && id != entry.Id ? graph.Node(id) : null;
            var route = entry.Route ?? "";
            // Any Save step makes ChangesData Yes; otherwise it is Unknown when the story was only
            // partly followed, else No.
            var saves = _steps.Any(s => s.Kind == StepKind.Save);
            return new EndpointEntry(entry.Id, Title(entry), route, entry.HttpVerb switch
            {
                "GET" or "HEAD" => EndpointAction.View,
                "POST" => EndpointAction.Create,
                "PUT" or "PATCH" => EndpointAction.Change,
                "DELETE" => EndpointAction.Remove,
                "PAGE" => EndpointAction.Page,
                _ => EndpointAction.Other,
            })
            {
                // Background work and ids starting "E:M:" are grouped by a containing type's name,
                // tried in order: the entry's, then the handler's, then the entry's own name.
                // Other endpoints take the first route segment that is not empty, not a "{…}"
                // parameter, not "api" and not a version such as "v2". So "/api/v1/orders/{id}"
                // groups under "orders" in words, and a route with no such segment groups under
                // "general".
                Group = _background || entry.Id.StartsWith("E:M:", StringComparison.Ordinal)
                    ? PlainLanguage.Sentence(PlainLanguage.Words(graph.Node(entry.ContainerId ?? handler?.ContainerId ?? "")?.Name ?? entry.Name))
                    : PlainLanguage.Sentence(PlainLanguage.Words(route.Split('/').FirstOrDefault(p => p.Length > 0 && p[0] != '{'
                        && p != "api" && !(p.Length > 1 && p[0] == 'v' && p[1..].All(char.IsDigit))) ?? "general")),
                IsBackground = _background,
                Start = start,
                Access = access,
                ChangesData = saves ? Known.Yes : _partial ? Known.Unknown : Known.No,
                HasDescription = entry.Summary is { Length: > 0 },
                TechnicalName = handler?.Name ?? entry.Name,
            };
        }

        /// <summary>An entry's title: its summary's first sentence, else its handler's or type's name in words.</summary>
        private string Title(GraphNode entry)
        {
            if (entry.Summary is { Length: > 0 } summary)
            {
                var text = summary.Trim();
                // The first sentence ends at the first ". ": "Creates an order. Needs a user."
                // gives "Creates an order", and a single sentence only loses its trailing dots.
                var stop = text.IndexOf(". ", StringComparison.Ordinal);
                return (stop > 0 ? text[..stop] : text).TrimEnd('.');
            }
            // Ids starting "B:" take their container's name in words, falling back to the entry's
            // name.
            if (entry.Id.StartsWith("B:", StringComparison.Ordinal))
                return PlainLanguage.Sentence(PlainLanguage.Words(graph.Node(entry.ContainerId ?? "")?.Name ?? entry.Name));
            // Otherwise a distinct handler whose name has words gives the title, and failing that
            // the raw entry name is used.
            return Handler(entry) is { } id && graph.Node(id) is { } handler && id != entry.Id && PlainLanguage.HasWords(handler.Name)
                ? PlainLanguage.Sentence(PlainLanguage.Words(handler.Name))
                : entry.Name;
        }

        /// <summary>Two to four sentences: how it starts, who may use it, what it does and how it can end.</summary>
        private List<string> Summary(EndpointEntry entry)
        {
            // The opening sentence says how it starts: the start text for background work, or the
            // verb, route and inputs for an endpoint.
            var said = new List<string>
            {
                _background
                    ? $"The application starts this by itself, {entry.Start?.Text ?? "in a way that could not be worked out"}."
                    : $"It answers {node.HttpVerb} {entry.Route}" + (_inputs.Count > 0 ? ", given " + Given() : "") + ".",
            };
            // The access sentence is added only for endpoints, not for background work.
            if (!_background)
                said.Add($"Who is allowed: {Allowed(entry.Access)}.");

            var does = new List<string>();
            // Each Decision step counts as one check: 1 gives "makes a check", and 3 give "makes 3
            // checks".
            var checks = _steps.Count(s => s.Kind == StepKind.Decision);
            if (checks > 0) does.Add(checks == 1 ? "makes a check" : $"makes {checks} checks");
            // Gathers the distinct names of stored things across every step of one kind; an empty
            // result makes the phrase fall back to a generic one.
            string Things(StepKind kind) => PlainLanguage.List(_steps.Where(s => s.Kind == kind).SelectMany(s => s.Things)
                .Select(t => t.Name).Distinct(StringComparer.Ordinal).ToList());
            if (_steps.Any(s => s.Kind == StepKind.Save)) does.Add(Things(StepKind.Save) is { Length: > 0 } saved ? "saves the " + saved : "saves its changes");
            if (_steps.Any(s => s.Kind == StepKind.Read)) does.Add(Things(StepKind.Read) is { Length: > 0 } read ? "looks up the " + read : "reads stored information");
            if (_steps.Any(s => s.Kind == StepKind.Outside)) does.Add("calls outside the application");
            // At most the first three Call steps are named, each label lowered and quoted.
            var runs = _steps.Where(s => s.Kind == StepKind.Call).Select(s => AccessWords.Quote(PlainLanguage.Lower(s.Label))).Take(3).ToList();
            if (runs.Count > 0) does.Add("runs " + PlainLanguage.List(runs));
            if (_steps.Any(s => s.Kind is StepKind.Queue or StepKind.Event)) does.Add("passes work or news on");
            // When there is nothing to tell, the wording depends on whether the story was only
            // partly followed.
            said.Add(does.Count > 0 ? "Along the way it " + PlainLanguage.List(does) + "."
                : _partial ? "What it does could not be followed in the code that was read." : "It does nothing more that could be followed.");
            // The number of endings is mentioned only when there is more than one, which keeps the
            // summary between two and four sentences.
            if (_outcomes.Count > 1)
                said.Add($"It can end in {_outcomes.Count} ways.");
            return said;
        }

        /// <summary>
        /// Names every input with "the" in front, joined by PlainLanguage.List.
        /// </summary>
        private string Given() => PlainLanguage.List(_inputs.Select(i => "the " + i.Name).ToList());

        /// <summary>Who may use it, for the middle of a sentence, with where that is set.</summary>
        private static string Allowed(AccessStatement access) =>
            PlainLanguage.Lower(access.Text) + (access.SourceText.Length > 0 ? ", " + access.SourceText : "");

        /// <summary>
        /// Custom, the only kind not listed, gets the generic status-code wording.
        /// </summary>
        private static string Outcome(OutcomeKind kind) => kind switch
        {
            OutcomeKind.Ok => "It succeeds",
            OutcomeKind.Missing => "What was asked for is not found",
            OutcomeKind.Invalid => "What was sent is refused as not valid",
            OutcomeKind.Forbidden => "The person asking is refused",
            OutcomeKind.Failed => "Something goes wrong",
            _ => "It answers with a particular status code",
        };
    }
}
