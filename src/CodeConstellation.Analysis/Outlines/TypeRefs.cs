using System.Collections.Immutable;

using CodeConstellation.Analysis.Detectors;
using CodeConstellation.Core.Endpoints;

using Microsoft.CodeAnalysis;

namespace CodeConstellation.Analysis.Outlines;

/// <summary>
///   Reads a compiler type symbol into <see cref="TypeRef" /> descriptions, collecting the shapes
///   of the project's records and enums into the sink.
/// </summary>
internal static class TypeRefs
{
	private const int MaxDepth = 4;

	private static readonly HashSet<string> MoneyNames
		= new(StringComparer.OrdinalIgnoreCase) { "Money", "Amount", "Price" };

	/// <summary>
	///   Validation attributes whose presence on a property marks its shape as validated.
	/// </summary>
	private static readonly HashSet<string> ValidationAttributes
		= ["RequiredAttribute", "RangeAttribute", "StringLengthAttribute", "MaxLengthAttribute",
			"MinLengthAttribute", "LengthAttribute", "RegularExpressionAttribute",
			"EmailAddressAttribute", "PhoneAttribute", "UrlAttribute", "CreditCardAttribute",
			"CompareAttribute"];

	/// <summary>
	///   Describes a type: primitives by their kind, sequences by their element, and records and
	///   enums by a reference to their collected shape.
	/// </summary>
	public static TypeRef Of(ITypeSymbol? type, FragmentSink sink, int depth = 0)
	{
		if (type is null)
		{
			return TypeRef.Unknown;
		}

		var name    = type.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat);
		var optional = type.NullableAnnotation == NullableAnnotation.Annotated;

		if (type is IArrayTypeSymbol array)
		{
			// A byte array reads as binary data rather than a list of whole numbers.
			return array.ElementType.SpecialType is SpecialType.System_Byte
				? new TypeRef(DataKind.Bytes, name) { IsOptional = optional }
				: Of(array.ElementType, sink, depth) with
				{
					Name = name, IsList = true, IsOptional = optional
				};
		}

		var kind = type.SpecialType switch
		{
			SpecialType.System_String or SpecialType.System_Char => DataKind.Text,

			SpecialType.System_Boolean => DataKind.Flag,

			SpecialType.System_Byte or SpecialType.System_SByte or SpecialType.System_Int16
			                        or SpecialType.System_Int32 or SpecialType.System_Int64
			                        or SpecialType.System_UInt16 or SpecialType.System_UInt32
			                        or SpecialType.System_UInt64 => DataKind.Whole,

			SpecialType.System_Single or SpecialType.System_Double or SpecialType.System_Decimal
				=> DataKind.Number,

			SpecialType.System_DateTime => DataKind.Moment,

			SpecialType.System_Void => DataKind.Nothing,

			_ => null as DataKind?
		};

		if (kind is not null)
		{
			return new TypeRef(kind.Value, name) { IsOptional = optional };
		}

		if (type is not INamedTypeSymbol named)
		{
			return new TypeRef(DataKind.None, name) { IsOptional = optional };
		}

		// A nullable value type reads as its argument, optional.
		if (named.OriginalDefinition.SpecialType is SpecialType.System_Nullable_T)
		{
			// The wrapper's display name replaces the argument's, so a nullable int is named with
			// its question mark while keeping the argument's kind.
			return Of(named.TypeArguments[0], sink, depth) with { Name = name, IsOptional = true };
		}

		var nameSpace = named.ContainingNamespace is { IsGlobalNamespace: false }
			? named.ContainingNamespace.ToDisplayString()
			: "";
		var simple = named.Name;

		switch (nameSpace, simple)
		{
			case ("System", "Guid"):
				return new TypeRef(DataKind.Identity, name) { IsOptional = optional };

			case ("System", "DateTimeOffset"):
				return new TypeRef(DataKind.Moment, name) { IsOptional = optional };

			case ("System", "DateOnly"):
				return new TypeRef(DataKind.Calendar, name) { IsOptional = optional };

			case ("System", "TimeOnly" or "TimeSpan" or "Uri"):
				return new TypeRef(DataKind.Text, name) { IsOptional = optional };

			case ("System.Threading.Tasks", "Task" or "ValueTask"):
				// A non-generic task returns nothing; its own optional flag is dropped.
				return named.TypeArguments.Length == 1
					? Of(named.TypeArguments[0], sink, depth)
					: TypeRef.Nothing;

			// Matched in any namespace, only by simple name and one type argument.
			case (_, "ActionResult")
				when named.TypeArguments.Length == 1:
				return Of(named.TypeArguments[0], sink, depth);

			case (_, "IFormFile") or (_, "Stream"):
				return new TypeRef(DataKind.Bytes, name) { IsOptional = optional };
		}

		if (named.TypeKind is TypeKind.Enum)
		{
			CollectShape(named, sink, depth);

			return new TypeRef(DataKind.Enum, name)
			{
				TypeId = FragmentSink.IdOf(named), IsOptional = optional
			};
		}

		if (ElementOf(named) is { } element)
		{
			return Of(element, sink, depth) with { Name = name, IsList = true, IsOptional = optional };
		}

		// A project type generic in one argument that holds a property of that parameter's type
		// reads as its argument.
		if (named.Locations.Any(l => l.IsInSource)
		    && named.TypeArguments.Length == 1
		    && named.OriginalDefinition.GetMembers().OfType<IPropertySymbol>()
		            .Any(p => p.Type is ITypeParameterSymbol))
		{
			return Of(named.TypeArguments[0], sink, depth) with { IsOptional = optional };
		}

		// A type the project does not declare is only named; a project type's shape is collected.
		if (named.Locations.All(l => !l.IsInSource))
		{
			return new TypeRef(DataKind.None, name) { IsOptional = optional };
		}

		CollectShape(named, sink, depth);

		// A record named for an amount reads as money.
		var shapeKind = MoneyNames.Contains(named.Name) ? DataKind.Money : DataKind.Record;

		return new TypeRef(shapeKind, name)
		{
			TypeId = FragmentSink.IdOf(named), IsOptional = optional
		};
	}

	/// <summary>
	///   The element type of a single-argument type that is or implements IEnumerable&lt;T&gt;.
	/// </summary>
	private static ITypeSymbol? ElementOf(INamedTypeSymbol type)
	{
		if (type.TypeArguments.Length != 1)
		{
			return null;
		}

		static bool IsSequence(INamedTypeSymbol t) =>
			t.OriginalDefinition.SpecialType is SpecialType.System_Collections_Generic_IEnumerable_T;

		return IsSequence(type) || type.AllInterfaces.Any(IsSequence) ? type.TypeArguments[0] : null;
	}

	private static void CollectShape(INamedTypeSymbol type, FragmentSink sink, int depth)
	{
		if (depth > MaxDepth)
		{
			// Beyond this depth a shape is not collected, though the caller still gets a reference
			// carrying its id; a fifth level of nesting is named but has no parts.
			return;
		}

		static bool IsProject(INamedTypeSymbol t) =>
			t.Locations.Any(l => l.IsInSource);

		var id = FragmentSink.IdOf(type);

		// A null id means the type cannot be indexed, so no shape is stored.
		if (id is null || sink.Shapes.ContainsKey(id) || !IsProject(type))
		{
			return;
		}

		if (type.TypeKind is TypeKind.Enum)
		{
			// An enum's shape is its named constants.
			sink.Shapes[id] = new DataShape(id)
			{
				Choices = type.GetMembers().OfType<IFieldSymbol>()
				              .Where(f => f.HasConstantValue).Select(f => f.Name).ToList()
			};

			return;
		}

		// The shape is indexed before its parts are read, so a shape that refers to itself — a
		// tree, a node holding its own children — terminates on finding itself here.
		sink.Shapes[id] = new DataShape(id);

		// Base types first, so inherited properties precede those a type introduces.
		var introduced = new List<INamedTypeSymbol>();

		// The walk stops at the first base the project does not declare, or at a special type such
		// as System.Object, so framework properties never become parts.
		for (INamedTypeSymbol? t = type; t is not null && t.SpecialType is SpecialType.None && IsProject(t);
		     t = t.BaseType)
		{
			introduced.Add(t);
		}

		// Reversed so the outermost base comes first; with the duplicate check below, a redeclared
		// property keeps the base's position and type.
		introduced.Reverse();

		var parts     = new List<DataPart>();
		var validated = false;

		foreach (var property in introduced.SelectMany(t => t.GetMembers().OfType<IPropertySymbol>()))
		{
			// A property declared again further down keeps the first part read for its name.
			if (property is not { DeclaredAccessibility: Accessibility.Public, IsStatic: false, IsIndexer: false }
			    || property.GetMethod is null
			    || property.Name is "EqualityContract"
			    || parts.Any(p => p.Name == property.Name))
			{
				continue;
			}

			// Each property goes one level deeper, so depth counts nesting from the outermost
			// record, not the recursion of Of, which keeps depth for arrays, tasks and wrappers.
			var partType = Of(property.Type, sink, depth + 1);

			// A part is required exactly when its type carries no nullable annotation; with
			// nullable context disabled, reference-typed parts read as required.
			parts.Add(new DataPart(property.Name, partType, !partType.IsOptional)
			{
				Summary = ProjectFragmentBuilder.SummaryOf(property)
			});

			// One validation attribute on any property marks the whole shape as validated;
			// matching is by simple class name, so any namespace counts.
			validated |= property.GetAttributes()
			                     .Any(a => a.AttributeClass is { } attribute
			                               && ValidationAttributes.Contains(attribute.Name));
		}

		// Replaces the empty placeholder indexed above; until this line, a self-referring record
		// sees its own shape with no parts.
		sink.Shapes[id] = new DataShape(id) { Parts = parts, Validated = validated };
	}
}
