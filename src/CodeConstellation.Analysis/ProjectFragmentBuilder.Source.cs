using Microsoft.CodeAnalysis;

namespace CodeConstellation.Analysis;

sealed partial class ProjectFragmentBuilder
{
    /// <summary>
    /// A type written in this project's source, of a kind the graph has a node for; compiler-synthesised
    /// types (the top-level Program among them) are left out.
    /// </summary>
    static bool IsDeclaredInSource(INamedTypeSymbol type) =>
        !type.IsImplicitlyDeclared && type.Locations.Any(l => l.IsInSource) && KindOf(type) is not null;
}
