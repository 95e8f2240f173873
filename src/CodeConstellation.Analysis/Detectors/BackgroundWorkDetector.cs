/*
 * Finds methods that run as background work and records each one as an operation node whose id is
 * the member id prefixed by IdFor. Each node gets a Calls edge to that member and an input
 * outline. VisitType creates these nodes through Add for hosted services, Quartz jobs, bus
 * consumers, CAP subscriptions and trigger-attributed parameters. VisitOperation then reads member
 * bodies for timers, Task.Delay, queue reads and Hangfire or Quartz registrations. It mostly
 * sharpens existing nodes through Refine and WorkOf, so a body seen before its work node is in
 * sink.Nodes changes nothing. All state lives in the shared sink's Nodes and Outlines.
 */
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Analysis.Outlines;
using System.Xml;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>Work a codebase carries about rather than about anyone's request: loops and hosts,
/// queue consumers, timers, and job registrations written in the runtime's own words.</summary>
internal sealed class BackgroundWorkDetector : IEdgeDetector
{
    /// <summary>
    /// Trigger attributes are matched by simple class name only, with no namespace check.
    /// </summary>
    private static readonly HashSet<string> MessageTriggers =
        ["QueueTriggerAttribute", "ServiceBusTriggerAttribute", "EventGridTriggerAttribute",
         "EventHubTriggerAttribute", "KafkaTriggerAttribute", "RabbitMQTriggerAttribute"];

    /// <summary>
    /// Every lookup of a work node (Add, Refine, WorkOf, the Fires edge) rebuilds the id with this
    /// same prefix, so changing it changes all of them together.
    /// </summary>
    public static string IdFor(string memberId) => "B:" + memberId;

    public void VisitType(INamedTypeSymbol type, string typeId, FragmentSink sink)
    {
        // Interfaces, structs and abstract classes never become work themselves; only a concrete
        // subclass does.
        if (type.TypeKind != TypeKind.Class || type.IsAbstract)
            return;

        // This is tested before the IHostedService branch, because BackgroundService itself
        // implements IHostedService and the else keeps such a type from also getting a Process
        // start.
        if (Derives(type, "BackgroundService", "Microsoft.Extensions.Hosting"))
        {
            // Own returns null when ExecuteAsync exists only in a library base, so no node is
            // made.
            var run = Own(type, "ExecuteAsync");
            if (run is not null)
                Add(sink, run, type, new StartSpec(StartKind.Host));
        }
        else if (type.AllInterfaces.Any(i => i.Name is "IHostedService" or "IHostedLifecycleService"
                                             && FragmentSink.InNamespace(i, "Microsoft.Extensions.Hosting")))
        {
            // The Process kind matters later: WorkOf attaches System.Threading.Timer callbacks
            // only to work started this way.
            var run = Own(type, "StartAsync");
            if (run is not null)
                Add(sink, run, type, new StartSpec(StartKind.Process));
        }

        foreach (var contract in type.AllInterfaces)
        {
            // The global namespace gives an empty string, which matches none of the namespaces
            // below.
            var ns = contract.ContainingNamespace is { IsGlobalNamespace: false } n ? n.ToDisplayString() : "";
            if (contract.Name is "IJob" && ns is "Quartz")
            {
                // The Unknown schedule with empty text is a placeholder; a WithCronSchedule call
                // found later replaces it through Refine with replace set.
                var execute = Implementation(type, contract, "Execute");
                if (execute is not null)
                    Add(sink, execute, type,
                        new StartSpec(StartKind.Trigger)
                        { Schedule = new ScheduleSpec(ScheduleForm.Unknown, "") });
            }

            var verb = contract.Name switch
            {
                "IConsumer" when ns is "MassTransit" => "Consume",
                "IHandleMessages" when ns is "NServiceBus" or "Rebus.Handlers" => "Handle",
                _ => null,
            };
            // Only contracts with exactly one type argument qualify; that argument is the message
            // type. A handler implementing the interface for two message types passes here twice,
            // and Add appends the second start to Also.
            if (verb is null || contract.TypeArguments is not [{ } payload])
                continue;
            var method = Implementation(type, contract, verb);
            if (method is not null)
                Add(sink, method, type, Message(payload), payload);
        }

        foreach (var member in type.GetMembers().OfType<IMethodSymbol>()
                     .Where(m => m.MethodKind == MethodKind.Ordinary))
        {
            // The subscription attribute is recognised by name alone.
            var subscription = member.GetAttributes()
                .FirstOrDefault(a => a.AttributeClass?.Name == "CapSubscribeAttribute");
            if (subscription is not null)
            {
                // The payload is the first parameter whose type is declared in source; with none,
                // the start keeps the attribute's first string argument as text.
                var payload = member.Parameters.Select(p => p.Type).FirstOrDefault(IsInSource);
                Add(sink, member, type,
                    payload is null
                        ? new StartSpec(StartKind.Message) { MessageText = FirstString(subscription) }
                        : Message(payload),
                    payload);
                // A subscribed method is not examined again for trigger-attributed parameters.
                continue;
            }

            foreach (var parameter in member.Parameters)
                foreach (var attribute in parameter.GetAttributes())
                {
                    var spelling = attribute.AttributeClass?.Name ?? "";
                    if (spelling == "TimerTriggerAttribute")
                    {
                        var cron = FirstString(attribute);
                        // A missing schedule string, or one starting with '%', is not taken as a
                        // cron expression and yields a plain Trigger schedule instead.
                        var timed = cron is null || cron.StartsWith('%')
                            ? new ScheduleSpec(ScheduleForm.Trigger, "")
                            : new ScheduleSpec(ScheduleForm.Cron, cron);
                        Add(sink, member, type, new StartSpec(StartKind.Trigger) { Schedule = timed });
                    }
                    else if (MessageTriggers.Contains(spelling))
                    {
                        // A parameter of a library or built-in type gives no payload, so the
                        // attribute's first string argument is kept as text.
                        var payload = IsInSource(parameter.Type) ? parameter.Type : null;
                        Add(sink, member, type,
                            payload is not null
                                ? Message(payload)
                                : new StartSpec(StartKind.Message) { MessageText = FirstString(attribute) },
                            payload);
                    }
                }
        }
    }

    /// <summary>Timers created in a member, delays and queue reads inside a piece of work, and the
    /// job registrations of Hangfire and Quartz.</summary>
    public void VisitOperation(IOperation operation, string ownerId, FragmentSink sink)
    {
        // The interval comes from the first constructor argument and is applied to every piece of
        // work that WorkOf finds for the owner.
        if (operation is IObjectCreationOperation { Type.Name: "PeriodicTimer" } timed)
        {
            foreach (var work in WorkOf(sink, ownerId, wholeType: true))
                Refine(sink, work, new StartSpec(StartKind.Trigger)
                    { Schedule = Interval(timed.Arguments.FirstOrDefault()?.Value) });
            return;
        }

        // Arguments[3] is the period of the four-argument Timer constructor. The callback must be
        // a method group declared in source.
        if (operation is IObjectCreationOperation { Type: { } timerType } timer
            && FragmentSink.InNamespace(timerType, "System.Threading")
            && timerType.Name is "Timer"
            && timer.Arguments.Length >= 4
            && FragmentSink.Unwrap(timer.Arguments[0].Value) is IMethodReferenceOperation { Method: { } callback }
            && callback.Locations.Any(l => l.IsInSource))
        {
            // Only the first piece of work counts here, unlike a PeriodicTimer, which refines every
            // piece of work of the type.
            var work = WorkOf(sink, ownerId, wholeType: false).FirstOrDefault();
            if (work is not null)
            {
                // The hosted service's node and outline are dropped, and the callback becomes the
                // piece of work in its own type. The callback's node carries the timer's period as
                // its schedule.
                sink.Nodes.Remove(work);
                sink.Outlines.Remove(work);
                Add(sink, callback, callback.ContainingType,
                    new StartSpec(StartKind.Trigger) { Schedule = Interval(timer.Arguments[3].Value) });
            }
            return;
        }

        if (operation is not IInvocationOperation invocation)
            return;

        Invocation(invocation, ownerId, sink);
    }

    private static void Invocation(IInvocationOperation invocation, string ownerId, FragmentSink sink)
    {
        // ReducedFrom maps an extension method called on an instance back to its static
        // definition, so the declaring type is the static class.
        var method = invocation.TargetMethod.ReducedFrom ?? invocation.TargetMethod;
        var declaringType = method.ContainingType;
        var ns = declaringType?.ContainingNamespace is { IsGlobalNamespace: false } n ? n.ToDisplayString() : "";

        // Task.Delay inside a piece of work's body gives that work its interval.
        if (method.Name == "Delay" && declaringType?.Name == "Task" && sink.Nodes.ContainsKey(IdFor(ownerId)))
        {
            // For example, Task.Delay(5000) inside a Host node's body turns it into a Trigger with
            // interval PT5S.
            Refine(sink, IdFor(ownerId), new StartSpec(StartKind.Trigger)
                { Schedule = Interval(invocation.Arguments.FirstOrDefault()?.Value) });
            return;
        }

        // A queue read inside a piece of work makes it the handler of the item type it reads.
        if (QueueItem(invocation) is { } item && sink.Nodes.ContainsKey(IdFor(ownerId)))
        {
            // Refine applies this only where its rules allow, for example replacing a Host start.
            // A Process start stays as it is.
            Refine(sink, IdFor(ownerId),
                new StartSpec(StartKind.Queued) { MessageTypeId = FragmentSink.IdOf(item) });
            return;
        }

        if (ns.StartsWith("Hangfire", StringComparison.Ordinal))
        {
            Hangfire(invocation, method, ownerId, sink);
            return;
        }

        // The cron string is the first string constant among the arguments. The schedule lands on
        // the job's Execute work node, found through QuartzJob, and overwrites its start
        // unconditionally.
        if (ns.StartsWith("Quartz", StringComparison.Ordinal)
            && method.Name is "WithCronSchedule" or "WithSchedule"
            && invocation.Arguments.Select(a => FragmentSink.Unwrap(a.Value).ConstantValue)
                .FirstOrDefault(c => c.HasValue && c.Value is string) is { Value: string cron }
            && QuartzJob(invocation) is { } jobType
            && FragmentSink.IdOf(Implementation(jobType, "IJob", "Execute")) is { } jobMethod)
        {
            Refine(sink, IdFor(jobMethod),
                new StartSpec(StartKind.Trigger) { Schedule = new ScheduleSpec(ScheduleForm.Cron, cron) },
                replace: true);
        }
    }

    private static void Hangfire(IInvocationOperation invocation, IMethodSymbol method, string ownerId, FragmentSink sink)
    {
        // Any other Hangfire method is ignored.
        var recurring = method.Name == "AddOrUpdate";
        var oneShot = method.Name is "Enqueue" or "Schedule" or "ContinueJobWith" or "ContinueWith";
        if (!recurring && !oneShot)
            return;

        // The worker is the first in-source method invoked anywhere inside a lambda argument; for
        // a call shaped like () => w.Run(), it is Run.
        var callback = invocation.Arguments.Select(a => FragmentSink.Unwrap(a.Value))
            .OfType<IAnonymousFunctionOperation>()
            .SelectMany(l => l.Body.DescendantsAndSelf().OfType<IInvocationOperation>())
            .Select(i => i.TargetMethod.ReducedFrom ?? i.TargetMethod)
            .FirstOrDefault(m => m.Locations.Any(l => l.IsInSource));
        // Without an in-source callback nothing is recorded.
        if (FragmentSink.IdOf(callback) is not { } worker)
            return;

        if (recurring)
        {
            // The first argument that Cron can read supplies the schedule; otherwise a plain
            // Trigger is used.
            var schedule = invocation.Arguments.Select(a => Cron(FragmentSink.Unwrap(a.Value)))
                               .FirstOrDefault(s => s is not null)
                           ?? new ScheduleSpec(ScheduleForm.Trigger, "");
            Add(sink, callback, callback.ContainingType, new StartSpec(StartKind.Trigger) { Schedule = schedule });
        }
        else
        {
            // One-shot jobs become Queued work, and the enqueuing member gets a Fires edge to the
            // worker's node.
            Add(sink, callback, callback.ContainingType, new StartSpec(StartKind.Queued));
            sink.AddEdge(ownerId, IdFor(worker), EdgeKind.Fires);
        }
    }

    /// <summary>A cron string literal, or a <c>Cron.Daily(7, 30)</c> style call rewritten as the
    /// five-field expression it stands for.</summary>
    private static ScheduleSpec? Cron(IOperation value)
    {
        // Only strings containing a space are taken as cron, so single-word arguments such as
        // identifiers are passed over.
        if (value.ConstantValue is { HasValue: true, Value: string cron } && cron.Contains(' '))
            return new ScheduleSpec(ScheduleForm.Cron, cron);

        // Any method of a type named Cron qualifies; anything else yields null so the caller keeps
        // looking.
        if (FragmentSink.Unwrap(value) is not IInvocationOperation { TargetMethod.ContainingType.Name: "Cron" } build)
            return null;

        var numbers = build.Arguments
            .Select(a => FragmentSink.Unwrap(a.Value).ConstantValue is { HasValue: true, Value: int n } ? (int?)n : null)
            .ToList();
        // A single non-integer or non-constant argument makes the expression unknowable, giving a
        // plain Trigger.
        if (numbers.Any(n => n is null))
            return new ScheduleSpec(ScheduleForm.Trigger, "");
        // Missing arguments read as 0, so Daily() becomes "0 0 * * *".
        int At(int index) => index < numbers.Count ? numbers[index]!.Value : 0;

        // Cron.Daily(7, 30) gives At(1)=30 and At(0)=7, producing "30 7 * * *". Monthly(1, 7, 30)
        // gives "30 7 1 * *". A Weekly call with arguments or an unlisted method yields an Unknown
        // schedule.
        var expression = build.TargetMethod.Name switch
        {
            "Minutely" => "* * * * *",
            "Hourly" => $"{At(0)} * * * *",
            "Daily" => $"{At(1)} {At(0)} * * *",
            // Cron's weekly stamp engages Mondays at the first minute.
            "Weekly" when numbers.Count == 0 => "0 0 * * 1",
            "Monthly" when numbers.Count == 0 => "0 0 1 * *",
            "Monthly" => $"{At(2)} {At(1)} {At(0)} * *",
            _ => null,
        };
        return expression is not null ? new ScheduleSpec(ScheduleForm.Cron, expression)
             : new ScheduleSpec(ScheduleForm.Unknown, "");
    }

    /// <summary>The job behind a Quartz schedule call: the <c>IJob</c> type argument of a
    /// registration call along the fluent chain, or else of an enclosing call.</summary>
    private static INamedTypeSymbol? QuartzJob(IInvocationOperation schedule)
    {
        // The fluent chain is walked back through each receiver first, so a job type named earlier
        // in the chain wins.
        for (var receiver = AccessDetector.Receiver(schedule); receiver is not null; receiver = AccessDetector.Receiver(receiver))
            if (FindJobType(receiver) is { } job)
                return job;

        // Only when the chain has none are the enclosing operations searched, innermost call
        // first.
        for (IOperation? above = schedule.Parent; above is not null; above = above.Parent)
            if (above is IInvocationOperation call && FindJobType(call) is { } enclosing)
                return enclosing;
        return null;

        // The job is the first type argument implementing an interface named IJob on one of these
        // registration methods.
        static INamedTypeSymbol? FindJobType(IInvocationOperation call) =>
            call.TargetMethod.Name is "ScheduleJob" or "ForJob" or "AddJob" or "WithIdentity" or "Create" or "AddTrigger"
                ? call.TargetMethod.TypeArguments.OfType<INamedTypeSymbol>()
                    .FirstOrDefault(t => t.AllInterfaces.Any(i => i.Name == "IJob"))
                : null;
    }

    /// <summary>The static type a read from a queue yields: a <c>ChannelReader</c>'s type
    /// argument, or what an in-memory queue's <c>Dequeue</c> returns.</summary>
    private static ITypeSymbol? QueueItem(IInvocationOperation invocation)
    {
        // Static calls have no instance and never count as queue reads.
        if (invocation.Instance?.Type is INamedTypeSymbol target)
        {
            // The item is the first in-source type argument; a ChannelReader of a built-in type
            // gives null.
            if (target.Name == "ChannelReader" && invocation.TargetMethod.Name is "ReadAsync" or "ReadAllAsync" or "TryRead" or "WaitToReadAsync")
                return target.TypeArguments.FirstOrDefault(IsInSource);

            // Any type whose name ends in Queue, with a method starting with Dequeue, qualifies.
            // An awaited Task or ValueTask result is unwrapped to its single type argument.
            if (target.Name.EndsWith("Queue", StringComparison.Ordinal)
                && invocation.TargetMethod.Name.StartsWith("Dequeue", StringComparison.Ordinal))
            {
                var item = invocation.Type is INamedTypeSymbol { Name: "Task" or "ValueTask", TypeArguments: [{ } awaited] } ? awaited : invocation.Type;
                return item is not null && IsInSource(item) ? item : null;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns an Interval schedule holding the gap as an ISO 8601 duration from XmlConvert, or a
    /// plain Trigger when no positive constant gap can be read.
    /// </summary>
    private static ScheduleSpec Interval(IOperation? value)
    {
        if (value is null)
            return new ScheduleSpec(ScheduleForm.Trigger, "");

        value = FragmentSink.Unwrap(value);
        TimeSpan? span = null;
        // A bare numeric constant is read as milliseconds, so 5000 becomes PT5S.
        if (value.ConstantValue.HasValue && ConstantAsDouble(value) is { } milliseconds)
            span = TimeSpan.FromMilliseconds(milliseconds);
        else if (value is IInvocationOperation
                 {
                     TargetMethod: { Name: "FromDays" or "FromHours" or "FromMinutes" or "FromSeconds" or "FromMilliseconds" } factory,
                     TargetMethod.ContainingType.Name: "TimeSpan",
                     Arguments: [{ } argument],
                 } && ConstantAsDouble(argument.Value) is { } amount)
        {
            span = factory.Name switch
            {
                "FromDays" => TimeSpan.FromDays(amount),
                "FromHours" => TimeSpan.FromHours(amount),
                "FromMinutes" => TimeSpan.FromMinutes(amount),
                "FromSeconds" => TimeSpan.FromSeconds(amount),
                _ => TimeSpan.FromMilliseconds(amount),
            };
        }
        else if (value is IObjectCreationOperation { Type.Name: "TimeSpan", Arguments.Length: 3 } build
                 && build.Arguments.Select(a => ConstantAsDouble(a.Value)).ToList() is [{ } hours, { } minutes, { } seconds])
        {
            // Fractional parts are truncated by the casts; (1, 30, 0) becomes PT1H30M.
            span = new TimeSpan((int)hours, (int)minutes, (int)seconds);
        }

        // A zero or negative gap is not a usable interval and falls back to a plain Trigger.
        return span is { } gap && gap > TimeSpan.Zero
            ? new ScheduleSpec(ScheduleForm.Interval, XmlConvert.ToString(gap))
            : new ScheduleSpec(ScheduleForm.Trigger, "");

        // Only int, long, double and float constants are read; other constant types give null.
        static double? ConstantAsDouble(IOperation operation) =>
            FragmentSink.Unwrap(operation).ConstantValue is { HasValue: true, Value: var constant }
                ? constant switch
                {
                    int n => n,
                    long n => n,
                    double n => n,
                    float n => n,
                    _ => null,
                }
                : null;
    }

    private static void Add(FragmentSink sink, IMethodSymbol method, INamedTypeSymbol type, StartSpec start,
        ITypeSymbol? message = null)
    {
        // A method without an id produces no node.
        if (FragmentSink.IdOf(method) is not { } id)
            return;
        var nodeId = IdFor(id);
        if (sink.Nodes.TryGetValue(nodeId, out var existing))
        {
            // A consumer method can carry more than one trigger — a Rebus handler for several
            // message types, a polling loop recognised twice — and each belongs on the node.
            if (existing.Start is { } current && !current.Flatten().Contains(start))
                sink.Nodes[nodeId] = existing with
                {
                    Start = current with { Also = [..current.Also, start] },
                };
            // A repeated Add keeps the first node's name, location, summary and outline; only the
            // start list grows.
            return;
        }

        // Only the first in-source location is used; the stored line is one-based, or 0 without a
        // location.
        var location = method.Locations.FirstOrDefault(l => l.IsInSource);
        sink.AddNode(new GraphNode(
            nodeId,
            NodeKind.Operation,
            type.Name + "." + method.Name,
            type.ContainingNamespace is { IsGlobalNamespace: false } ns ? ns.ToDisplayString() : "",
            sink.ProjectName,
            "",
            location?.SourceTree?.FilePath,
            (location?.GetLineSpan().StartLinePosition.Line + 1) ?? 0)
        { Start = start, Summary = ProjectFragmentBuilder.SummaryOf(method) ?? ProjectFragmentBuilder.SummaryOf(type),
          ContainerId = FragmentSink.IdOf(type), IsTest = sink.IsTest });
        // The work node points at the member that does the work.
        sink.AddEdge(nodeId, id, EdgeKind.Calls);

        // TryAdd keeps an existing outline. Parameters carrying the message are required
        // FromMessage inputs; all others are optional FromInput inputs.
        sink.Outlines.TryAdd(nodeId, new MemberOutline(nodeId)
        {
            Inputs = method.Parameters.Select(p => Carries(p.Type, message)
                ? new OutlineInput(p.Name, TypeRefs.Of(message, sink), InputSource.FromMessage, Required: true)
                : new OutlineInput(p.Name, TypeRefs.Of(p.Type, sink), InputSource.FromInput, Required: false)).ToList(),
            Returns = TypeRef.Nothing,
        });
    }

    /// <summary>Replaces the start of an existing piece of work with a discovered one when that is
    /// more telling, keeping the additional starts it already carries; otherwise the node is
    /// left as it is.</summary>
    private static void Refine(FragmentSink sink, string id, StartSpec found, bool replace = false)
    {
        // Nodes that are missing or have no start are left untouched.
        if (!sink.Nodes.TryGetValue(id, out var existing) || existing.Start is not { } current)
            return;

        // Replace when asked, when the node is only a host, when a queued handler turns out to be
        // timed, or when an exact schedule arrives for a start of the same kind without one.
        var replaced = replace || current.Kind == StartKind.Host
                       || (current.Kind == StartKind.Queued && found.Kind == StartKind.Trigger)
                       || (current.Kind == found.Kind
                           && current.Schedule?.Form is ScheduleForm.Trigger or ScheduleForm.Unknown
                           && found.Schedule?.Form is ScheduleForm.Interval or ScheduleForm.Cron);
        if (replaced)
            sink.Nodes[id] = existing with { Start = found with { Also = current.Also } };
    }

    /// <summary>Where a trigger discovered inside a member belongs: the member itself when it is
    /// already a piece of work, or else the pieces of work of its type — all of them for a whole-type
    /// trigger, otherwise those started as hosted services.</summary>
    private static IEnumerable<string> WorkOf(FragmentSink sink, string ownerId, bool wholeType)
    {
        // An owner that is already a piece of work takes the trigger alone.
        if (sink.Nodes.ContainsKey(IdFor(ownerId)))
            return [IdFor(ownerId)];

        // The type comes from the owner's container id, or from the owner itself when it is a type
        // node. An owner not yet in the sink yields no targets.
        var typeId = sink.Nodes.TryGetValue(ownerId, out var owner)
            ? owner.ContainerId ?? (owner.IsType ? owner.Id : null)
            : null;
        // With wholeType false, only Process-started work of the type is returned; Host work does
        // not qualify.
        return typeId is null ? []
            : [.. sink.Nodes.Values
                .Where(n => n.Kind == NodeKind.Operation && n.ContainerId == typeId
                            && (wholeType ? true : n.Start?.Kind == StartKind.Process))
                .Select(n => n.Id)];
    }

    /// <summary>
    /// An in-source message type is referenced by id; a library type is kept only as its simple
    /// name.
    /// </summary>
    private static StartSpec Message(ITypeSymbol message) =>
        IsInSource(message)
            ? new StartSpec(StartKind.Message) { MessageTypeId = FragmentSink.IdOf(message) }
            : new StartSpec(StartKind.Message) { MessageText = message.Name };

    /// <summary>
    /// A parameter carries the message when it is that type or a generic with that type as its only
    /// argument; for message Order, both Order and a one-argument wrapper of Order count.
    /// </summary>
    private static bool Carries(ITypeSymbol parameter, ITypeSymbol? message) =>
        message is not null
        && (SymbolEqualityComparer.Default.Equals(parameter, message)
            || parameter is INamedTypeSymbol { TypeArguments: [{ } argument] }
               && SymbolEqualityComparer.Default.Equals(argument, message));

    /// <summary>
    /// Special types such as int and string, arrays and type parameters never count as in source.
    /// </summary>
    private static bool IsInSource(ITypeSymbol type) =>
        type is INamedTypeSymbol { SpecialType: SpecialType.None } named && named.Locations.Any(l => l.IsInSource);

    private static bool Derives(INamedTypeSymbol type, string baseName, string ns)
    {
        // Only base types are checked, never the type itself.
        for (var b = type.BaseType; b is not null; b = b.BaseType)
            if (b.Name == baseName && FragmentSink.InNamespace(b, ns))
                return true;
        return false;
    }

    /// <summary>The most-derived method with this name — an override wins. Only an in-source,
    /// non-abstract body counts: a library declaration has no body here, and falling through
    /// to an inherited library method would mislabel the node.</summary>
    private static IMethodSymbol? Own(INamedTypeSymbol type, string name)
    {
        // The search starts at the type itself and returns the first in-source, non-abstract match
        // going up the base chain.
        for (var t = type; t is not null; t = t.BaseType)
            if (t.GetMembers(name).OfType<IMethodSymbol>().FirstOrDefault(m => !m.IsAbstract && m.Locations.Any(l => l.IsInSource)) is { } method)
                return method;
        return null;
    }

    /// <summary>
    /// Each interface member is mapped to the type's implementation, which must be declared in
    /// source.
    /// </summary>
    private static IMethodSymbol? Implementation(INamedTypeSymbol type, INamedTypeSymbol contract, string name) =>
        contract.GetMembers(name).OfType<IMethodSymbol>()
            .Select(m => type.FindImplementationForInterfaceMember(m) as IMethodSymbol)
            .FirstOrDefault(m => m is not null && m.Locations.Any(l => l.IsInSource));

    /// <summary>
    /// Every implemented interface with this name is tried, and the first one with an in-source
    /// implementation wins.
    /// </summary>
    private static IMethodSymbol? Implementation(INamedTypeSymbol type, string contractName, string name) =>
        type.AllInterfaces.Where(i => i.Name == contractName).Select(i => Implementation(type, i, name))
            .FirstOrDefault(m => m is not null);

    /// <summary>
    /// Only a string in the first constructor argument counts; named arguments are not read.
    /// </summary>
    private static string? FirstString(AttributeData attribute) =>
        attribute.ConstructorArguments.FirstOrDefault() is { Kind: TypedConstantKind.Primitive, Value: string text }
            ? text
            : null;
}
