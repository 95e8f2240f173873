using Microsoft.CodeAnalysis;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// Asked once per declared type and once per operation, and adding the leaves and edges it finds to the fragment.
/// New shapes are a new class in <c>Detectors/</c>, found by assembly scan.
/// </summary>
internal interface IEdgeDetector
{
    /// <summary>A declared type: members and their attributes, base types, bindings.</summary>
    void VisitType(INamedTypeSymbol type, string typeId, FragmentSink sink) { }

    /// <summary>An operation inside the code of the given owner.</summary>
    void VisitOperation(IOperation operation, string ownerId, FragmentSink sink) { }
}
