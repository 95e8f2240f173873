using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using CodeConstellation.Core.Endpoints;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// Ordinary ASP.NET Core security: the AuthorizeAttribute written on a controller or an
/// action, the policies registered at startup, and the checks that apply to every controller.
/// </summary>
internal sealed class AccessDetector : IEdgeDetector
{
    /// <summary>
    /// The whole of a policy authored in place, when nothing in it could be read — a delegate
    /// whose body has been taken apart, or a builder assigned through a variable. The policy
    /// applies, so the answer has to be something other than 'signed in'.
    /// </summary>
    public const string InlineRuleNote =
        "A rule written in place is applied here, and it could not be put into words.";

    public const string ElsewhereNote =
        "A rule built somewhere else in the code is applied here, and it could not be followed.";

    /// <summary>The one case of it no machine can resolve: the policy's name, taken as data.</summary>
    public const string NameNote =
        "A rule is applied here whose name is not written out in the code.";

    private const string Builder = "AuthorizationPolicyBuilder";

    // What applies to an action: the security of the action itself and that of its controller
    // and the controller's base types. With nothing written anywhere there is no declaration.
    public static AccessDeclaration OfAction(IMethodSymbol action, INamedTypeSymbol controller)
    {
        var levels = new List<AccessLevel>();
        Add(levels, FromAttributes(action, AccessSource.Action));
        // Every type up the base chain is read, and each level is tagged with the controller's own
        // name rather than the base type's.
        for (var type = controller; type != null; type = type.BaseType)
            Add(levels, FromAttributes(type, AccessSource.Controller, controller.Name));
        return levels.Count == 0 ? null : new AccessDeclaration(levels);
    }

    // The attributes on a type alone, read as one level.
    public static AccessDeclaration OfType(INamedTypeSymbol type)
    {
        var level = FromAttributes(type, AccessSource.Action);
        return level == null ? null : new AccessDeclaration(new[] { level });
    }


    // A route, read where it was written. The handler given to the Map call is followed to the
    // method it names, and what is read is what that method says about itself.
    // RequireAuthorization or AllowAnonymous chained after the Map call apply to it as well;
    // MapGroup on the way in applies a further level to everything under it.
    public static AccessDeclaration OfRoute(IInvocationOperation map)
    {
        var levels = new List<AccessLevel>();
        var handler = new LevelDraft(AccessSource.Action, null);
        // Calls chained after the Map call are read first, onto the handler's own level, because
        // they apply to that one route only.
        for (var receiver = Wrapper(map); receiver != null; receiver = Wrapper(receiver))
            handler.Read(receiver);
        // Only a parameter named handler or requestDelegate is taken as the handler; a Map
        // overload that names it otherwise leaves the handler's attributes unread.
        var subject = map.Arguments.FirstOrDefault(a => a.Parameter?.Name is "handler" or "requestDelegate")?.Value;
        switch (subject == null ? null : FragmentSink.Unwrap(subject))
        {
            case IAnonymousFunctionOperation inline:
                handler.Read(inline.Symbol);
                break;
            case IMethodReferenceOperation named:
                handler.Read(named.Method);
                break;
        }
        Add(levels, handler.Build());
        LevelDraft group = null;
        // Walking back from the Map call, calls met before a MapGroup belong to that group; each
        // MapGroup closes the level built so far and starts the next one further out.
        for (var receiver = Receiver(map); receiver != null; receiver = Receiver(receiver))
        {
            if (receiver.TargetMethod.Name == "MapGroup")
            {
                var prefix = receiver.Arguments.FirstOrDefault(a => a.Parameter?.Name == "prefix")?.Value.ConstantValue;
                (group ??= new LevelDraft(AccessSource.Controller, null)).Name(prefix is { HasValue: true } v ? v.Value as string : null);
                Add(levels, group.Build());
                group = null;
            }
            else
                (group ??= new LevelDraft(AccessSource.Controller, null)).Read(receiver);
        }
        // Calls left over after the last MapGroup belong to the root the chain started on, such as
        // the application itself.
        Add(levels, group?.Build());
        return levels.Count == 0 ? null : new AccessDeclaration(levels);
    }

    /// <summary>
    /// The call this one invocation is made on, reading back through the variables that
    /// only ever hold one value. A route is often built out before it is closed:
    /// <c>var group = app.MapGroup(...).RequireAuthorization(...); … group.MapGet(...)</c>, and the
    /// Map call is reached through the name rather than written on the end of the chain.
    /// </summary>
    public static IInvocationOperation Receiver(IInvocationOperation invocation)
    {
        var receiver = invocation.Instance
            ?? invocation.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == 0)?.Value;
        return receiver == null ? null : Origin(FragmentSink.Unwrap(receiver)) as IInvocationOperation;
    }

    private static IOperation Origin(IOperation operation)
    {
        // Only four steps of a local's initializer are followed, so a chain of variables longer
        // than that stops at the fourth name.
        for (var depth = 0; depth < 4; depth++)
        {
            if (operation is not ILocalReferenceOperation local) return operation;
            // Declarations are searched from the root of the whole operation tree, since the Map
            // call may sit far from where the variable was set.
            var root = operation;
            while (root.Parent != null) root = root.Parent;
            var declarations = root.DescendantsAndSelf().OfType<IVariableDeclaratorOperation>()
                .Where(d => SymbolEqualityComparer.Default.Equals(d.Symbol, local.Local)).ToList();
            var reassigned = root.DescendantsAndSelf().OfType<ISimpleAssignmentOperation>()
                .Any(a => a.Target is ILocalReferenceOperation l
                    && SymbolEqualityComparer.Default.Equals(l.Local, local.Local));
            // A local declared more than once in the tree, or assigned again anywhere, has no
            // single value, so the name itself is returned unchanged.
            var next = declarations is { Count: 1 } ? declarations[0] : null;
            var value = next?.Initializer?.Value
                ?? (next is IVariableDeclaratorOperation d && d.Parent is IVariableDeclarationOperation decl
                        ? decl.Initializer?.Value : null);
            if (value == null || reassigned) return operation;
            operation = FragmentSink.Unwrap(value);
        }
        return operation;
    }

    // The call made on this one, with nothing written between: an extension call whose first
    // argument it is, or an instance call whose receiver it is.
    private static IInvocationOperation Wrapper(IOperation operation)
    {
        var parent = operation.Parent;
        while (parent is IConversionOperation or IParenthesizedOperation) parent = parent.Parent;
        return parent switch
        {
            IArgumentOperation { Parameter.Ordinal: 0, Parent: IInvocationOperation { TargetMethod.IsExtensionMethod: true } chained } => chained,
            IInvocationOperation outer when outer.Instance != null && FragmentSink.Unwrap(outer.Instance) == operation => outer,
            _ => null
        };
    }

    private static void Add(List<AccessLevel> levels, AccessLevel level)
    {
        if (level != null) levels.Add(level);
    }

    private static AccessLevel FromAttributes(ISymbol symbol, AccessSource source, string groupName = null)
    {
        var draft = new LevelDraft(source, groupName);
        draft.Read(symbol);
        return draft.Build();
    }


    private static bool IsEmptyCollection(IOperation operation)
    {
        return operation is ICollectionExpressionOperation { Elements.Length: 0 }
            || operation is IInvocationOperation { TargetMethod.Name: "Empty" } invocation
               && invocation.Arguments.Length == 0;
    }

    private static List<string> Strings(IOperation value)
    {
        value = FragmentSink.Unwrap(value);
        // The name of a policy or role is almost always a constant.
        if (value.ConstantValue is { HasValue: true } c && c.Value is string one) return new List<string> { one };
        IEnumerable<IOperation> elements = value switch
        {
            IArrayCreationOperation { Initializer: { } initializer } => initializer.ElementValues,
            ICollectionExpressionOperation collection => collection.Elements,
            _ => null
        };
        // Anything else, such as a variable holding an array, returns null and marks the rule
        // unreadable.
        if (elements == null) return null;
        var names = new List<string>();
        foreach (var element in elements)
        {
            if (FragmentSink.Unwrap(element).ConstantValue is { HasValue: true } e
                    && e.Value is string name)
            {
                names.Add(name);
                continue;
            }
            return null;   // one name is not a constant, and the rule cannot be stated
        }
        return names;
    }

    private static List<string> Split(string roles) =>
        (roles ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    // A check the source wrote for itself: a type of its own that derives from
    // AuthorizeAttribute or carries one of the interfaces of an authorization filter. What it
    // requires cannot be read; only its name can.
    private static bool IsOwnCheck(INamedTypeSymbol type)
    {
        // Only types declared in this source count; a referenced library's filter, or one under
        // Microsoft.AspNetCore, is not an own check.
        if (!type.Locations.Any(l => l.IsInSource) || InFramework(type)) return false;
        for (var d = type.BaseType; d != null; d = d.BaseType)
            if (d.Name == "AuthorizeAttribute") return true;
        return type.AllInterfaces.Any(i => i.Name is "IAuthorizationFilter"
            or "IAsyncAuthorizationFilter" or "IAuthorizeData" or "IAuthorizationRequirementData");
    }

    // Whether a type belongs to ASP.NET Core itself.
    private static bool InFramework(INamedTypeSymbol type) =>
        type.ContainingNamespace is { IsGlobalNamespace: false } n
        && n.ToDisplayString().StartsWith("Microsoft.AspNetCore", StringComparison.Ordinal);

    // What a TypeFilterAttribute or ServiceFilterAttribute points at is a type, not an
    // instance, so the check is that type rather than the attribute on the action.
    private static INamedTypeSymbol FilterTypeOf(AttributeData attribute) =>
        attribute.AttributeClass?.Name is "TypeFilterAttribute" or "ServiceFilterAttribute"
            && attribute.ConstructorArguments.FirstOrDefault() is
            { Kind: TypedConstantKind.Type } argument && argument.Value is INamedTypeSymbol filterType
                ? filterType : null;

    private static string OwnCheckNote(string typeName)
    {
        // "RegionCheckAttribute" becomes "RegionCheck"; a type named exactly "Attribute" is kept
        // as is.
        var name = typeName.EndsWith("Attribute", StringComparison.Ordinal) && typeName.Length > 9
            ? typeName[..^9] : typeName;
        var words = PlainLanguage.HasWords(name) ? PlainLanguage.Words(name) : name;
        return $"A check written in this codebase is applied here ({AccessWords.Quote(words)}), and what it requires could not be read.";
    }

    public void VisitOperation(IOperation operation, string ownerId, FragmentSink sink)
    {
        if (operation is ISimpleAssignmentOperation assigned
            && assigned.Target is IPropertyReferenceOperation { Property: { Name: "FallbackPolicy" or "DefaultPolicy" } property }
            && property.ContainingType?.Name == "AuthorizationOptions")
        {
            var value = FragmentSink.Unwrap(assigned.Value);
            // A literal null assigned to the policy clears it, so nothing is recorded.
            if (value.ConstantValue is { HasValue: true, Value: null }) return;
            var level = PolicyLevel(value, assigned.Syntax.GetLocation());
            // Only the first assignment found is kept, by ??=; a later one in the source does not
            // replace it.
            if (property.Name == "FallbackPolicy") sink.Access.Fallback ??= level;
            else sink.Access.Default ??= level;
            return;
        }
        if (operation is not IInvocationOperation invocation) return;
        Invocation(invocation, sink);
    }

    private static void Invocation(IInvocationOperation invocation, FragmentSink sink)
    {
        var method = invocation.TargetMethod.ReducedFrom ?? invocation.TargetMethod;
        var receiver = method.ContainingType?.Name ?? "";
        // The receiver of an extension call written as an instance call is excluded, so args[0] is
        // always the first argument written in the source.
        var args = invocation.Arguments
            .Where(a => !invocation.TargetMethod.IsExtensionMethod || invocation.Instance != null
                || a.Parameter?.Ordinal != 0)
            .Select(a => FragmentSink.Unwrap(a.Value)).ToList();
        var location = invocation.Syntax.GetLocation();
        switch (method.Name)
        {
            case "AddPolicy" when receiver is "AuthorizationOptions" or "AuthorizationBuilder" && args.Count >= 2:
                // A policy whose name is not a constant is not recorded at all.
                if (args[0].ConstantValue is { HasValue: true } name && name.Value is string policy)
                {
                    // AuthorizationBuilder.AddPolicy(name, Action<AuthorizationPolicyBuilder>),
                    // and AuthorizationOptions.AddPolicy(name, ...). Which requirements the
                    // policy names is in the configure step, so that step is followed.
                    var conditions = (FragmentSink.Unwrap(args[1]) as IAnonymousFunctionOperation)
                        is { } anonymous ? Conditions(anonymous.Body) : Conditions(args[1]);
                    // A policy with no readable condition is stored as one Unrecognized condition,
                    // so it is never read as open; a name already seen keeps its first definition.
                    sink.Access.Rules.TryAdd(policy, new RuleDefinition(policy, conditions.Count == 0
                        ? new List<RuleCondition> { new(RuleConditionKind.Unrecognized, "", Array.Empty<string>()) }
                        : conditions)
                    {
                        FilePath = location.SourceTree?.FilePath,
                        Line = location.GetLineSpan().StartLinePosition.Line + 1
                    });
                }
                break;
            case "SetFallbackPolicy" or "AddFallbackPolicy" when receiver == "AuthorizationBuilder" && args.Count > 0:
                // The policy is always the last argument, so overloads with a leading argument
                // read the same way.
                sink.Access.Fallback ??= PolicyLevel(args[^1], location);
                break;
            case "SetDefaultPolicy" or "AddDefaultPolicy" when receiver == "AuthorizationBuilder" && args.Count > 0:
                sink.Access.Default ??= PolicyLevel(args[^1], location);
                break;
            case "RequireAuthorization" or "AllowAnonymous":
                // Written on the result of MapControllers or one of its kin, perhaps reached
                // through a variable, the call applies to every controller.
                for (var group = Receiver(invocation); group != null; group = Receiver(group))
                    if (group.TargetMethod.Name is "MapControllers" or "MapDefaultControllerRoute" or "MapControllerRoute" or "MapAreaControllerRoute")
                    {
                        var draft = new LevelDraft(AccessSource.Global, null);
                        draft.Read(invocation);
                        sink.Access.AllControllers ??= draft.Build();
                        // The first such global level found wins; later calls on controller routes
                        // are ignored.
                        return;
                    }
                break;
            case "Add" when receiver == "FilterCollection":
                // A filter that carries the check, left there, is registered for every
                // controller, so it answers the same question at the same width.
                var filter = args.OfType<IObjectCreationOperation>()
                    .FirstOrDefault(c => c.Type?.Name == "AuthorizeFilter");
                // AddAuthorizeFilter written as a generic type argument is caught here, with no
                // argument to read from.
                var constructed = invocation.TargetMethod.TypeArguments
                    .FirstOrDefault(t => t.Name == "AuthorizeFilter");
                var ownCheck = args.OfType<ITypeOfOperation>()
                        .Select(t => t.TypeOperand)
                        .Concat(invocation.TargetMethod.TypeArguments)
                        .OfType<INamedTypeSymbol>().FirstOrDefault(IsOwnCheck);
                if (filter == null && constructed == null && ownCheck == null) break;
                var level = new AccessLevel(AccessSource.Global)
                {
                    FilePath = location.SourceTree?.FilePath,
                    Line = location.GetLineSpan().StartLinePosition.Line + 1
                };
                // A check of the codebase's own takes priority over any AuthorizeFilter in the
                // same call.
                if (ownCheck != null) level = level with { Unreadable = OwnCheckNote(ownCheck.Name) };
                else if (filter is { Arguments.Length: > 0 } && FragmentSink.Unwrap(filter.Arguments[0].Value)
                        is { } named && named.ConstantValue is not { HasValue: true, Value: string })
                    level = PolicyLevel(named, location);
                // A filter given a name is that policy and nothing else; one built up from
                // requirements is read the way any other requirements are.
                else if (filter is { Arguments.Length: > 0 } && FragmentSink.Unwrap(filter.Arguments[0].Value)
                        is { ConstantValue: { HasValue: true, Value: string filterPolicy } })
                    level = level with { Requirements = new List<AccessRequirement> { new(RequirementKind.NamedPolicy, new List<string> { filterPolicy }) } };
                else level = level with { Requirements = new List<AccessRequirement> { AccessRequirement.SignedIn } };
                sink.Access.AllControllers ??= level;
                break;
        }
    }

    private static AccessLevel PolicyLevel(IOperation value, Location location)
    {
        var level = new AccessLevel(AccessSource.Global)
        {
            FilePath = location.SourceTree?.FilePath,
            Line = location.GetLineSpan().StartLinePosition.Line + 1
        };
        value = FragmentSink.Unwrap(value);
        // A reference to a DefaultPolicy property, such as options.DefaultPolicy, is the
        // framework's default, which requires sign-in.
        if (value is IPropertyReferenceOperation { Property.Name: "DefaultPolicy" })
            return level with { Requirements = new List<AccessRequirement> { AccessRequirement.SignedIn } };
        var body = value is IAnonymousFunctionOperation inline ? inline.Body : value;
        var conditions = Conditions(body);
        // With no builder calls, no builder created and no inline delegate, the policy came from
        // elsewhere, for example a method call or a field.
        if (conditions.Count == 0 && !body.DescendantsAndSelf().OfType<IObjectCreationOperation>()
                .Any(c => c.Type?.Name == Builder) && value is not IAnonymousFunctionOperation)
            return level with { Unreadable = ElsewhereNote };
        var requirements = ToRequirements(conditions);
        return requirements == null
            ? level with { Unreadable = InlineRuleNote }
            : level with { Requirements = requirements.Count == 0 ? new List<AccessRequirement> { AccessRequirement.SignedIn } : requirements };
    }


    // The conditions a body states through AuthorizationPolicyBuilder calls, in the order they
    // are written.
    private static List<RuleCondition> Conditions(IOperation body)
    {
        var conditions = new List<RuleCondition>();
        foreach (var invocation in body.DescendantsAndSelf().OfType<IInvocationOperation>()
            .Where(i => (i.TargetMethod.ReducedFrom ?? i.TargetMethod).ContainingType?.Name == Builder)
            .OrderBy(i => i.Syntax.Span.End))
        {
            var args = invocation.Arguments.Select(a => FragmentSink.Unwrap(a.Value)).ToList();
            switch (invocation.TargetMethod.Name)
            {
                case "RequireAuthenticatedUser":
                    conditions.Add(new RuleCondition(RuleConditionKind.Authenticated, "", Array.Empty<string>()));
                    break;
                case "RequireRole":
                    // If even one role argument is not a constant, the whole condition is
                    // Unrecognized rather than a partial list.
                    conditions.Add(All(args) is { Count: > 0 } roles
                        ? new RuleCondition(RuleConditionKind.RolesAndProvider, "", roles)
                        : new RuleCondition(RuleConditionKind.Unrecognized, "roles", Array.Empty<string>()));
                    break;
                case "RequireClaim" when args.Count > 0 && args[0].ConstantValue is { HasValue: true }
                        && args[0].ConstantValue.Value is string claim:
                    conditions.Add(new RuleCondition(RuleConditionKind.Claim,
                        DetailName(claim), All(args.Skip(1)) ?? new List<string>()));
                    break;
                // A RequireUserName with no readable name falls through to default and is
                // Unrecognized.
                case "RequireUserName" when All(args) is { Count: > 0 } named:
                    conditions.Add(new RuleCondition(RuleConditionKind.Named, "", named));
                    break;
                case "AddRequirements":
                    var kinds = args.SelectMany(a => a.DescendantsAndSelf()).OfType<IObjectCreationOperation>()
                        .Select(c => c.Type?.Name).OfType<string>().Distinct().ToList();
                    // Each distinct requirement type created in the arguments becomes its own
                    // Unrecognized condition named by that type; none found still leaves one.
                    conditions.AddRange(kinds.Count == 0
                        ? new[] { new RuleCondition(RuleConditionKind.Unrecognized, "", Array.Empty<string>()) }
                        : kinds.Select(t => new RuleCondition(RuleConditionKind.Unrecognized, t, Array.Empty<string>())));
                    break;
                // AddAuthenticationSchemes picks the authentication to use — how the user signs
                // in, not what the user may do — and Build and Combine are scaffolding around the
                // conditions above. None of them is a condition, so none is recorded.
                case "AddAuthenticationSchemes":
                case "Build":
                case "Combine":
                    break;
                // Any other builder call, such as RequireAssertion, is a condition that cannot be
                // stated, so it is kept as Unrecognized.
                default:
                    conditions.Add(new RuleCondition(RuleConditionKind.Unrecognized, "", Array.Empty<string>()));
                    break;
            }
        }
        return conditions;
    }

    // A written policy the model can say properly: signing in and named roles, nothing else.
    // Any other condition — a claim, an assertion, an arbitrary requirement — has no proper
    // statement in the model, so the policy is left unread rather than stated badly.
    private static List<AccessRequirement> ToRequirements(List<RuleCondition> conditions)
    {
        var requirements = new List<AccessRequirement>();
        foreach (var condition in conditions)
            switch (condition.Kind)
            {
                // Sign-in alone adds nothing here; an empty result is turned into SignedIn by the
                // caller.
                case RuleConditionKind.Authenticated:
                    break;
                case RuleConditionKind.RolesAndProvider:
                    requirements.Add(new AccessRequirement(RequirementKind.AnyOfRoles, condition.Values));
                    break;
                default:
                    return null;
            }
        return requirements;
    }

    // Every argument that was written has to resolve; one that did not leaves the list half
    // made, and saying the rest of it is wrong as well.
    private static List<string> All(IEnumerable<IOperation> arguments)
    {
        var names = new List<string>();
        foreach (var argument in arguments)
        {
            var read = Strings(argument);
            if (read == null) return null;
            names.AddRange(read);
        }
        return names;
    }

    // The part of a claim's name after the last / or :, which is where claim type URIs put
    // what the value is about.
    private static string DetailName(string written)
    {
        var cut = written.LastIndexOfAny(new[] { '/', ':' });
        return cut < 0 || cut >= written.Length - 1 ? written : written[(cut + 1)..];
    }

    /// <summary>
    /// One level of security as it is read at a site: the attributes set on it, whether
    /// anything can still reach it without signing in, and anything written in the source that
    /// could not be read without running it.
    /// </summary>
    private sealed class LevelDraft
    {
        public LevelDraft(AccessSource source, string groupName)
        {
            _source = source;
            _requirements = new List<AccessRequirement>();
            _groupName = groupName;
        }

        public void Name(string name)
        {
            // The first name given wins, so a name set in the constructor is never replaced.
            if (_groupName == null) _groupName = name;
        }

        public void Read(ISymbol symbol)
        {
            foreach (var attribute in symbol.GetAttributes())
            {
                if (attribute.AttributeClass is not { } written) continue;
                var at = attribute.ApplicationSyntaxReference?.GetSyntax().GetLocation();
                // Attribute names are matched without namespace, apart from AuthorizeAttribute,
                // which must be the framework's own.
                if (written.Name == "AllowAnonymousAttribute")
                {
                    _opens = true;
                    Locate(at);
                }
                else if (written.Name == "AuthorizeAttribute" && InFramework(written))
                {
                    Locate(at);
                    Authorize(attribute);
                }
                else if (IsOwnCheck(written)
                         || FilterTypeOf(attribute) is { } behind && IsOwnCheck(behind))
                {
                    Locate(at);
                    // Only the first unreadable check on a level is noted; later ones leave it as
                    // it is.
                    _unreadable ??= OwnCheckNote((FilterTypeOf(attribute) ?? written).Name);
                }
            }
        }

        // RequireAuthorization and AllowAnonymous chained on a route: AllowAnonymous opens it
        // to anyone, and RequireAuthorization closes it to anyone who does not meet what it names.
        public void Read(IInvocationOperation call)
        {
            switch (call.TargetMethod.Name)
            {
                case "AllowAnonymous":
                    _opens = true;
                    Locate(call.Syntax.GetLocation());
                    break;
                case "RequireAuthorization":
                    Locate(call.Syntax.GetLocation());
                    Required(call);
                    break;
            }
        }

        public AccessLevel Build()
        {
            // A level with nothing written on it is null, so callers can tell a bare site from one
            // that requires sign-in.
            return _opens || _unreadable != null || _requirements.Count > 0
                ? new AccessLevel(_source)
                {
                    Opens = _opens,
                    Requirements = _requirements.ToList(),
                    Unreadable = _unreadable,
                    GroupName = _source == AccessSource.Controller ? _groupName : null,
                    FilePath = _file,
                    Line = _line
                }
                : null;
        }

        private void Locate(Location location)
        {
            // The first located site gives the level its place; later attributes or calls leave
            // it.
            if (_file == null && location != null && location.IsInSource)
            {
                _file = location.SourceTree?.FilePath;
                _line = location.GetLineSpan().StartLinePosition.Line + 1;
            }
        }

        private void Authorize(AttributeData attribute)
        {
            string policy = null, legacyRoles = null;
            // The positional argument of AuthorizeAttribute is the policy; a named Policy argument
            // read later replaces it.
            policy = attribute.ConstructorArguments.FirstOrDefault().Kind == TypedConstantKind.Primitive
                ? attribute.ConstructorArguments.First().Value as string : null;
            foreach (var (name, value) in attribute.NamedArguments)
                switch (name)
                {
                    case "Policy":
                        policy = value.Value as string;
                        break;
                    case "Roles":
                        legacyRoles = value.Value as string;
                        break;
                }
            var before = _requirements.Count;
            var roles = Split(legacyRoles);
            if (roles != null && roles.Count > 0)
                _requirements.Add(new AccessRequirement(RequirementKind.AnyOfRoles, roles));
            if (!string.IsNullOrWhiteSpace(policy))
                _requirements.Add(new AccessRequirement(RequirementKind.NamedPolicy, new[] { policy.Trim() }));
            // An Authorize with neither roles nor a policy requires sign-in alone.
            if (_requirements.Count == before) _requirements.Add(AccessRequirement.SignedIn);
        }

        // RequireAuthorization() with nothing, or with only empty lists, requires sign-in; with
        // policy names it requires those policies, and with a configure delegate whatever that
        // delegate states. What cannot be read is left unread rather than taken as an open answer.
        private void Required(IInvocationOperation call)
        {
            var arguments = call.Arguments
                .Where(a => !call.TargetMethod.IsExtensionMethod || call.Instance != null || a.Parameter?.Ordinal != 0)
                .Select(a => FragmentSink.Unwrap(a.Value)).ToList();
            if (arguments.Count == 0
                || arguments.All(a => a is IArrayCreationOperation { Initializer: null or { ElementValues.Length: 0 } } || IsEmptyCollection(a)))
            {
                _requirements.Add(AccessRequirement.SignedIn);
                return;
            }
            foreach (var argument in arguments)
                if (argument is IAnonymousFunctionOperation inline)
                {
                    var requirements = ToRequirements(Conditions(inline.Body));
                    if (requirements != null)
                        _requirements.AddRange(requirements.Count == 0
                            ? new[] { AccessRequirement.SignedIn } : (IEnumerable<AccessRequirement>)requirements);
                    else _unreadable ??= InlineRuleNote;
                }
                else if (Strings(argument) is { } names)
                    _requirements.AddRange(names.Select(n => new AccessRequirement(RequirementKind.NamedPolicy, new[] { n })));
                else _unreadable ??= argument.Type?.SpecialType == SpecialType.System_String
                        || argument.Type is IArrayTypeSymbol { ElementType.SpecialType: SpecialType.System_String }
                    ? NameNote : ElsewhereNote;   // a name naming a policy is the case no machine resolves
        }

        private readonly AccessSource _source;
        private readonly List<AccessRequirement> _requirements;
        private string _groupName;
        private bool _opens;
        private string _unreadable;
        private string _file;
        private int _line;
    }
}
