using CodeConstellation.Analysis.Detectors;
using CodeConstellation.Core.Endpoints;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis.Outlines;

/// <summary>
/// Reads a member body's operation tree into an <see cref="OutlineStep"/> list — the
/// material of <see cref="MemberOutline"/>. Calls, requests, outside services, branches,
/// loops, returns and throws become steps; the data each step reads is named by the
/// parameters and locals it is rooted at.
/// </summary>
internal sealed class OutlineWalker
{
  /// <summary>Framework types whose methods build a response.</summary>
  private static readonly HashSet<string> ResultHolders = [ "ControllerBase", "Controller", "Results", "TypedResults" ];
  /// <summary>
  /// This caps each value's data references so that a large expression does not flood a step.
  /// </summary>
  private const int MaxRefs = 8;

  private readonly FragmentSink _sink;
  /// <summary>The lambda level being read — its returns are a callback's, not this
  /// member's.</summary>
  private int _nested;

  /// <summary>Locals that stand for the places they were bound to. Keyed by the
  /// local's name (identity within the body).</summary>
  private readonly Dictionary<string, List<(string Root, string Path)>> _aliases = new(StringComparer.Ordinal);

  /// <summary>Names of locals that stand for <i>whether the caller is allowed</i>
  /// — <c>var isAdmin = principal.IsInRole("admin")</c>. A branch taking that name is
  /// marked as asking about the caller. Keyed by the local's name, as above.</summary>
  private readonly HashSet<string> _aboutCaller = new(StringComparer.Ordinal);

  private OutlineWalker(FragmentSink sink) { _sink = sink; }

  /// <summary>A member's declaration form — inputs and returns — without its body.</summary>
  /// <param name="classify">Where a parameter comes from, when the framework says so —
  /// <c>[FromRoute]</c>, <c>[FromServices]</c>, <c>[FromBody]</c>. Absent it is left
  /// unstated.</param>
  public static MemberOutline Signature(IMethodSymbol owner, string ownerId, FragmentSink sink,
    Func<IParameterSymbol, InputSource>? classify = null)
  {
    // Only the signature is read here. The body is walked elsewhere by the private constructor's
    // instances.
    return new(ownerId)
    {
      Inputs = owner.Parameters.Select(p =>
      {
        var type = TypeRefs.Of(p.Type, sink);
        // Required from the declaration, not the attribute: a parameter with a default
        // needs nothing from anyone, and an optional type defaults on its own.
        return new OutlineInput(p.Name, type,
          classify?.Invoke(p) ?? InputSource.Unstated,
          required: !p.HasExplicitDefaultValue && !type.IsOptional);
      }).ToList(),
      Returns = TypeRefs.Of(owner.ReturnType, sink)
    };
  }

  /// <summary>A member's whole outline: its <see cref="Signature"/> and the pruned steps of its bodies.</summary>
  /// <param name="bodies">The body operations; an expression body that yields a value is that value returned.</param>
  /// <param name="withSpan">The bodies are a lambda written in place, whose outline is the only record of its
  /// inputs and returns, so it is kept even with no steps; a declared member's outline is kept only with steps.</param>
  public static MemberOutline? Extract(IReadOnlyList<IOperation> bodies, IMethodSymbol owner, string ownerId,
    FragmentSink sink, Func<IParameterSymbol, InputSource>? classify = null, bool withSpan = false)
  {
    var walker = new OutlineWalker(sink);
    var steps = new List<OutlineStep>();
    foreach (var body in bodies)
      if (body is IBlockOperation || body.Type is null or { SpecialType: SpecialType.System_Void }) walker.Visit(body, steps);
      else walker.Return(body, body, steps);
    steps = Prune(steps);
    return steps.Count == 0 && !withSpan ? null : Signature(owner, ownerId, sink, classify) with { Steps = steps };
  }

  /// <summary>
  /// Whether a step is something the caller could be <i>told</i>, as against plumbing
  /// nothing outside waits on.
  /// </summary>
  public static bool IsTellable(OutlineStep step) => step.Kind switch
  {
    // Work done for the caller, and what it raises, always belongs.
    OutlineStepKind.Call or OutlineStepKind.Ask or OutlineStepKind.Publish or OutlineStepKind.External
      or OutlineStepKind.Throw or OutlineStepKind.BackgroundHandOver => true,
    // A plain or status-code return with nothing to say tells nothing.
    OutlineStepKind.Return => step.Outcome is not (OutcomeKind.Custom or OutcomeKind.Ok) || step.Text is not null,
    OutlineStepKind.Branch => step.Arms.Any(a => a.Steps.Any(IsTellable)),
    OutlineStepKind.Loop => step.Body.Any(IsTellable),
    _ => false
  };

  /// <summary>Whether some arm ends by leaving — a return or a throw — and the branch is a
  /// guard: every arm has a condition, or not every arm leaves.</summary>
  private static bool IsEarlyExit(List<OutlineArm> arms)
  {
    static bool Leaves(OutlineArm arm) =>
      arm.Steps.LastOrDefault()?.Kind is OutlineStepKind.Return or OutlineStepKind.Throw;
    // A branch counts as an early exit when some arm ends in a return or throw, and either every
    // arm is conditioned or some arm falls through. For example, an if with no else whose arm
    // throws qualifies, but an if/else where both arms return does not, because the member ends
    // either way.
    return arms.Any(Leaves) && (arms.All(a => a.Condition is not null) || !arms.All(Leaves));
  }

  private static List<OutlineStep> Prune(List<OutlineStep> steps)
  {
    var kept = new List<OutlineStep>(steps.Count);
    foreach (var step in steps)
      switch (step.Kind)
      {
        case OutlineStepKind.Branch:
          var arms = step.Arms.Select(a => new OutlineArm(a.Condition, Prune(a.Steps.ToList()))).ToList();
          // A branch with nothing tellable is still kept when it is a guard, so that early returns
          // and throws stay visible. The arms are pruned first, so both tests see the pruned
          // steps.
          if (arms.Any(a => a.Steps.Any(IsTellable)) || IsEarlyExit(arms)) kept.Add(step with { Arms = arms });
          break;
        case OutlineStepKind.Loop:
          var body = Prune(step.Body.ToList());
          // A loop is kept only when its body still tells something.
          if (body.Any(IsTellable)) kept.Add(step with { Body = body });
          break;
        default:
          kept.Add(step);
          break;
      }
    return kept;
  }

  // ─── The walk ─────────────────────────────────────────────────────────────

  /// <summary>Reads an expression or statement into zero or more steps, in order. The
  /// operation tree says what a piece of code *is*.</summary>
  private void Visit(IOperation? operation, List<OutlineStep> into)
  {
    switch (operation)
    {
      case null: return;

      // A claimed lambda is skipped entirely, including any calls inside it.
      case IAnonymousFunctionOperation lambda:
        // A lambda the sink has already claimed is not work the outline should fall into.
        if (!_sink.IsClaimed(lambda.Syntax)) VisitNested(lambda.Body, into);
        return;
      case ILocalFunctionOperation local:
        VisitNested(local.Body, into);
        return;
      case IConditionalOperation conditional:
        VisitConditional(conditional, into, asReturn: false);
        return;
      case ICoalesceOperation coalesce:
        Visit(coalesce.Value, into);
        // x ?? fallback: one arm, taken when the value is null.
        var solo = new List<OutlineStep>();
        Visit(coalesce.WhenNull, solo);
        // The fallback branch is added only when the null side produced steps. A plain `x ?? 0`
        // adds nothing beyond what the value itself read.
        if (solo.Count > 0)
        {
          var condition = Conditions.Describe(coalesce.Value);
          var written = coalesce.Value.Syntax.ToString();
          into.Add(new(OutlineStepKind.Branch, LineOf(coalesce))
          {
            Arms = new OutlineArm[] { new(new(condition.Length == 0 ? ConditionKind.Neutral : ConditionKind.Nullness, condition, written), solo) }
          });
        }
        return;
      case ISwitchOperation @switch:
        Visit(@switch.Value, into);
        AddArms(@switch,
          @switch.Cases.Select(c => (CaseCondition(@switch.Value, c.Clauses),
            (IEnumerable<IOperation>)c.Body, false)), into);
        return;
      case ISwitchExpressionOperation switchExpression:
        Visit(switchExpression.Value, into);
        AddArms(switchExpression,
          switchExpression.Arms.Select(a => (ArmCondition(switchExpression.Value, a),
            (IEnumerable<IOperation>)new[] { a.Value }, false)), into);
        return;
      case ITryOperation @try:
        Visit(@try.Body, into);
        // A catch arm's text is the first line of its syntax, so `catch (DbException ex) when
        // (...)` is shown without its block.
        AddArms(@try, @try.Catches.Select(c => (new Condition(ConditionKind.Exception, "", c.Syntax.ToString().Split('\n')[0].Trim()),
          (IEnumerable<IOperation>)new[] { c.Handler }, false)), into);
        Visit(@try.Finally, into);
        return;

      case ILoopOperation loop:
      {
        // The body's steps are bracketed by the loop; everything else around it is read
        // in place.
        var steps = new List<OutlineStep>();
        // Only the loop body is bracketed. The collection, condition and other children are read
        // into the outer list, so a call in `foreach (var x in Load())` stays outside the Loop
        // step.
        foreach (var child in loop.ChildOperations) Visit(child, ReferenceEquals(child, loop.Body) ? steps : into);
        if (steps.Count > 0) into.Add(new(OutlineStepKind.Loop, LineOf(loop))
          { Body = steps, Reads = loop is IForEachLoopOperation forEach ? Refs(forEach.Collection, 0) : [], Result = loop is IForEachLoopOperation ? loop.Locals.FirstOrDefault()?.Name : null });
        return;
      }

      case IReturnOperation @return:
        // A return inside a local function or a callback is theirs, never the member's.
        if (_nested > 0) { Visit(@return.ReturnedValue, into); return; }
        Return(@return, @return.ReturnedValue, into);
        return;

      case IThrowOperation @throw:
      {
        // A throw inside a callback is the callback's; the member's own says the
        // exception's kind and the message it was handed.
        foreach (var child in @throw.ChildOperations) Visit(child, into);
        if (_nested == 0)
        {
          // Only `throw new X(...)` is classified. A rethrow, a bare `throw;` or a thrown variable
          // gives a Failed step with no text.
          var raised = @throw.Exception == null ? null
            : Conditions.Unwrap(@throw.Exception) as IObjectCreationOperation;
          into.Add(new(OutlineStepKind.Throw, LineOf(@throw))
          {
            Outcome = raised?.Type is { } type && Refuses(type) ? OutcomeKind.Forbidden : OutcomeKind.Failed,
            Text = raised is null ? null : LiteralText(raised.Arguments)
          });
        }
        return;
      }

      case IInvocationOperation invocation:
        Invocation(invocation, into);
        return;

      case IObjectCreationOperation creation:
      {
        // Constructing a type declared in the analysed source is a step of its own.
        foreach (var child in creation.ChildOperations) Visit(child, into);
        // Only types declared in the analysed source with an id become Represent steps.
        // Constructing framework or library types only contributes what their arguments do.
        if (creation.Type is INamedTypeSymbol named && named.Locations.Any(l => l.IsInSource)
          && FragmentSink.IdOf(named) is { } id)
          into.Add(new(OutlineStepKind.Represent, LineOf(creation)) { TargetId = id, Reads = ArgumentRefs(creation.Arguments) });
        return;
      }

      case IVariableDeclaratorOperation local:
      {
        // `var entry = dbContext.Entry(order)` says what the local stands for: the
        // judgments — whether it asks about the caller, and what it names — are made
        // once, here, where the local is declared.
        var initializer = local.Initializer?.Value;
        // This runs before the initializer's children are visited, and is keyed by name. A later
        // branch on the local then sees it through _aboutCaller.
        if (initializer is not null && AsksAboutCaller(initializer)) _aboutCaller.Add(local.Symbol.Name);
        var before = into.Count;
        foreach (var child in local.ChildOperations) Visit(child, into);
        // `before` marks the list length before the initializer was read. Name only relabels a
        // step produced by this initializer, never one left by an earlier statement.
        Name(local.Symbol.Name, local.Initializer?.Value, into, before);
        return;
      }

      case ISimpleAssignmentOperation { Target: ILocalReferenceOperation target } assignment:
      {
        var before = into.Count;
        Visit(assignment.Value, into);
        Name(target.Local.Name, assignment.Value, into, before);
        return;
      }

      case IIsPatternOperation isPattern:
      {
        var before = into.Count;
        Visit(isPattern.Value, into);
        var declared = isPattern.Pattern switch
        {
          IDeclarationPatternOperation declaration => declaration.DeclaredSymbol,
          IRecursivePatternOperation recursive => recursive.DeclaredSymbol,
          _ => null
        };
        if (declared is not null)
          Name(declared.Name, isPattern.Value, into, before);
        return;
      }

      default:
        // Anything else: descend and read what the children say.
        foreach (var child in operation.ChildOperations) Visit(child, into);
        return;
    }
  }

  /// <summary>A callback's or local function's body: descended into, but its returns are
  /// not the member's.</summary>
  private void VisitNested(IOperation? body, List<OutlineStep> into) { _nested++; Visit(body, into); _nested--; }

  /// <summary>A branch with a conditioned arm and, when there is an else, an arm with no
  /// condition.</summary>
  private void VisitConditional(IConditionalOperation conditional, List<OutlineStep> into, bool asReturn)
  {
    Visit(conditional.Condition, into);
    var whenTrue = new List<OutlineStep>();
    var whenFalse = new List<OutlineStep>();
    if (asReturn)
    {
      // A returned conditional's arms both *return* — its value, which is often written
      // as another conditional.
      Return(conditional.WhenTrue, conditional.WhenTrue, whenTrue);
      if (conditional.WhenFalse is not null) Return(conditional.WhenFalse, conditional.WhenFalse, whenFalse);
    }
    else
    {
      Visit(conditional.WhenTrue, whenTrue);
      Visit(conditional.WhenFalse, whenFalse); // may be null — the "not" side is silence
    }
    // The conditioned arm is always present, even when empty. The unconditioned arm is added only
    // when an else exists.
    var arms = new List<OutlineArm> { new(Conditions.From(conditional.Condition), whenTrue) };
    if (conditional.WhenFalse is not null) arms.Add(new(null, whenFalse));
    into.Add(new(OutlineStepKind.Branch, LineOf(conditional))
      { Arms = arms, AboutCaller = AsksAboutCaller(conditional.Condition) });
  }

  /// <summary>
  /// Whether a condition asks <i>whether the caller is allowed</i> — a role check, an
  /// authorization service's answer, or a local that holds one. The answer depends on the
  /// principal, not on which resource was asked for.
  /// </summary>
  private bool AsksAboutCaller(IOperation condition)
  {
    static bool Asks(IOperation operation) =>
      operation is IInvocationOperation { TargetMethod.Name: "IsInRole",
        TargetMethod.ContainingType.Name: "ClaimsPrincipal" or "IPrincipal" }
        or IInvocationOperation { TargetMethod.Name: "AuthorizeAsync",
          TargetMethod.ContainingType.Name: "IAuthorizationService" or "AuthorizationServiceExtensions" }
        or IPropertyReferenceOperation { Property.ContainingType.Name: "AuthorizationResult" };
    // Two sources count as a question about the caller: a direct authorization call anywhere in
    // the condition, and a reference to a local recorded as holding one.
    return condition.DescendantsAndSelf().Any(Asks)
      || condition.DescendantsAndSelf().OfType<ILocalReferenceOperation>().Any(l => _aboutCaller.Contains(l.Local.Name));
  }

  /// <summary>A thrown exception that *is* an authorization refusal — the throw form of a
  /// `Forbid`. Named rather than referenced, so the walker stays free of the web stack: the
  /// exception or one of its base types is, by convention, called for it.</summary>
  private static bool Refuses(ITypeSymbol exception)
  {
    // The walk goes up the base types, so a project exception derived from
    // UnauthorizedAccessException is also treated as a refusal.
    for (ITypeSymbol? type = exception; type is not null; type = type.BaseType)
      if (type.Name is "UnauthorizedAccessException" or "SecurityException"
        || type.Name.Contains("Forbidden", StringComparison.Ordinal)
        || type.Name.Contains("AccessDenied", StringComparison.Ordinal)
        || type.Name.Contains("NotAllowed", StringComparison.Ordinal)
        || type.Name.StartsWith("Unauthorized", StringComparison.Ordinal))
        return true;
    return false;
  }

  /// <summary>
  /// A call that hands work on to run apart from the caller: a Hangfire job, or a write to
  /// a channel. Hangfire reaches through its lambda: the interesting call is the one the
  /// job will make later, not the registration itself.
  /// </summary>
  private OutlineStep? HandOver(IInvocationOperation invocation, IMethodSymbol method)
  {
    if (method.ContainingType is not { } declarer) return null;

    // Hangfire is recognised by namespace prefix and method name, so the static and client APIs
    // are treated alike.
    if (declarer.ContainingNamespace?.ToDisplayString().StartsWith("Hangfire", StringComparison.Ordinal) is true
        && method.Name is "Enqueue" or "Schedule" or "ContinueJobWith" or "ContinueWith")
    {
      // The first call in the job's lambda whose declaration is in the analysed source.
      var started = invocation.Arguments.Select(a => FragmentSink.Unwrap(a.Value)).OfType<IAnonymousFunctionOperation>()
        .SelectMany(l => l.Body.DescendantsAndSelf().OfType<IInvocationOperation>())
        .Select(i => i.TargetMethod.ReducedFrom ?? i.TargetMethod)
        .FirstOrDefault(m => m.Locations.Any(l => l.IsInSource));
      // When no call inside the job lambda is declared in source, there is no hand-over and the
      // call is read as an ordinary invocation.
      return started is not null && FragmentSink.IdOf(started) is { } startedId
        ? new(OutlineStepKind.BackgroundHandOver, LineOf(invocation)) { TargetId = BackgroundWorkDetector.IdFor(startedId) }
        : null;
    }

    // A channel write hands its carried thing to whoever reads the channel.
    if (declarer.Name is "ChannelWriter" && method.Name is "WriteAsync" or "TryWrite"
      && invocation.Instance?.Type is INamedTypeSymbol channelType
      && channelType.TypeArguments is [ var carried ] && ThingId(carried) is { } thing)
      return new(OutlineStepKind.BackgroundHandOver, LineOf(invocation)) { Subjects = [ thing ], Reads = ArgumentRefs(invocation.Arguments) };
    return null;
  }

  // ─── Branches: a switch or a switch expression is alternatives, not readings ───

  private void AddArms(IOperation owner, IEnumerable<(Condition? Condition, IEnumerable<IOperation> Body, bool)> cases, List<OutlineStep> into)
  {
    var arms = new List<OutlineArm>();
    foreach (var (condition, body, _) in cases)
    {
      var steps = new List<OutlineStep>();
      foreach (var statement in body) Visit(statement, steps);
      arms.Add(new(condition, steps));
    }
    if (arms.Count > 0) into.Add(new(OutlineStepKind.Branch, LineOf(owner)) { Arms = arms });
  }

  private static Condition? CaseCondition(IOperation value, IReadOnlyList<ICaseClauseOperation> clauses)
  {
    var subject = Conditions.Describe(value);
    // A section with a default clause, or with no clause, becomes an unconditioned arm, the same
    // form as an else.
    if (clauses.Count == 0 || clauses.Any(c => c is IDefaultCaseClauseOperation)) return null;
    var written = string.Join(" ", clauses.Select(c => c.Syntax.ToString()));
    // Only a section of one single-value case whose subject and value can both be described
    // becomes an `==` comparison. Other sections keep all their labels' written text as a neutral
    // condition.
    if (clauses is [ISingleValueCaseClauseOperation single])
      if (subject.Length > 0 && Conditions.Describe(single.Value) is { Length: > 0 } inValue)
        return new(ConditionKind.Literal, subject, written) { Operator = "==", Operand = inValue };
    return new Condition(ConditionKind.Neutral, subject, written);
  }

  private static Condition? ArmCondition(IOperation value, ISwitchExpressionArmOperation arm)
  {
    var subject = Conditions.Describe(value);
    // A discard `_` arm is unconditioned, like a default case.
    if (arm.Pattern is IDiscardPatternOperation) return null;
    var written = arm.Pattern.Syntax.ToString();
    if (arm.Pattern is IConstantPatternOperation { Value: { } compared })
      if (subject.Length > 0 && Conditions.Describe(compared) is { Length: > 0 } inValue)
        return new(ConditionKind.Literal, subject, written) { Operator = "==", Operand = inValue };
    return new Condition(ConditionKind.Neutral, subject, written);
  }

  // ─── Calls, returns, constants, results ───────────────────────────────────

  private void Invocation(IInvocationOperation invocation, List<OutlineStep> into)
  {
    // A hand-over replaces the whole call. Only the receiver is visited, because the job lambda's
    // calls must not show up as the member's own steps.
    if (HandOver(invocation, invocation.TargetMethod.ReducedFrom ?? invocation.TargetMethod) is { } handOver)
    {
      Visit(invocation.Instance, into);
      into.Add(handOver);
      return;
    }

    Visit(invocation.Instance, into);
    foreach (var argument in invocation.Arguments) Visit(argument.Value, into);
    var method = invocation.TargetMethod.ReducedFrom ?? invocation.TargetMethod;
    // Constructors, operators, accessors, delegates' Invoke and similar kinds are skipped after
    // their arguments are read. Only named methods become steps.
    if (method.MethodKind is not (MethodKind.Ordinary or MethodKind.ReducedExtension or MethodKind.ExplicitInterfaceImplementation)) return;

    var line = LineOf(invocation);
    if (FragmentSink.InNamespace(method.ContainingType, "MediatR")
        && method.Name is "Send" or "Publish" or "CreateStream")
    {
      // The request is the argument in the first parameter position; its own type is
      // what is asked or published.
      var request = invocation.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == 0)?.Value;
      // Only a class or struct request type gets a step. An interface- or object-typed argument
      // gives no concrete request to point at.
      if (request is not null && FragmentSink.Unwrap(request).Type is INamedTypeSymbol named
          && named.TypeKind is TypeKind.Class or TypeKind.Struct)
        into.Add(new(method.Name == "Publish" ? OutlineStepKind.Publish : OutlineStepKind.Ask, line)
          { TargetId = FragmentSink.IdOf(named), Reads = Refs(request, 0) });
      return;
    }

    // External calls are detected by declarer — the producing libraries declare their
    // surface.
    if (ExternalSystems.Classify(method) is { } external)
    {
      into.Add(new(OutlineStepKind.External, line) { External = external,
        // What it was asked *with*: the receiver's and the arguments' data.
        Reads = ArgumentRefs(invocation.Arguments, instance: invocation.Instance),
        // What the call was asked *about*, and the thing its result is.
        Subjects = Subjects(invocation), Yields = ThingId(invocation.Type) });
      return;
    }

    // Everything else needs a place to point at. A call whose declaration is in the
    // analysed scope is a step; a call into binaries has no place to say, and is not
    // a step.
    if (method.Locations.Any(l => l.IsInSource) && FragmentSink.IdOf(method) is { } id)
      into.Add(new(OutlineStepKind.Call, line) { TargetId = id,
        Reads = ArgumentRefs(invocation.Arguments, instance: invocation.Instance),
        // what the call was asked *about*, and what it read — the fetch's own words
        Subjects = Subjects(invocation), Yields = ThingId(invocation.Type) });
  }

  /// <summary>What a call is *about*: the things named by the receiver's type arguments,
  /// the method's type arguments and the arguments' types — <c>SetAsync&lt;Todo&gt;(todo)</c>
  /// is about a Todo. An extension's receiver counts by its type arguments.</summary>
  private List<string> Subjects(IInvocationOperation invocation)
  {
    var found = new List<string>();
    var add = (ITypeSymbol? type) =>
    {
      // The list keeps first-seen order without repeats.
      if (ThingId(type) is { } id && !found.Contains(id)) found.Add(id);
    };

    // The receiver's own type arguments.
    if (invocation.Instance?.Type is INamedTypeSymbol receiverType)
      foreach (var argument in receiverType.TypeArguments) add(argument);

    // The call's own type arguments.
    foreach (var argument in invocation.TargetMethod.TypeArguments) add(argument);

    var extensionSource = invocation.Instance is null && invocation.TargetMethod.IsExtensionMethod;
    foreach (var argument in invocation.Arguments)
    {
      var type = FragmentSink.Unwrap(argument.Value).Type;
      // The argument in an extension's own `this` position is the receiver the method is
      // written on: what the call is *about* is its type arguments, not the receiver itself.
      if (extensionSource && argument.Parameter?.Ordinal == 0)
        foreach (var inner in (type as INamedTypeSymbol)?.TypeArguments ?? [])
          add(inner);
      else
        add(type);
    }
    return found;
  }

  /// <summary>A thing's id when the type's declaration is a model in the analysed scope —
  /// otherwise no id.</summary>
  private string? ThingId(ITypeSymbol? type) =>
    type is null or ITypeParameterSymbol
      ? null
      : TypeRefs.Of(type, _sink) is { Kind: DataKind.Model, TypeId: { } id } ? id : null;

  /// <summary>Shared host of return statements and value-bodied members: the member's
  /// exit strategy, classified by what the framework vocabulary says the call built.</summary>
  private void Return(IOperation site, IOperation? value, List<OutlineStep> into)
  {
    // A bare `return;` is an Ok outcome with no data.
    if (value is null) { into.Add(new(OutlineStepKind.Return, LineOf(site)) { Outcome = OutcomeKind.Ok }); return; }
    var subject = Conditions.Unwrap(value);
    // A returned `a ? x : y` becomes a branch whose arms each return. Nested conditionals recurse
    // through Return, so `a ? x : b ? y : z` yields nested branches.
    if (subject is IConditionalOperation nested) { VisitConditional(nested, into, asReturn: true); return; }

    if (subject is ISwitchExpressionOperation switchExpression)
    {
      Visit(switchExpression.Value, into);
      var arms = new List<OutlineArm>();
      foreach (var arm in switchExpression.Arms)
      {
        var steps = new List<OutlineStep>();
        Return(arm.Value, arm.Value, steps);
        arms.Add(new(ArmCondition(switchExpression.Value, arm), steps));
      }
      into.Add(new(OutlineStepKind.Branch, LineOf(site)) { Arms = arms, AboutCaller = AsksAboutCaller(switchExpression.Value) });
      return;
    }

    // Results.NotFound(), TypedResults.Ok(value), Problem(...): the outcome, its message
    // and the data handed to it.
    if (subject is IInvocationOperation framework && OutcomeOf(framework) is { } outcome)
    {
      Visit(framework.Instance, into);
      foreach (var argument in framework.Arguments) Visit(argument.Value, into);
      into.Add(new(OutlineStepKind.Return, LineOf(site))
      {
        Outcome = outcome,
        Text = LiteralText(framework.Arguments),
        Reads = ArgumentRefs(framework.Arguments)
      });
      return;
    }

    // A value that is not a recognised result call is still read for its steps, then returned as
    // Ok with the roots it reads.
    Visit(value, into); // decided where it was built, if anywhere
    into.Add(new(OutlineStepKind.Return, LineOf(site)) { Outcome = OutcomeKind.Ok, Reads = Refs(value, 0) });
  }

  /// <summary>A call whose result *is* an outcome decision — a result-holder type from the
  /// framework's own API (<see cref="ResultHolders"/>), or a static factory on a type the
  /// project builds its results from. Returns <c>null</c> otherwise.</summary>
  private static OutcomeKind? OutcomeOf(IInvocationOperation invocation)
  {
    var method = invocation.TargetMethod;
    if (method.ContainingType is not { } container) return null;
    // Both the container's name and its namespace must match, so a type of the project's own that
    // happens to be named `Results` is not mistaken for the framework's. Any method name not
    // listed, such as Ok, Created or NoContent, counts as Ok.
    if (ResultHolders.Contains(container.Name)
        && container.ContainingNamespace?.ToDisplayString().StartsWith("Microsoft.AspNetCore", StringComparison.Ordinal) is true)
      return method.Name switch
      {
        "NotFound" => OutcomeKind.Missing,
        "Conflict" or "BadRequest" or "UnprocessableEntity" or "ValidationProblem" => OutcomeKind.Invalid,
        "Unauthorized" or "Forbid" or "Challenge" => OutcomeKind.Forbidden,
        "InternalServerError" or "Problem" => OutcomeKind.Failed,
        "StatusCode" => OutcomeKind.Custom, // the explicit fallback kind
        _ => OutcomeKind.Ok
      };

    // The second vocabulary covers static factories on a type declared in the source that return
    // that same type, such as `Result.NotFound()`. OriginalDefinition lets `Result<T>.Ok(...)`
    // match its generic container. Names outside the list give null, so the return falls through
    // to a plain Ok.
    if (method.IsStatic && container.Locations.Any(l => l.IsInSource)
        && SymbolEqualityComparer.Default.Equals(method.ReturnType.OriginalDefinition, container.OriginalDefinition))
      return method.Name switch
      {
        "Ok" or "Success" or "Succeed" or "Succeeded" => OutcomeKind.Ok,
        "Failure" or "Invalid" or "Fail" or "Failed" or "Error" => OutcomeKind.Invalid,
        "NotFound" => OutcomeKind.Missing,
        "Forbidden" or "Unauthorized" => OutcomeKind.Forbidden,
        _ => null
      };
    return null;
  }

  /// <summary>
  /// The first non-empty string constant among the arguments is taken as the message. Non-constant
  /// and empty strings are skipped.
  /// </summary>
  private static string? LiteralText(IEnumerable<IArgumentOperation> arguments) =>
    arguments.Select(a => a.Value.ConstantValue).Where(c => c.HasValue && c.Value is string { Length: > 0 })
      .Select(c => (string)c.Value!).FirstOrDefault();

  /// <summary>A value bound to a local: the step that produced it takes the local's name;
  /// otherwise the places the value reads are remembered as what the local stands for.</summary>
  private void Name(string name, IOperation? value, List<OutlineStep> into, int before)
  {
    if (value is null) return;
    // `await db.Cars.FindAsync(id)` names its result too: the step that produced the
    // value is named by the local.
    if (into.Count > before
      && Conditions.Unwrap(value) is IInvocationOperation or IObjectCreationOperation
      && into[^1] is { Kind: OutlineStepKind.Call or OutlineStepKind.Ask or OutlineStepKind.External or OutlineStepKind.Represent } last)
    {
      into[^1] = last with { Result = name };
      // Once the local names a step, any earlier alias for the same name is dropped. Later uses
      // then resolve to the local itself rather than to the places it was previously bound to.
      _aliases.Remove(name); // the value is a step now — its variable is named, not reasoned about
      return;
    }
    // A value that reads places — `overlay.Cars` — carries their identity: remembered as
    // what the name stands for, and spoken wherever the name is used.
    var places = new List<(string Root, string Path)>();
    Collect(value, places);
    // A value that reads no place ends the name's earlier alias.
    if (places.Count > 0) _aliases[name] = places;
    else _aliases.Remove(name);
  }

  /// <summary>Data a step weighed: the receiver's and each argument's roots and paths,
  /// resolved through <see cref="_aliases"/>.</summary>
  private List<DataRef> ArgumentRefs(IEnumerable<IArgumentOperation> arguments, IOperation? instance = null)
  {
    // The receiver's places are the step's data too, at position -1.
    var found = instance is null ? [] : Refs(instance, -1);
    var position = 0;
    foreach (var argument in arguments)
    {
      // The parameter ordinal is preferred, so named or reordered arguments keep their declared
      // position. The running count is used only when the ordinal is unknown.
      found.AddRange(Refs(argument.Value, argument.Parameter?.Ordinal ?? position));
      position++;
    }
    return found;
  }

  /// <summary>The distinct roots a value reads, at most <see cref="MaxRefs"/>, each carrying
  /// its argument position.</summary>
  private List<DataRef> Refs(IOperation value, int arg)
  {
    var found = new List<(string Root, string Path)>();
    Collect(value, found);
    // Duplicates are removed before the cap, so the limit of MaxRefs counts distinct (root, path)
    // pairs in first-seen order.
    return found.Distinct().Take(MaxRefs).Select(f => new DataRef(f.Root, f.Path, arg)).ToList();
  }

  /// <summary>Parameters, locals (through what they stand for) and property paths rooted
  /// at either; a callback is not read.</summary>
  private void Collect(IOperation? operation, List<(string Root, string Path)> found)
  {
    switch (operation)
    {
      // Lambda bodies are never collected, so a predicate's parameters are not reported as the
      // step's data.
      case null or IAnonymousFunctionOperation: return; // a callback is not the instance's data
      case IParameterReferenceOperation parameter:
        // The root itself is data wherever it appears.
        found.Add((parameter.Parameter.Name, ""));
        return;
      case ILocalReferenceOperation local:
        AddRoot(local.Local.Name, "", found);
        return;
      case IPropertyReferenceOperation property when TryPath(property, out var root, out var path):
        AddRoot(root, path, found);
        return;
    }
    foreach (var child in operation.ChildOperations) Collect(child, found);
  }

  /// <summary>A local stands for the places it was bound to; any other root stands for
  /// itself.</summary>
  private void AddRoot(string root, string path, List<(string Root, string Path)> found)
  {
    // An aliased local contributes the places it was bound to in its own place. The path read off
    // the local is not appended to them.
    if (_aliases.TryGetValue(root, out var places)) found.AddRange(places);
    else found.Add((root, path));
  }

  /// <summary>A property chain rooted at a parameter or local: the root's name and the
  /// dotted path of the members on it.</summary>
  private static bool TryPath(IPropertyReferenceOperation property, out string root, out string path)
  {
    var members = new List<string>();
    IOperation? instance = property;
    while (instance is IPropertyReferenceOperation step)
    {
      members.Add(step.Property.Name);
      instance = step.Instance;
    }
    // A chain that bottoms out at a field, `this`, a call or a static member has no root, and
    // TryPath reports false. Collect then descends into the children instead.
    root = instance switch { IParameterReferenceOperation p => p.Parameter.Name, ILocalReferenceOperation l => l.Local.Name, _ => "" };
    members.Reverse();
    path = string.Join('.', members);
    return root != "";
  }

  /// <summary>
  /// Roslyn line numbers are zero-based, so one is added to give the line as an editor shows it.
  /// </summary>
  private static int LineOf(IOperation operation) => operation.Syntax.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
}
