using System.Diagnostics.CodeAnalysis;
using CodeConstellation.Core.Graph;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// Records a <see cref="EdgeKind.TypeReference"/> to every named type an operation names — through
/// construction, calls, member access, typeof, type tests, explicit casts, patterns, local declarations
/// and catch clauses. Array element types and generic type arguments
/// (e.g. <c>List&lt;T&gt;</c> → <c>T</c>) produce edges too.
/// </summary>
[SuppressMessage(
    "Performance",
    "CA1812:Avoid uninstantiated internal classes",
    Justification = "Instantiated by the project fragment — the only consumer of every detector.")]
internal sealed class TypeReferenceDetector : IEdgeDetector
{
    public void VisitOperation(IOperation operation, string ownerId, FragmentSink sink)
    {
        // Edges start at the owner's container when the owner's node has one, otherwise at the owner itself.
        var sourceId = sink.Nodes.TryGetValue(ownerId, out var owner) ? owner.ContainerId ?? ownerId : ownerId;

        switch (operation)
        {
            case IObjectCreationOperation creation:
                Reference(creation.Type, sink, sourceId);
                break;
            // new T[n] references its element type.
            case IArrayCreationOperation { Type: IArrayTypeSymbol { ElementType: { } element } }:
                Reference(element, sink, sourceId);
                break;
            // Both the method's declaring type and its explicit or inferred method type arguments
            // count, e.g. Get<Order>() references the declaring type and Order.
            case IInvocationOperation invocation:
                Reference(invocation.TargetMethod.ContainingType, sink, sourceId);
                foreach (var typeArgument in invocation.TargetMethod.TypeArguments)
                {
                    Reference(typeArgument, sink, sourceId);
                }
                break;
            case IMemberReferenceOperation memberReference:
                Reference(memberReference.Member.ContainingType, sink, sourceId);
                break;
            case ITypeOfOperation typeOf:
                // typeof(T) names a type without constructing or referencing any of its members.
                Reference(typeOf.TypeOperand, sink, sourceId);
                break;
            case IIsTypeOperation isType:
                Reference(isType.TypeOperand, sink, sourceId);
                break;
            // Implicit conversions are compiler-inserted, so counting them would record types the
            // source never names.
            case IConversionOperation conversion when !conversion.IsImplicit:
                // Only explicit conversions count as a type mention.
                Reference(conversion.Type, sink, sourceId);
                break;
            case IDeclarationPatternOperation { MatchedType: { } matched }:
                Reference(matched, sink, sourceId);
                break;
            case ITypePatternOperation typePattern:
                Reference(typePattern.MatchedType, sink, sourceId);
                break;
            case IVariableDeclaratorOperation declarator:
                // A local's declared type is a reference too.
                Reference(declarator.Symbol.Type, sink, sourceId);
                break;
            case ICatchClauseOperation catchClause:
                Reference(catchClause.ExceptionType, sink, sourceId);
                break;
        }
    }

    /// <summary>
    /// Arrays recurse to their element type and named types recurse into type arguments, so
    /// Dictionary&lt;string, Order[]&gt; yields edges to Dictionary, string and Order; type
    /// parameters, pointers and null produce nothing.
    /// </summary>
    private static void Reference(ITypeSymbol? type, FragmentSink sink, string sourceId)
    {
        switch (type)
        {
            case IArrayTypeSymbol array:
                Reference(array.ElementType, sink, sourceId);
                break;
            case INamedTypeSymbol named:
                // Each mention adds one to the edge count, so repeated references to a type
                // increase its weight.
                sink.AddEdge(sourceId, FragmentSink.IdOf(named)!, EdgeKind.TypeReference);
                foreach (var typeArgument in named.TypeArguments)
                {
                    Reference(typeArgument, sink, sourceId);
                }
                break;
        }
    }
}
