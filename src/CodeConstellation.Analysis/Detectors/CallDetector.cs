using CodeConstellation.Core.Graph;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// Reads the calls every member makes. An invocation, a constructor call, a property reference, or a
/// bare method group (a callback named but not invoked) each become a <c>calls</c> edge. When the
/// caller is an application entry point, an invocation becomes a <c>reaches</c> edge instead, and any
/// other reference is credited to the member being visited.
/// </summary>
internal sealed class CallDetector : IEdgeDetector
{
    /// <summary>
    /// Only invocations, constructor calls, property references and method groups yield a target;
    /// every other operation is ignored.
    /// </summary>
    public void VisitOperation(IOperation operation, string ownerId, FragmentSink sink)
    {
        ISymbol? target = operation switch
        {
            IInvocationOperation invocation => CallTarget(invocation.TargetMethod),
            IObjectCreationOperation { Constructor: { } constructor } => constructor,
            IPropertyReferenceOperation property => property.Property,
            IMethodReferenceOperation method => CallTarget(method.Method),
            _ => null
        };
        if (target is null)
        {
            return;
        }

        // Outside an entry point every target becomes a calls edge from the owner.
        if (!FragmentSink.IsEntry(ownerId))
        {
            sink.AddEdge(ownerId, FragmentSink.IdOf(target), EdgeKind.Calls);
            return;
        }

        if (operation is IInvocationOperation)
        {
            sink.AddEdge(ownerId, FragmentSink.IdOf(target), EdgeKind.Reaches);
            return;
        }

        // Within an entry point a non-invocation reference is credited to the member being visited
        // rather than to the entry point.
        sink.AddEdge(sink.CurrentMemberId, FragmentSink.IdOf(target), EdgeKind.Calls);
    }

    // Extension methods are normalised onto their declaration, so a chained call is recorded against
    // the same method whether or not it was written statically.
    private static IMethodSymbol? CallTarget(IMethodSymbol method)
    {
        // ReducedFrom is null unless this is a reduced extension call, so ordinary methods pass
        // through unchanged.
        method = method.ReducedFrom ?? method;
        // Accessors, operators, lambdas and local functions yield no target, so they produce no
        // edge.
        return method.MethodKind is MethodKind.Ordinary or MethodKind.Constructor or MethodKind.ExplicitInterfaceImplementation
            ? method
            : null;
    }
}
