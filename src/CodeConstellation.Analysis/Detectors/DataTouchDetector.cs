using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// Reads where a member reads or writes an instance property of a data type, or instantiates one.
///
/// A property reference is a plain read; only an assignment target, an increment, or a call to a
/// collection mutator on its value is a write.
/// </summary>
internal sealed class DataTouchDetector : IEdgeDetector
{
    // Collection and dictionary members that change the collection a member is handed. Calling
    // one on a data class's property is a write to that data, not a read of the property.
    private static readonly HashSet<string> Mutators = new(
    [
        "Add", "AddRange", "Insert", "InsertRange", "Remove", "RemoveAt",
        "RemoveAll", "RemoveRange", "Clear", "Push", "Enqueue", "TryAdd"
    ]);

    public void VisitOperation(IOperation operation, string ownerId, FragmentSink sink)
    {
        switch (operation)
        {
            // Static properties and indexers are skipped; only named instance properties count.
            case IPropertyReferenceOperation { Property: { IsStatic: false, IsIndexer: false } property } reference:
                Add(sink, ownerId, Holder(reference.Instance, property), property.Name, IsSet(reference));
                break;

            // Compiler-generated fields are skipped, and a field counts only when a property of
            // its type matches its name.
            case IFieldReferenceOperation { Field: { IsStatic: false, IsImplicitlyDeclared: false } field } access
                when PropertyFor(field) is { } part:
                // A getter that backs its body with a backing field is still a read of the property:
                // count the field under the name the data map knows it as.
                Add(sink, ownerId, Holder(access.Instance, field), part, IsSet(access));
                break;

            // Creation carries an empty part name because it touches the whole type rather than
            // one property.
            case IObjectCreationOperation { Type: INamedTypeSymbol created }:
                if (IsData(created))
                {
                    Touch(sink, ownerId, new DataTouch(FragmentSink.IdOf(created), "", TouchKind.Creates));
                }
                break;
        }
    }

    private static void Add(FragmentSink sink, string ownerId, INamedTypeSymbol? holder, string part, bool sets)
    {
        if (holder is { } && IsData(holder))
        {
            Touch(sink, ownerId, new DataTouch(FragmentSink.IdOf(holder), part, sets ? TouchKind.Sets : TouchKind.Reads));
        }
    }

    private static void Touch(FragmentSink sink, string ownerId, DataTouch touch)
    {
        // The first touch for an owner creates its set; later touches are added to it, and a repeat
        // of the same touch is kept once.
        var touches = sink.Touches.TryGetValue(ownerId, out var existing)
            ? existing
            : sink.Touches[ownerId] = new();
        touches.Add(touch);
    }

    private static INamedTypeSymbol? Holder(IOperation? instance, ISymbol member)
    {
        // The static type of the receiver is preferred when it is a source class or struct, so a
        // member inherited from a base is recorded against the derived type actually used.
        if (instance?.Type is INamedTypeSymbol { TypeKind: TypeKind.Class or TypeKind.Struct } chosen
            && chosen.Locations.Any(l => l.IsInSource))
        {
            return chosen;
        }

        // With no receiver, or one of a metadata type, the declaring type is used.
        return member.ContainingType;
    }

    // Non-static classes and structs declared in source are data. Anonymous, static and metadata
    // types are not.
    private static bool IsData(INamedTypeSymbol type)
        => type is { TypeKind: TypeKind.Class or TypeKind.Struct, IsAnonymousType: false, IsStatic: false }
            && type.Locations.Any(l => l.IsInSource)
            && FragmentSink.IdOf(type) is not null;

    /// <summary>
    /// Only the immediate parent is examined, so a reference nested deeper, such as inside a
    /// compound expression, counts as a read.
    /// </summary>
    private static bool IsSet(IOperation reference) => reference.Parent switch
    {
        IAssignmentOperation assignment => assignment.Target == reference,
        IIncrementOrDecrementOperation => true,

        // Calling a mutator on a property's value is a write through it.
        IInvocationOperation { Instance: var instance } call
            => instance == reference && Mutators.Contains(call.TargetMethod.Name) && call.TargetMethod.Locations.All(l => !l.IsInSource),

        _ => false
    };

    // A backing field yields the property's name: stripping an underscore prefix ("_orders" reads as
    // "orders"), or reading a field that already answers to its property's case-folded name.
    private static string? PropertyFor(IFieldSymbol field)
    {
        string name = field.Name.TrimStart('_');
        // A field named only with underscores trims to empty and maps to no property.
        return name.Length == 0
            ? null
            : field.ContainingType?.GetMembers().OfType<IPropertySymbol>()
                  .FirstOrDefault(p => !p.IsStatic && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name;
    }
}
