using System.Collections.Immutable;
using System.Xml;
using System.Xml.Linq;
using CodeConstellation.Analysis.Detectors;
using CodeConstellation.Analysis.Outlines;
using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using CodeConstellation.Core.Views;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis;

/// <summary>
/// The relationship half of the analysis: a <see cref="ProjectFragment"/> built from the project's compilation.
/// Structure is one declaration walk; what the bodies say comes from their operations, answered by the
/// <see cref="IEdgeDetector"/>s in a single walk over each body.
/// </summary>
sealed partial class ProjectFragmentBuilder
{
    static readonly SymbolDisplayFormat NameFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypes,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters);

    static readonly SymbolDisplayFormat MemberNameFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameOnly,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        memberOptions: SymbolDisplayMemberOptions.IncludeParameters,
        parameterOptions: SymbolDisplayParameterOptions.IncludeType,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes);

    static readonly SymbolDisplayFormat MemberSignatureFormat = new(
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameOnly,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        memberOptions:
            SymbolDisplayMemberOptions.IncludeParameters |
            SymbolDisplayMemberOptions.IncludeType |
            SymbolDisplayMemberOptions.IncludeModifiers |
            SymbolDisplayMemberOptions.IncludeAccessibility |
            SymbolDisplayMemberOptions.IncludeRef,
        parameterOptions:
            SymbolDisplayParameterOptions.IncludeName |
            SymbolDisplayParameterOptions.IncludeParamsRefOut |
            SymbolDisplayParameterOptions.IncludeType |
            SymbolDisplayParameterOptions.IncludeDefaultValue,
        propertyStyle: SymbolDisplayPropertyStyle.ShowReadWriteDescriptor,
        miscellaneousOptions:
            SymbolDisplayMiscellaneousOptions.UseSpecialTypes |
            SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);

    static readonly string[] TestFrameworkPackages =
        ["xunit", "xunit.v3", "nunit", "MSTest.TestFramework", "MSTest", "Microsoft.NET.Test.Sdk", "TUnit"];

    static readonly string[] GeneratedSuffixes = [".g.cs", ".g.i.cs", ".designer.cs", ".generated.cs"];

    /// <summary>
    /// Framework and build attributes which carry no shaping meaning of their own. Their presence
    /// declares nothing about how a type is entered or trimmed, so a type carrying only these stays
    /// what its shape makes it. Anything not listed here is treated as shaping.
    /// </summary>
    static readonly HashSet<string> PassiveAttributes = new(StringComparer.Ordinal)
    {
        "ObsoleteAttribute", "FlagsAttribute", "SerializableAttribute",
        "DebuggerDisplayAttribute", "DebuggerStepThroughAttribute", "DebuggerBrowsableAttribute", "EditorBrowsableAttribute",
        "MethodImplAttribute", "StructLayoutAttribute", "SuppressMessageAttribute", "ExcludeFromCodeCoverageAttribute",
        "ConditionalAttribute", "GeneratedRegexAttribute", "GeneratedCodeAttribute", "CompilerGeneratedAttribute",
    };

    readonly Compilation _compilation;
    readonly CancellationToken _cancellationToken;
    readonly Dictionary<SyntaxTree, SemanticModel> _models = [];
    readonly FragmentSink _sink;

    IMethodSymbol? _entryPoint;

    ProjectFragmentBuilder(Compilation compilation, FragmentSink sink, CancellationToken cancellationToken) =>
        (_compilation, _sink, _cancellationToken) = (compilation, sink, cancellationToken);

    public static ProjectFragment Build(
        Compilation? compilation, ProjectMetadata project, CancellationToken cancellationToken = default)
    {
        var packages = project.Packages ?? Array.Empty<PackageReference>();
        // A project counts as test code by its name or by referencing any known test framework
        // package, matched case-insensitively.
        var isTest = LayerClassifier.LooksLikeTestProject(project.Name) ||
                     packages.Any(p => Array.Exists(TestFrameworkPackages, name => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)));
        var sink = new FragmentSink(project.Name, isTest);

        var projectId = CodeGraphBuilder.ProjectId(project.Name);
        sink.AddNode(new GraphNode(
            projectId, NodeKind.Project, project.Name, "", project.Name, "", project.FilePath, 0)
        {
            Layer = LayerClassifier.Classify(project.Name, project.IsExecutable, isTest),
            TargetFramework = project.TargetFramework,
            IsTest = isTest,
        });
        foreach (var reference in project.ProjectReferences ?? Array.Empty<string>())
            sink.AddEdge(projectId, CodeGraphBuilder.ProjectId(reference), EdgeKind.References);
        foreach (var reference in packages)
        {
            var packageId = CodeGraphBuilder.PackageId(reference.Name);
            sink.AddNode(new GraphNode(packageId, NodeKind.Package, reference.Name, "", "", "", null, 0) { Version = reference.Version });
            sink.AddEdge(projectId, packageId, EdgeKind.DependsOn);
        }

        // Without a compilation only the project, its references and packages are emitted, and the
        // fragment is marked incomplete.
        if (compilation is not null)
            new ProjectFragmentBuilder(compilation, sink, cancellationToken).Walk();

        // Every collection is sorted ordinally so the same input always yields byte-identical
        // output regardless of walk or hash order.
        return new(project.Name)
        {
            ProjectPath = project.FilePath,
            ProjectReferences = (project.ProjectReferences ?? Array.Empty<string>()).ToList(),
            Nodes = sink.Nodes.Values
                .Select(n => sink.Roles.TryGetValue(n.Id, out var roles) ? n with { Roles = n.Roles | roles } : n)
                .OrderBy(n => n.Id, StringComparer.Ordinal).ToList(),
            Edges = sink.Edges
                .Select(e => new GraphEdge(e.Key.Source, e.Key.Target, e.Key.Kind, e.Value))
                .OrderBy(e => e.SourceId, StringComparer.Ordinal).ThenBy(e => e.TargetId, StringComparer.Ordinal).ThenBy(e => e.Kind).ToList(),
            Dispatch = sink.Dispatch
                .OrderBy(d => d.Key, StringComparer.Ordinal)
                .ToDictionary(d => d.Key, d => (IReadOnlyList<string>)d.Value.Order(StringComparer.Ordinal).ToList()),
            Registered = sink.Registered.Order(StringComparer.Ordinal).ToList(),
            Outlines = sink.Outlines.Values.OrderBy(o => o.OwnerId, StringComparer.Ordinal).ToList(),
            Shapes = sink.Shapes.Values.OrderBy(shape => shape.TypeId, StringComparer.Ordinal).ToList(),
            Touches = sink.Touches
                .OrderBy(t => t.Key, StringComparer.Ordinal)
                .Select(t => new MemberTouches(t.Key, t.Value.OrderBy(x => x.TypeId, StringComparer.Ordinal)
                    .ThenBy(x => x.Part, StringComparer.Ordinal).ThenBy(x => x.Kind).ToList()))
                .ToList(),
            Access = sink.Access.ToSetup(),
            Complete = compilation is not null,
        };
    }

    void Walk()
    {
        foreach (var type in SourceTypes(_compilation.Assembly.GlobalNamespace))
        {
            _cancellationToken.ThrowIfCancellationRequested();
            // AddNode returning false means the id is already present, so a type seen twice is
            // walked only once; a type with no id gets no node and none of its edges.
            if (FragmentSink.IdOf(type) is not { } id || !_sink.AddNode(TypeNode(type, id)))
                continue;

            AddStructuralEdges(type, id);
            foreach (var detector in EdgeDetectors.All)
                detector.VisitType(type, id, _sink);
            // The node is read back from the sink, since the copy handed to AddNode may not be the
            // one stored.
            WalkMembers(type, _sink.Nodes[id]);
        }

        // Runs after the type walk so the synthesised Program node it adds does not race an
        // earlier node for the same id; if that id was already added, AddNode keeps the first.
        WalkTopLevelProgram();
    }

    /// <summary>
    /// Types declared in <paramref name="container"/> and in any type it contains — declared
    /// source only, never a reference-assembly type.
    /// </summary>
    static IEnumerable<INamedTypeSymbol> SourceTypes(INamespaceOrTypeSymbol container)
    {
        foreach (var member in container.GetMembers())
        {
            switch (member)
            {
                case INamespaceSymbol space:
                    foreach (var type in SourceTypes(space))
                        yield return type;
                    break;

                case INamedTypeSymbol type when IsDeclaredInSource(type):
                    yield return type;
                    foreach (var nested in SourceTypes(type))
                        yield return nested;
                    break;
            }
        }
    }

    GraphNode TypeNode(INamedTypeSymbol type, string id)
    {
        var (file, line, endLine, extent) = Extent(type);
        var kind = KindOf(type)!.Value;
        return new GraphNode(
            id, kind, type.ToDisplayString(NameFormat), NamespaceOf(type), _sink.ProjectName,
            AccessibilityOf(type.DeclaredAccessibility), file, line)
        {
            Signature = TypeSignature(type),
            Summary = SummaryOf(type),
            EndLine = endLine,
            LinesOfCode = extent,
            IsGenerated = IsGenerated(type),
            IsTest = _sink.IsTest,
            // A meaningful attribute on the type or on a member, or the program's entry point among its members,
            // earns the entry marker. Back-ends and analysers find their work through reflection, so that a type
            // carries an attribute is what says it is wired in; the attribute itself never needs to be known.
            IsEntryPoint = HasMeaningfulAttributes(type)
                || type.GetMembers().Any(m => HasMeaningfulAttributes(m) || SymbolEqualityComparer.Default.Equals(m, EntryPoint)),
            ExtendsExternal = ExtendsExternal(type),
        };
    }

    IMethodSymbol? EntryPoint => _entryPoint ??= _compilation.GetEntryPoint(_cancellationToken);

    /// <summary>
    /// Does anything about this type or member lean outside the program? Framework and build attributes
    /// do not count — see <see cref="PassiveAttributes"/>.
    /// </summary>
    static bool HasMeaningfulAttributes(ISymbol symbol) =>
        symbol.GetAttributes().Any(a => a.AttributeClass is { } attribute && !PassiveAttributes.Contains(attribute.Name));

    /// <summary>
    /// Is the type's base class, or an interface it implements, a type this project was built against and
    /// not compiled together with? A framework can reach such a type through its own entrance although
    /// nothing in the project raises it.
    /// </summary>
    static bool ExtendsExternal(INamedTypeSymbol type)
    {
        // Only classes have a base worth reporting; structs and enums derive from special types,
        // which are excluded through SpecialType.None.
        if (type is { TypeKind: TypeKind.Class } &&
            type.BaseType is { SpecialType: SpecialType.None } extended &&
            IsExternal(extended))
            return true;
        // Any externally declared interface counts, except a record's own IEquatable of itself.
        return type.Interfaces.Any(i => IsExternal(i) &&
            // A record's value equality through IEquatable of its own type states no relationship the record has.
            !(type.IsRecord && i.Name == "IEquatable" && SymbolEqualityComparer.Default.Equals(i.TypeArguments.FirstOrDefault(), type)));
    }

    void AddAttributeUses(string id, ISymbol symbol)
    {
        foreach (var attribute in symbol.GetAttributes())
            if (attribute.AttributeClass is { } attributeType)
                AddUses(id, attributeType);
    }

    /// <summary>What a declaration says about itself without its body: inheritance, members, attributes, signatures.</summary>
    void AddStructuralEdges(INamedTypeSymbol type, string id)
    {
        AddAttributeUses(id, type);
        foreach (var member in type.GetMembers())
            AddAttributeUses(id, member);

        if (type.TypeKind == TypeKind.Delegate)
        {
            if (type.DelegateInvokeMethod is { } invoke)
                AddSignatureUses(id, invoke);
            return;
        }

        // object and other special base types give no inheritance edge.
        if (type.BaseType is { SpecialType: SpecialType.None } baseType && type.TypeKind == TypeKind.Class)
        {
            _sink.AddEdge(id, FragmentSink.IdOf(baseType), EdgeKind.Inherits);
            AddTypeArgumentUses(id, baseType);
        }
        foreach (var implemented in type.Interfaces)
        {
            // An interface listing another interface inherits it; a class or struct implements it.
            _sink.AddEdge(id, FragmentSink.IdOf(implemented), type.TypeKind == TypeKind.Interface ? EdgeKind.Inherits : EdgeKind.Implements);
            AddTypeArgumentUses(id, implemented);
        }

        foreach (var member in type.GetMembers())
        {
            switch (member)
            {
                // Backing fields of properties and events are skipped; their property or event
                // already records the type.
                case IFieldSymbol { AssociatedSymbol: null } field:
                    // An enum's constants are of the enum itself.
                    if (type.TypeKind != TypeKind.Enum)
                        AddUses(id, field.Type);
                    break;

                case IPropertySymbol property:
                    AddUses(id, property.Type);
                    foreach (var parameter in property.Parameters)
                        AddUses(id, parameter.Type);
                    break;

                case IEventSymbol evt:
                    AddUses(id, evt.Type);
                    break;

                // Accessors and implicit members are skipped since their property, event or the
                // compiler already accounts for their types.
                case IMethodSymbol { AssociatedSymbol: null } method
                    when !member.IsImplicitlyDeclared:
                    AddSignatureUses(id, method);
                    break;
            }
        }
    }

    void AddSignatureUses(string id, IMethodSymbol method)
    {
        // A void return would otherwise add a use of System.Void.
        if (!method.ReturnsVoid)
            AddUses(id, method.ReturnType);
        foreach (var parameter in method.Parameters)
            AddUses(id, parameter.Type);
    }

    void AddUses(string id, ITypeSymbol type)
    {
        switch (type)
        {
            // Arrays and pointers are unwrapped to their element type; type parameters and other
            // non-named types add no edge.
            case IArrayTypeSymbol array: AddUses(id, array.ElementType); return;
            case IPointerTypeSymbol pointer: AddUses(id, pointer.PointedAtType); return;
        }
        if (type is not INamedTypeSymbol named)
            return;
        _sink.AddEdge(id, FragmentSink.IdOf(named), EdgeKind.Uses);
        AddTypeArgumentUses(id, named);
    }

    void AddTypeArgumentUses(string id, INamedTypeSymbol type)
    {
        foreach (var argument in type.TypeArguments)
            AddUses(id, argument);
    }

    void WalkMembers(INamedTypeSymbol type, GraphNode typeNode)
    {
        // A delegate's or an enum's own members are synthesised; the signature already tells the story.
        if (type.TypeKind is TypeKind.Delegate or TypeKind.Enum)
            return;

        foreach (var member in type.GetMembers())
        {
            _cancellationToken.ThrowIfCancellationRequested();

            NodeKind? kind = member switch
            {
                IMethodSymbol { MethodKind: MethodKind.Ordinary or MethodKind.ExplicitInterfaceImplementation }
                    when !member.IsImplicitlyDeclared => NodeKind.Method,
                IMethodSymbol { MethodKind: MethodKind.Constructor } when !member.IsImplicitlyDeclared => NodeKind.Constructor,
                IPropertySymbol when !member.IsImplicitlyDeclared => NodeKind.Property,
                // Accessors, operators and compiler-synthesised members get no node of their own.
                _ => null,
            };
            // The synthesised top-level Main is skipped here and given its node by
            // WalkTopLevelProgram instead, so it is not counted twice.
            if (kind is null || member.Name == "<Main>$")
                continue;
            if (FragmentSink.IdOf(member) is not { } memberId || !member.Locations.Any(l => l.IsInSource))
                continue;

            // Materialised once because the list feeds both the complexity count in MemberNode and
            // the operation walk below.
            var bodies = Bodies(member).ToList();
            // A member whose node is already present is skipped whole, so its bodies are never
            // walked twice and its edges are not doubled.
            if (!_sink.AddNode(MemberNode(member, memberId, kind.Value, typeNode, bodies)))
                continue;
            var isOverride = AddDispatch(type, member, memberId);
            // Something standing behind this member — an override, an implementation, a meaningful attribute,
            // the entry point — makes it reachable from outside.
            if (isOverride || HasMeaningfulAttributes(member) || SymbolEqualityComparer.Default.Equals(member, EntryPoint))
                _sink.Nodes[memberId] = _sink.Nodes[memberId] with { IsEntryPoint = true };

            var operations = new List<IOperation>();
            foreach (var body in bodies)
                if (WalkBody(body, memberId) is { } operation)
                    operations.Add(operation);
            // Outlines are built only for ordinary methods with at least one body that yielded an
            // operation; constructors and properties never get one.
            if (member is IMethodSymbol { MethodKind: MethodKind.Ordinary or MethodKind.ExplicitInterfaceImplementation } method && operations.Count > 0)
                if (OutlineWalker.Extract(operations, method, memberId, _sink, null, false) is { } outline)
                    _sink.Outlines[memberId] = outline;
        }

        // Runs after the member loop because the constructor chosen for instance initializers must
        // already be a node in the sink.
        WalkFieldInitializers(type, typeNode.Id);
    }

    /// <summary>
    /// Field initializers: a static one belongs to the type, an instance one to the first declared
    /// constructor, or to the type when it declares none.
    /// </summary>
    void WalkFieldInitializers(INamedTypeSymbol type, string typeId)
    {
        // The ordinally first constructor id is taken, not the first in source order, so the
        // choice is stable across runs; null when the type declares no constructor with a node.
        var constructor = type.InstanceConstructors
            .Where(c => !c.IsImplicitlyDeclared)
            .Select(FragmentSink.IdOf)
            .Where(id => id is not null && _sink.Nodes.ContainsKey(id))
            .Order(StringComparer.Ordinal)
            .FirstOrDefault();

        foreach (var field in type.GetMembers().OfType<IFieldSymbol>().Where(f => !f.IsImplicitlyDeclared))
            // Walk the declared expression only.
            foreach (var declarator in field.DeclaringSyntaxReferences.Select(r => r.GetSyntax()).OfType<VariableDeclaratorSyntax>())
                if (declarator.Initializer?.Value is { } value)
                    WalkBody(value, field.IsStatic ? typeId : (constructor ?? typeId));
    }

    GraphNode MemberNode(ISymbol member, string id, NodeKind kind, GraphNode typeNode, List<SyntaxNode> bodies)
    {
        var (file, line, endLine, extent) = Extent(member);
        var display = member.ToDisplayString(MemberNameFormat);
        return new GraphNode(
            id, kind,
            kind == NodeKind.Constructor ? typeNode.Name + display[display.IndexOf('(')..] : typeNode.Name + "." + display,
            typeNode.Namespace, typeNode.Project, AccessibilityOf(member.DeclaredAccessibility), file, line)
        {
            Signature = member.ToDisplayString(MemberSignatureFormat),
            Summary = SummaryOf(member),
            EndLine = endLine,
            LinesOfCode = extent,
            Complexity = 1 + bodies.Sum(BranchPoints),
            IsAsync = member is IMethodSymbol { IsAsync: true },
            ContainerId = typeNode.Id,
            IsGenerated = typeNode.IsGenerated,
            IsTest = typeNode.IsTest,
        };
    }

    /// <summary>
    /// Source of a member's body across shapes: methods and constructors have one body — or one per
    /// partial declaration — plus a constructor's initializer; properties their expression body,
    /// initializer and each accessor; indexers their expression body and each accessor; anything
    /// else none.
    /// </summary>
    static IEnumerable<SyntaxNode> Bodies(ISymbol member)
    {
        foreach (var reference in member.DeclaringSyntaxReferences)
        {
            var syntax = reference.GetSyntax();
            switch (syntax)
            {
                case BaseMethodDeclarationSyntax method:
                    // A method has either a block body or an expression body, never both, so at
                    // most one of them is yielded per declaration.
                    if ((method.Body ?? (SyntaxNode?)method.ExpressionBody?.Expression) is { } body)
                        yield return body;
                    // The base or this call belongs to the constructor, so edges found in its
                    // arguments are charged to it too.
                    if (method is ConstructorDeclarationSyntax { Initializer: { } initializer })
                        yield return initializer;
                    break;

                case PropertyDeclarationSyntax property:
                    if (property.ExpressionBody?.Expression is { } read)
                        yield return read;
                    if (property.Initializer?.Value is { } initial)
                        yield return initial;
                    foreach (var accessor in property.AccessorList?.Accessors ?? [])
                        if ((accessor.Body ?? (SyntaxNode?)accessor.ExpressionBody?.Expression) is { } accessorBody)
                            yield return accessorBody;
                    break;

                case IndexerDeclarationSyntax indexer:
                    if (indexer.ExpressionBody?.Expression is { } get)
                        yield return get;
                    foreach (var accessor in indexer.AccessorList?.Accessors ?? [])
                        if ((accessor.Body ?? (SyntaxNode?)accessor.ExpressionBody?.Expression) is { } accessorBody)
                            yield return accessorBody;
                    break;
            }
        }
    }

    /// <summary>
    /// Records dispatch to the member from what it overrides and from each interface method or property
    /// it implements, as <see cref="INamedTypeSymbol.FindImplementationForInterfaceMember"/> resolves it.
    /// </summary>
    /// <returns>Whether anything stands behind the member at all — what a dead-code pass reads as reachability from outside.</returns>
    bool AddDispatch(INamedTypeSymbol type, ISymbol member, string memberId)
    {
        // Only the immediately overridden member is linked; the chain above it is recorded when
        // that member itself is walked.
        var overridden = member switch
        {
            IMethodSymbol { OverriddenMethod: { } method } => (ISymbol?)method,
            IPropertySymbol { OverriddenProperty: { } property } => property,
            _ => null,
        };
        // Called with a null id when nothing is overridden; the sink is relied on to ignore that.
        _sink.AddDispatch(FragmentSink.IdOf(overridden), memberId);
        var overrides = overridden is not null;

        foreach (var implemented in type.AllInterfaces)
            foreach (var candidate in implemented.GetMembers().Where(m => m is IPropertySymbol or IMethodSymbol
                { MethodKind: MethodKind.Ordinary }))
                if (SymbolEqualityComparer.Default.Equals(type.FindImplementationForInterfaceMember(candidate), member))
                {
                    _sink.AddDispatch(FragmentSink.IdOf(candidate), memberId);
                    overrides = true;
                }

        return overrides;
    }

    IOperation? WalkBody(SyntaxNode body, string memberId)
    {
        // Semantic models are cached per tree, since each body of a tree would otherwise build its
        // own.
        if (!_models.TryGetValue(body.SyntaxTree, out var model))
            _models[body.SyntaxTree] = model = _compilation.GetSemanticModel(body.SyntaxTree);
        if (model.GetOperation(body, _cancellationToken) is not { } operation)
            return null;

        // Set before the walk so detectors reading the sink see the member being walked.
        _sink.CurrentMemberId = memberId;
        foreach (var descendant in operation.DescendantsAndSelf())
        {
            // The sink may charge a nested operation to an owner other than the member, for
            // instance a local function or lambda.
            var owner = _sink.OwnerOf(descendant, memberId);
            foreach (var detector in EdgeDetectors.All)
                detector.VisitOperation(descendant, owner, _sink);
        }
        return operation;
    }

    /// <summary>
    /// Top-level statements form the whole program of a single-file project (back ends, scripts)
    /// and are only reachable as members of the compiler-synthesised Program type. Give them
    /// regular nodes there, owned by Program.Main, so consumers see program structure
    /// instead of a bare entrance marker.
    /// </summary>
    void WalkTopLevelProgram()
    {
        var statements = _compilation.SyntaxTrees
            .SelectMany(t => t.GetRoot(_cancellationToken).ChildNodes().OfType<GlobalStatementSyntax>())
            .ToList();
        // No global statements or no entry point means no top-level program; both must hold.
        if (statements.Count is 0 || _compilation.GetEntryPoint(_cancellationToken) is not { } main)
            return;

        // Fallback ids keep the nodes addressable when the synthesised symbols yield no id.
        var typeId = FragmentSink.IdOf(main.ContainingType) ?? "T:Program";
        var first = statements[0].GetLocation();
        // Lines are zero-based in Roslyn, so one is added: statements on lines 0 to 9 give Line 1,
        // EndLine 10 and 10 lines of code.
        var endLine = statements[^1].GetLocation().GetLineSpan().EndLinePosition.Line + 1;
        var line = first.GetLineSpan().StartLinePosition.Line + 1;

        _sink.AddNode(new GraphNode(
            typeId, NodeKind.Class, "Program", "", _sink.ProjectName, "internal",
            first.SourceTree!.FilePath, line)
        {
            Signature = "top-level statements", EndLine = endLine, LinesOfCode = endLine - line + 1,
            IsTest = _sink.IsTest,
            IsEntryPoint = true,
        });

        var memberId = FragmentSink.IdOf(main) ?? "M:Program.Main";
        _sink.AddNode(new GraphNode(
            memberId, NodeKind.Method, "Program.Main()", "", _sink.ProjectName, "private",
            first.SourceTree!.FilePath, line)
        {
            Signature = "top-level statements", EndLine = endLine, LinesOfCode = endLine - line + 1,
            ContainerId = typeId,
            Complexity = 1 + statements.Sum(BranchPoints),
            IsAsync = main.IsAsync,
            IsTest = _sink.IsTest,
            IsEntryPoint = true,
        });

        foreach (var statement in statements)
            WalkBody(statement.Statement, memberId);
    }

    static int BranchPoints(SyntaxNode body) => body
        .DescendantNodesAndSelf()
        .Count(node => node.Kind() is
            SyntaxKind.IfStatement or SyntaxKind.ForStatement or SyntaxKind.ForEachStatement or
            SyntaxKind.ForEachVariableStatement or SyntaxKind.WhileStatement or SyntaxKind.DoStatement or
            SyntaxKind.CaseSwitchLabel or SyntaxKind.CasePatternSwitchLabel or SyntaxKind.SwitchExpressionArm or
            SyntaxKind.CatchClause or SyntaxKind.LogicalAndExpression or SyntaxKind.LogicalOrExpression or
            SyntaxKind.ConditionalExpression or SyntaxKind.CoalesceExpression);

    /// <summary>Whether a path is that of generated source: a known generated suffix, or anything under obj/.</summary>
    internal static bool IsGeneratedPath(string path)
    {
        // Backslashes are normalised so Windows paths match the same suffixes and the obj folder
        // test.
        var normalised = path.Replace('\\', '/');
        return Array.Exists(GeneratedSuffixes, s => normalised.EndsWith(s, StringComparison.OrdinalIgnoreCase)) ||
               normalised.Contains("/obj/", StringComparison.OrdinalIgnoreCase);
    }

    static (string? File, int Line, int EndLine, int Extent) Extent(ISymbol symbol)
    {
        // The first in-source location by file path, compared case-insensitively, fixes File and
        // Line, so a partial type always reports the same file whichever declaration the compiler
        // lists first. First throws when a symbol has no source location; callers only reach here
        // for declared-source symbols.
        var location = symbol.Locations.Where(l => l.IsInSource).OrderBy(l => l.SourceTree!.FilePath, StringComparer.OrdinalIgnoreCase).First();
        var parts = symbol.DeclaringSyntaxReferences
            .Select(r => (Tree: r.SyntaxTree, Span: r.SyntaxTree.GetLineSpan(r.Span)))
            .ToList();
        // EndLine comes from the declaration in that same file, 0 when none matches, while Extent
        // sums every partial part: two parts spanning lines 10–20 and 5–9 give an extent of 11 + 5
        // = 16.
        var declaration = parts.FirstOrDefault(p => p.Tree == location.SourceTree);
        return (
            location.SourceTree!.FilePath,
            location.GetLineSpan().StartLinePosition.Line + 1,
            declaration.Tree is null ? 0 : declaration.Span.EndLinePosition.Line + 1,
            parts.Sum(p => p.Span.EndLinePosition.Line - p.Span.StartLinePosition.Line + 1));
    }

    static string? NamespaceOf(ISymbol symbol) =>
        symbol.ContainingNamespace is not { IsGlobalNamespace: false } ns ? "" : ns.ToDisplayString();

    /// <summary>
    /// Declared shape of a type, no body included: the line a summary card can
    /// show instead of a file.
    /// </summary>
    static string TypeSignature(INamedTypeSymbol type)
    {
        var format = SymbolDisplayFormat.MinimallyQualifiedFormat;
        var parts = new List<string> { AccessibilityOf(type.DeclaredAccessibility) };
        if (type.TypeKind == TypeKind.Delegate && type.DelegateInvokeMethod is { } invoke)
        {
            var parameters = string.Join(", ", invoke.Parameters.Select(p =>
                p.Type.ToDisplayString(format) + " " + p.Name));
            return
                $"{parts[0]} delegate {invoke.ReturnType.ToDisplayString(format)} {type.ToDisplayString(NameFormat)}({parameters})";
        }
        if (type.IsStatic)
            parts.Add("static");
        else if (type.TypeKind == TypeKind.Class)
        {
            if (type.IsAbstract) parts.Add("abstract");
            if (type.IsSealed) parts.Add("sealed");
        }
        if (type is { TypeKind: TypeKind.Struct, IsReadOnly: true }) parts.Add("readonly");
        if (type.DeclaringSyntaxReferences.Select(r => r.GetSyntax()).OfType<MemberDeclarationSyntax>()
            .Any(d => d.Modifiers.Any(SyntaxKind.PartialKeyword)))
            parts.Add("partial");
        parts.Add(type.TypeKind switch
        {
            TypeKind.Interface => "interface",
            TypeKind.Enum => "enum",
            TypeKind.Struct => type.IsRecord ? "record struct" : "struct",
            _ => type.IsRecord ? "record" : "class",
        });
        parts.Add(type.ToDisplayString(NameFormat));

        var bases = new List<string>();
        // Special base types such as object or ValueType are left out of the signature.
        if (type is { TypeKind: TypeKind.Class, BaseType: { SpecialType: SpecialType.None } baseType })
            bases.Add(baseType.ToDisplayString(format));
        // A record's synthesised IEquatable<itself> says nothing a reader of the source did not already see.
        bases.AddRange(type.Interfaces
            .Where(i => !type.IsRecord || i.OriginalDefinition.SpecialType != SpecialType.None ||
                        i.Name != "IEquatable" || !SymbolEqualityComparer.Default.Equals(i.TypeArguments.FirstOrDefault(), type))
            .Select(i => i.ToDisplayString(format)));

        var declaration = string.Join(' ', parts);
        return bases.Count is 0 ? declaration : declaration + " : " + string.Join(", ", bases);
    }

    /// <summary>
    /// First paragraph of the XML documentation, flattened to plain text: what a member is.
    /// </summary>
    internal static string? SummaryOf(ISymbol symbol)
    {
        // The expand-includes argument is false, so include elements are left as they stand.
        var xml = symbol.GetDocumentationCommentXml(null, false, default);
        if (string.IsNullOrWhiteSpace(xml))
            return null;

        try
        {
            var element = XElement.Parse(xml).Element("summary");
            if (element is null)
                return null;

            // A reference in a summary reads as the last segment of its cref (before any parameter
            // list), name or langword, else as its text.
            var text = string.Concat(element.Nodes().Select(node => node switch
            {
                XText plain => plain.Value,
                XElement reference => (reference.Attribute("cref") ?? reference.Attribute("name") ?? reference.Attribute("langword"))?.Value.Split('(')[0] is { } target
                    ? target[(target.LastIndexOfAny(['.', ':']) + 1)..]
                    : reference.Value,
                _ => "",
            }));

            // Line breaks and indentation from the comment collapse to single spaces.
            text = Whitespace().Replace(text, " ").Trim();
            return text.Length == 0 ? null : text;
        }
        catch (XmlException)
        {
            return null; // documentation that exists but does not parse costs the summary, not the graph.
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")] private static partial System.Text.RegularExpressions.Regex Whitespace();

    static bool IsGenerated(INamedTypeSymbol type) =>
        type.GetAttributes().Any(a => a.AttributeClass?.Name is "GeneratedCodeAttribute" or "CompilerGeneratedAttribute") ||
        type.Locations.Where(l => l.IsInSource)
            .All(l => IsGeneratedPath(l.SourceTree!.FilePath));

    /// <summary>
    /// Whether a type was read from an assembly the project was compiled against rather than compiled
    /// from the project's own source.
    /// </summary>
    internal static bool IsExternal(INamedTypeSymbol symbol) =>
        !symbol.Locations.Any(l => l.IsInSource);

    static NodeKind? KindOf(INamedTypeSymbol type) => type.TypeKind switch
    {
        TypeKind.Class => type.IsRecord ? NodeKind.Record : NodeKind.Class,
        TypeKind.Struct => type.IsRecord ? NodeKind.Record : NodeKind.Struct,
        TypeKind.Interface => NodeKind.Interface,
        TypeKind.Enum => NodeKind.Enum,
        TypeKind.Delegate => NodeKind.Delegate,
        _ => null,
    };

    /// <summary>
    /// Any accessibility not listed, including NotApplicable, reads as internal.
    /// </summary>
    static string AccessibilityOf(Accessibility accessibility) => accessibility switch
    {
        Accessibility.Public => "public",
        Accessibility.Internal => "internal",
        Accessibility.Private => "private",
        Accessibility.Protected => "protected",
        Accessibility.ProtectedOrInternal => "protected internal",
        Accessibility.ProtectedAndInternal => "private protected",
        _ => "internal",
    };
}
