using System.Collections.Immutable;
using System.Text.RegularExpressions;
using CodeConstellation.Analysis.Outlines;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// Endpoints, a boundary-shaped leaf each, and the <c>REST</c> edge that leads to the code they name. Web pages are endpoints too. A chained
/// <c>Summary</c> on the route becomes the leaf's own; otherwise it is the function's <c>/// &lt;summary&gt;</c>.
/// </summary>
internal sealed partial class EndpointDetector : IEdgeDetector
{
    /// <summary>Parameter types the framework supplies itself rather than reading them from the request.</summary>
    private static readonly HashSet<string> FrameworkParameters = new(StringComparer.Ordinal)
    {
        "CancellationToken", "HttpContext", "HttpRequest", "HttpResponse", "ClaimsPrincipal", "IFormCollection",
    };

    /// <summary>A record or class name ending in one of these is a body even when it has no settable properties.</summary>
    private static readonly string[] BodySuffixes = ["Command", "Query", "Request", "Dto", "Model", "Input"];

    public void VisitType(INamedTypeSymbol type, string typeId, FragmentSink sink)
    {
        ImmutableArray<AttributeData> attributes = type.GetAttributes();

        foreach (AttributeData attribute in attributes.Where(a => a.AttributeClass?.Name == "RouteAttribute"
            && FragmentSink.InNamespace(a.AttributeClass, "Microsoft.AspNetCore.Components")))
        {
            string? pattern = FirstString(attribute);
            // A page's id is built from its route pattern, so two components declaring the same
            // pattern share one leaf.
            if (pattern is not null) { AddEndpoint(sink, "E:PAGE " + pattern, "PAGE", pattern, type, typeId); sink.Nodes["E:PAGE " + pattern] = sink.Nodes["E:PAGE " + pattern] with { Access = AccessDetector.OfType(type) }; }
        }

        if (type.TypeKind != TypeKind.Class || !IsController(type, attributes)) { return; }
        string? controllerTemplate = type.GetAttributes().Where(a => a.AttributeClass?.Name == "RouteAttribute"
            && FragmentSink.InNamespace(a.AttributeClass, "Microsoft.AspNetCore.Mvc")).Select(FirstString).FirstOrDefault();
        foreach (IMethodSymbol method in type.GetMembers().OfType<IMethodSymbol>().Where(m => m is { MethodKind: MethodKind.Ordinary, DeclaredAccessibility: Accessibility.Public, IsStatic: false }))
        {
            foreach (AttributeData attribute in method.GetAttributes())
            {
                Match verb = HttpAttribute().Match(attribute.AttributeClass?.Name ?? "");
                string? target = FragmentSink.IdOf(method);
                if (verb.Success && target is not null)
                {
                    // The controller prefix is joined first, then the tokens are filled in: an
                    // OrdersController with "api/[controller]" gives "/api/Orders".
                    string route = Combine(controllerTemplate, FirstString(attribute))
                        .Replace("[controller]", ControllerSuffix().Replace(type.Name, ""), StringComparison.OrdinalIgnoreCase)
                        .Replace("[action]", method.Name, StringComparison.OrdinalIgnoreCase);
                    // The id follows the method, so a method with several verb attributes keeps
                    // one id across them.
                    string id = "E:" + target;
                    AddEndpoint(sink, id, verb.Groups[1].Value.ToUpperInvariant(), route, method, target);
                    sink.Nodes[id] = sink.Nodes[id] with { Access = AccessDetector.OfAction(method, type), Summary = AttributeText(method, "EndpointSummaryAttribute") ?? ProjectFragmentBuilder.SummaryOf(method) };
                    sink.Outlines.TryAdd(id, OutlineWalker.Signature(method, id, sink, parameter => SourceOf(parameter, route)));
                }
            }
        }
    }

    /// <summary>An HTTP verb in the fluent form, with its route template carried onto the leaf the way the MVC path does.</summary>
    public void VisitOperation(IOperation operation, string ownerId, FragmentSink sink)
    {
        if (operation is not IInvocationOperation invocation) { return; }
        Match verb = MapMethod().Match(invocation.TargetMethod.Name);
        if (!verb.Success || invocation.TargetMethod.ContainingType?.Name != "EndpointRouteBuilderExtensions") { return; }
        // Only a constant pattern can be routed, so a computed route adds no leaf.
        if (invocation.Arguments.FirstOrDefault(a => a.Parameter?.Name == "pattern")?.Value.ConstantValue is not { HasValue: true, Value: string pattern }) { return; }
        string route = Combine(GroupPrefix(invocation), pattern, grouped: true);
        // The id is verb plus full route, so two identical mappings share one leaf.
        string id = "E:" + verb.Groups[1].Value.ToUpperInvariant() + " " + route;
        Location site = invocation.Syntax.GetLocation();
        // A summary chained onto the verb is the leaf's own; a handler's XML summary is the fallback.
        string? oneLiner = Chained(invocation);
        sink.AddNode(new GraphNode(id, NodeKind.Endpoint, id[2..], "", sink.ProjectName, "", site.SourceTree?.FilePath, site.GetLineSpan().StartLinePosition.Line + 1)
            { HttpVerb = verb.Groups[1].Value.ToUpperInvariant(), Route = route, Access = AccessDetector.OfRoute(invocation), Summary = oneLiner, IsTest = sink.IsTest });
        IOperation? handler = invocation.Arguments.FirstOrDefault(a => a.Parameter?.Name is "handler" or "requestDelegate")?.Value;
        switch (handler is null ? null : FragmentSink.Unwrap(handler))
        {
            case IAnonymousFunctionOperation anonymous:
                // A lambda is walked in place, with its source span. The claim is what stops the general branch walking the same lambda a second time.
                sink.Claim(anonymous.Syntax, id);
                MemberOutline? outline = OutlineWalker.Extract([anonymous.Body], anonymous.Symbol, id, sink, parameter => SourceOf(parameter, route), withSpan: true);
                if (outline is not null) { sink.Outlines.TryAdd(id, outline); }
                break;
            case IMethodReferenceOperation { Method: { } method } reference:
                // A handler named by reference calls it, and the leaf reads ahead to that method. With nothing chained, the handler's
                // XML summary is the fallback, so the tree still shows what the handler does.
                sink.AddEdge(id, FragmentSink.IdOf(method)!, EdgeKind.Rest);
                sink.Outlines.TryAdd(id, OutlineWalker.Signature(method, id, sink, parameter => SourceOf(parameter, route)));
                if (oneLiner is null && ProjectFragmentBuilder.SummaryOf(method) is { } onHandler) { sink.Nodes[id] = sink.Nodes[id] with { Summary = onHandler }; }
                break;
        }
    }

    /// <summary>
    /// The one-liner chained onto a verb, found on whatever the verb returns: an XML comment cannot be attached to an expression, so this
    /// is the only place a leaf can say what it does up front. Both spellings are read, and <c>Summary</c> wins when both are written.
    /// </summary>
    private static string? Chained(IInvocationOperation map)
    {
        string? summary = null, description = null;
        // Walks outward from the verb through each call that wraps it, so a summary chained
        // anywhere after the verb is found.
        for (IOperation? step = map; Wrapper(step) is { } call; step = call)
        {
            switch (call.TargetMethod.Name)
            {
                // The first WithSummary found nearest the verb is kept; later ones do not
                // overwrite it.
                case "WithSummary": summary ??= ConstantText(call); break;
                case "WithDescription" when description is null: description = ConstantText(call); break;
            }
        }
        return summary ?? description;
    }

    /// <summary>The invocation the verb is an argument of or the receiver of, reading through any chained conversions or parentheses first.</summary>
    private static IInvocationOperation? Wrapper(IOperation operation)
    {
        IOperation? parent = operation.Parent;
        while (parent is IConversionOperation or IParenthesizedOperation) { parent = parent.Parent; }
        // An extension call takes the verb as its first argument; an instance call must have the
        // verb itself, once unwrapped, as its receiver, so a verb passed as any other argument is
        // not a wrapper.
        return parent is IArgumentOperation { Parameter.Ordinal: 0, Parent: IInvocationOperation { TargetMethod.IsExtensionMethod: true } extension }
            ? extension
            : parent is IInvocationOperation call && call.Instance is { } instance && ReferenceEquals(FragmentSink.Unwrap(instance), operation) ? call : null;
    }

    /// <summary>
    /// Only a non-empty string constant counts, so an empty or computed summary leaves the fallback
    /// in place.
    /// </summary>
    private static string? ConstantText(IInvocationOperation invocation) =>
        invocation.Arguments.Select(a => a.Value.ConstantValue).Where(c => c is { HasValue: true, Value: string { Length: > 0 } }).Select(c => (string)c.Value!).FirstOrDefault();

    /// <summary>A string-argument attribute sitting next to the verb attribute, such as <c>[EndpointSummary]</c>.</summary>
    private static string? AttributeText(ISymbol symbol, string attributeName) =>
        symbol.GetAttributes().Where(a => a.AttributeClass?.Name == attributeName).Select(FirstString).FirstOrDefault(s => !string.IsNullOrEmpty(s));

    /// <summary>Where one input comes from: an attribute decides, a route placeholder is route, and the rest follows the parameter type's shape.</summary>
    private static InputSource SourceOf(IParameterSymbol parameter, string? route)
    {
        // An explicit binding attribute wins over every inferred rule, and the first recognised
        // one on the parameter decides.
        foreach (AttributeData attribute in parameter.GetAttributes())
        {
            switch (attribute.AttributeClass?.Name)
            {
                case "FromRouteAttribute": return InputSource.Route;
                case "FromQueryAttribute": return InputSource.Query;
                case "FromBodyAttribute": return InputSource.Body;
                case "FromHeaderAttribute": return InputSource.Header;
                case "FromFormAttribute": return InputSource.Form;
                case "FromServicesAttribute":
                case "FromKeyedServicesAttribute": return InputSource.Services;
            }
        }

        ITypeSymbol type = parameter.Type;
        // Framework-supplied types are checked before the route match, so a parameter named like a
        // placeholder but typed HttpContext still counts as services.
        if (FrameworkParameters.Contains(type.Name)) { return InputSource.Services; }
        // A parameter counts as a route value when its name follows "{", "{*" or "{**" in the
        // template and is closed by "}" or followed by ":", "?" or "="; so "id" matches "{id:int}"
        // and "{id?}" but not "{identity}".
        if (route is not null && Regex.IsMatch(route, @"\{\*{0,2}" + Regex.Escape(parameter.Name) + @"[:?}=]", RegexOptions.IgnoreCase)) { return InputSource.Route; }
        if (type.Name == "IFormFile") { return InputSource.Form; }

        // Types not declared in the analysed source, and built-in or non-class, non-struct types,
        // never count as a body; only interfaces and plain classes become services, everything
        // else becomes query.
        if (type is not INamedTypeSymbol { TypeKind: TypeKind.Class or TypeKind.Struct, SpecialType: SpecialType.None } named
            || !named.Locations.Any(l => l.IsInSource))
        {
            return type.TypeKind == TypeKind.Interface || type is { TypeKind: TypeKind.Class, SpecialType: SpecialType.None } ? InputSource.Services : InputSource.Query;
        }

        // A source-declared class or struct is a body when it is a record, carries a body-like
        // name suffix, or has a public settable property; otherwise it is taken as an injected
        // service.
        return named.IsRecord || BodySuffixes.Any(s => named.Name.EndsWith(s, StringComparison.Ordinal))
            || named.GetMembers().OfType<IPropertySymbol>().Any(p => p is { DeclaredAccessibility: Accessibility.Public, SetMethod: not null }) ? InputSource.Body : InputSource.Services;
    }

    private static void AddEndpoint(FragmentSink sink, string id, string verb, string route, ISymbol target, string targetId)
    {
        // A target with no location in source gets line 0 and no file path.
        Location? site = target.Locations.FirstOrDefault(l => l.IsInSource);
        sink.AddNode(new GraphNode(id, NodeKind.Endpoint, verb + " " + route, "", sink.ProjectName,
            "", site?.SourceTree?.FilePath, site is null ? 0 : site.GetLineSpan().StartLinePosition.Line + 1) { HttpVerb = verb, Route = route, IsTest = sink.IsTest });
        sink.AddEdge(id, targetId, EdgeKind.Rest);
    }

    private static bool IsController(INamedTypeSymbol type, IEnumerable<AttributeData> attributes)
    {
        if (attributes.Any(a => a.AttributeClass?.Name is "ApiControllerAttribute" or "ControllerAttribute")) { return true; }
        for (INamedTypeSymbol? ancestor = type.BaseType; ancestor is not null; ancestor = ancestor.BaseType)
        {
            // Matches by name alone at any depth of the base chain, without checking the
            // namespace.
            if (ancestor.Name is "ControllerBase" or "Controller") { return true; }
        }

        return false;
    }

    /// <summary>A route group's prefix down the chain of <c>MapGroup(...)</c> receivers, recorded on the leaf the way the attribute path does.</summary>
    private static string? GroupPrefix(IInvocationOperation map)
    {
        if (AccessDetector.Receiver(map) is not { } receiver) { return null; }
        // Calls on the way that are not MapGroup are skipped, and the walk goes on to their
        // receiver.
        if (receiver.TargetMethod.Name != "MapGroup") { return GroupPrefix(receiver); }
        // The outer group's prefix comes first, so nested groups "/api" then "/v1" give "/api/v1";
        // a group whose prefix is not a constant adds nothing.
        return receiver.Arguments.FirstOrDefault(a => a.Parameter?.Name == "prefix")?.Value.ConstantValue is { HasValue: true, Value: string prefix }
            ? Combine(GroupPrefix(receiver), prefix, grouped: true)
            : GroupPrefix(receiver);
    }

    private static string? FirstString(AttributeData attribute) =>
        attribute.ConstructorArguments.FirstOrDefault() is { Kind: TypedConstantKind.Primitive, Value: string constant } ? constant : null;

    /// <summary>Joins a controller prefix with a method template, with a template starting on <c>/</c> (or <c>~/</c>) treated as an override; a route group's prefix is always joined.</summary>
    private static string Combine(string? prefix, string? template, bool grouped = false)
    {
        // A template starting with / or ~/ drops the controller prefix, so "api/orders" or
        // "/api/orders" with "/health" gives "/health"; a group's prefix is kept.
        if (!grouped && template is not null && (template.StartsWith('/') || template.StartsWith("~/", StringComparison.Ordinal))) { prefix = null; }
        // Empty pieces and slashes at either end are dropped before joining, so "api/" with "{id}"
        // gives "/api/{id}" and two nulls give "/".
        IEnumerable<string> parts = new[] { prefix, template }.Where(p => !string.IsNullOrEmpty(p)).Select(p => p!.TrimStart('~').Trim('/')).Where(p => p.Length > 0);
        return "/" + string.Join('/', parts);
    }

    [GeneratedRegex("^Http(Get|Post|Put|Delete|Patch|Head|Options)Attribute$")] private static partial Regex HttpAttribute();
    [GeneratedRegex("^Map(Get|Post|Put|Delete|Patch)$")] private static partial Regex MapMethod();
    [GeneratedRegex("Controller$")] private static partial Regex ControllerSuffix();
}
