using CodeConstellation.Core.Graph;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// Finds the service registrations and the constructors that are the injection points of one type
/// needing another.
/// </summary>
internal sealed class DependencyInjectionDetector : IEdgeDetector
{
    public void VisitType(INamedTypeSymbol type, string typeId, FragmentSink sink)
    {
        // Interfaces, enums, delegates and static classes have no injection points.
        if (type.TypeKind is not (TypeKind.Class or TypeKind.Struct) || type.IsStatic)
        {
            return;
        }

        // The user's own constructors are the injection points; a record's compiler-synthesised copy
        // constructor copies every field and is not one.
        foreach (var constructor in type.InstanceConstructors.Where(c => !c.IsImplicitlyDeclared))
        {
            foreach (var parameter in constructor.Parameters)
            {
                if (parameter.Type is INamedTypeSymbol dependency)
                {
                    // The edge runs from the dependency to the type whose constructor asks for it.
                    sink.AddEdge(FragmentSink.IdOf(dependency), typeId, EdgeKind.References);
                }
            }
        }
    }

    public void VisitOperation(IOperation operation, string ownerId, FragmentSink sink)
    {
        if (operation is not IInvocationOperation invocation)
        {
            return;
        }

        // Normalising the extension call puts the IServiceCollection receiver in the first
        // parameter.
        var target = invocation.TargetMethod.ReducedFrom ?? invocation.TargetMethod;
        // Any method prefixed Add or TryAdd passes this filter; the receiver check below narrows
        // it.
        if (!target.Name.StartsWith("Add", StringComparison.Ordinal)
            && !target.Name.StartsWith("TryAdd", StringComparison.Ordinal))
        {
            return;
        }

        // The receiver is the IServiceCollection itself in every registration API.
        if (target.Parameters.FirstOrDefault()?.Type.Name != "IServiceCollection")
        {
            return;
        }

        // A generic registration names its types as type arguments; otherwise they are read from
        // typeof arguments.
        var types = invocation.TargetMethod.TypeArguments.OfType<INamedTypeSymbol>().ToList();
        // Only typeof arguments are read; a factory lambda or instance argument contributes no
        // type.
        if (types.Count == 0)
        {
            types = invocation.Arguments
                .Select(a => FragmentSink.Unwrap(a.Value))
                .OfType<ITypeOfOperation>().Select(t => t.TypeOperand)
                .OfType<INamedTypeSymbol>().ToList();
        }

        // Registrations naming zero or more than two types are ignored.
        switch (types.Count)
        {
            case 1:
                sink.MarkRegistered(FragmentSink.IdOf(types[0]));
                break;

            // For AddScoped<IFoo, Foo> types[0] is IFoo and types[1] is Foo, so Foo is marked
            // registered with an edge to IFoo.
            case 2:
                // The implementation is what gets registered; the service is what the registry resolves by.
                sink.MarkRegistered(FragmentSink.IdOf(types[1]));
                sink.AddEdge(FragmentSink.IdOf(types[1]), FragmentSink.IdOf(types[0]), EdgeKind.Registers);
                break;
        }
    }
}
