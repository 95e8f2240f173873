/*
 * Builds a readable, structured Condition from a Roslyn operation that guards a step, and always
 * keeps the whitespace-collapsed source text beside it. From is the entry point. Build peels off
 * conversions, parentheses and awaits with Unwrap, then sends negations, is-patterns, comparisons
 * and bare boolean members to Negate, FromPattern, FromBinary or a Truthy condition, and each of
 * these names its operands through Describe. Negation is applied to the finished condition rather
 * than to the syntax. When no shape fits or an operand cannot be named, the result falls back to a
 * Raw condition that carries only the text.
 */
using CodeConstellation.Core.Endpoints;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis.Outlines;

/// <summary>
/// Turns the condition that guards a step into something a reader can scan, keeping the
/// exact text alongside so nothing is lost in the paraphrase.
/// </summary>
internal static class Conditions
{
    /// <summary>
    /// Longest source text kept; anything longer becomes its first 120 characters plus an ellipsis,
    /// so at most 121 characters.
    /// </summary>
    private const int MaxSource = 120;

    /// <summary>
    /// Appended to the description of a call.
    /// </summary>
    public const string CallMarker = "()";

    public static Condition From(IOperation operation)
    {
        // Splitting on null splits on any whitespace and drops empty pieces, so line breaks and
        // indentation collapse to single spaces: "a  &&\n    b" becomes "a && b".
        string source = string.Join(' ', operation.Syntax.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        if (source.Length > MaxSource)
        {
            source = source[..MaxSource] + "…";
        }

        // When Build returns null the condition is Raw with an empty name, so the text is the only
        // information kept.
        return Build(operation) is { } structured ? structured with { Source = source } : new Condition(ConditionKind.Raw, "", source);
    }

    /// <summary>
    /// Peels any mix and depth of conversions, parentheses and awaits, so "(bool)(await ready)"
    /// reduces to the reference to ready.
    /// </summary>
    public static IOperation Unwrap(IOperation operation)
    {
        while (true)
        {
            switch (operation)
            {
                case IConversionOperation conversion:
                    operation = conversion.Operand;
                    break;
                case IParenthesizedOperation parenthesized:
                    operation = parenthesized.Operand;
                    break;
                case IAwaitOperation { Operation: var awaited }:
                    operation = awaited;
                    break;
                default:
                    return operation;
            }
        }
    }

    /// <summary>
    /// Returns a short name for an operand, or an empty string for null or any unlisted shape,
    /// which every caller here treats as "cannot be named".
    /// </summary>
    public static string Describe(IOperation? operation)
    {
        operation = operation is null ? null : Unwrap(operation);

        switch (operation)
        {
            case ILocalReferenceOperation local:
                return local.Local.Name;
            case IParameterReferenceOperation parameter:
                return parameter.Parameter.Name;
            // Enum members drop their type, so Status.Active reads as "Active".
            case IFieldReferenceOperation { Field: { ContainingType.TypeKind: TypeKind.Enum } enumeration }:
                return enumeration.Name;
            case IFieldReferenceOperation field:
                // A field reads naturally without its leading underscore.
                return field.Field.Name.TrimStart('_');
            case IPropertyReferenceOperation property:
                // The receiver is left out for static properties and for this, so this.Count is
                // "Count" while order.Customer.Name recurses to "order.Customer.Name"; a receiver
                // that describes as empty also leaves just the property name.
                string receiver = property.Instance is null or IInstanceReferenceOperation
                    ? "" : Describe(property.Instance);

                return receiver.Length == 0 ? property.Property.Name : $"{receiver}.{property.Property.Name}";
            case IInvocationOperation invocation:
                return DescribeCall(invocation) + CallMarker;
            // A null literal has no non-null Value and falls to the empty default; strings get
            // curly quotes and other constants use the invariant culture, so 1.5 is "1.5" and true
            // is "True".
            case ILiteralOperation { ConstantValue: { HasValue: true, Value: { } value } }:
                return value is string text ? $"“{text}”" : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            default:
                return "";
        }
    }

    /// <summary>
    /// Produces the call's name without the CallMarker suffix, which Describe appends.
    /// </summary>
    private static string DescribeCall(IInvocationOperation invocation)
    {
        // A MediatR dispatch is named after the request it sends.
        if (Detectors.FragmentSink.InNamespace(invocation.TargetMethod.ContainingType, "MediatR"))
        {
            // The request is the argument bound to the method's first parameter, so Send(new
            // GetOrder(id)) gives "GetOrder", which Describe turns into "GetOrder()".
            IOperation? request = invocation.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == 0)?.Value;

            if (request is not null && Detectors.FragmentSink.Unwrap(request).Type is INamedTypeSymbol requestType)
            {
                return requestType.Name;
            }
        }

        // Any other call is named after the type it returns when that type is declared in
        // source, looking through a task; otherwise it keeps the method's name.
        ITypeSymbol result = invocation.TargetMethod.ReturnType;

        // Only a Task or ValueTask with exactly one type argument is looked through: Task<Order>
        // becomes Order, while a plain Task stays as it is.
        if (result is INamedTypeSymbol task
            && result.Name is "Task" or "ValueTask" && task.TypeArguments.Length == 1)
        {
            result = task.TypeArguments[0];
        }

        // Special types such as bool, and types not declared in source, fall back to the method
        // name, so an IsReadyAsync returning Task<bool> gives "IsReadyAsync" and a call returning
        // a source-declared Order gives "Order".
        return result is INamedTypeSymbol { SpecialType: SpecialType.None } named
            && named.Locations.Any(l => l.IsInSource)
                ? named.Name
                : invocation.TargetMethod.Name;
    }

    /// <summary>
    /// Returns null whenever the shape is not recognised, which leaves From to fall back to Raw.
    /// </summary>
    private static Condition? Build(IOperation operation)
    {
        // Whether the condition was a bool before any conversion or await was looked through.
        bool wasBoolean = operation.Type?.SpecialType == SpecialType.System_Boolean;

        operation = Unwrap(operation);

        switch (operation)
        {
            // If the operand cannot be structured, the guard fails and no later case matches a
            // unary operation, so "!x" over an unrecognised x ends as Raw.
            case IUnaryOperation { OperatorKind: UnaryOperatorKind.Not } negation when Build(negation.Operand) is { } inner:
                return Negate(inner);
            case IIsPatternOperation pattern:
                return FromPattern(pattern.Pattern, Subject(pattern));
            case IBinaryOperation binary:
                return FromBinary(binary);
            case IInvocationOperation or IPropertyReferenceOperation or ILocalReferenceOperation or IParameterReferenceOperation or IFieldReferenceOperation:
                // Bare members count only when boolean; the type seen before unwrapping matters
                // for "await IsReadyAsync()", where the await is bool but the unwrapped call
                // returns Task<bool>. Other members break out to null.
                if (!wasBoolean && operation.Type?.SpecialType != SpecialType.System_Boolean)
                {
                    break;
                }

                string name = Describe(operation);
                return name is { Length: > 0 }
                    ? new Condition(ConditionKind.Truthy, name, "")
                    : null;
        }

        return null;
    }

    /// <summary>
    /// The subject is the variable the pattern declares, if any, so "x is Order order" reads as
    /// "order"; otherwise, including a discard, it is the tested value as described.
    /// </summary>
    private static string Subject(IIsPatternOperation pattern)
    {
        return pattern.Pattern switch
        {
            IDeclarationPatternOperation declaration => declaration.DeclaredSymbol?.Name,
            IRecursivePatternOperation { DeclaredSymbol: { } symbol } => symbol.Name,
            _ => null,
        } ?? Describe(pattern.Value);
    }

    /// <summary>
    /// An empty subject means nothing could be named, so no condition is built.
    /// </summary>
    private static Condition? FromPattern(IPatternOperation pattern, string subject)
    {
        if (subject.Length == 0)
        {
            return null;
        }

        switch (pattern)
        {
            // "x is null" becomes IsNull; "x is not null" arrives through the negated case and
            // flips to IsNotNull.
            case IConstantPatternOperation { Value.ConstantValue: { HasValue: true, Value: null } }:
                return new Condition(ConditionKind.IsNull, subject, "");
            case INegatedPatternOperation { Pattern: var inner }:
                return FromPattern(inner, subject) is { } negated ? Negate(negated) : null;
            // Any recursive or declaration pattern counts as not-null, so "x is { Count: > 0 }" is
            // reported only as x being not null, without its property tests.
            case IRecursivePatternOperation:
            case IDeclarationPatternOperation:
                return new Condition(ConditionKind.IsNotNull, subject, "");
            // A constant pattern such as "status is Status.Active" becomes the comparison status
            // == Active.
            case IConstantPatternOperation { Value: var value }:
                string expected = Describe(value);

                return expected.Length > 0
                    ? new Condition(ConditionKind.Compare, subject, "") { Operator = "==", Operand = expected }
                    : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Handles the six comparison operators; anything else, such as &amp;&amp; or ||, returns null
    /// and the whole text stays Raw.
    /// </summary>
    private static Condition? FromBinary(IBinaryOperation binary)
    {
        static bool IsNull(IOperation operation)
        {
            operation = Unwrap(operation);
            return operation is ILiteralOperation { ConstantValue.HasValue: true, ConstantValue.Value: null };
        }

        string? symbol = binary.OperatorKind switch
        {
            BinaryOperatorKind.Equals => "==",
            BinaryOperatorKind.NotEquals => "!=",
            BinaryOperatorKind.GreaterThan => ">",
            BinaryOperatorKind.GreaterThanOrEqual => ">=",
            BinaryOperatorKind.LessThan => "<",
            BinaryOperatorKind.LessThanOrEqual => "<=",
            _ => null,
        };

        if (symbol is null)
        {
            return null;
        }

        // A comparison with null on either side becomes a null check on the other side, so "null
        // != order" reads as order being not null.
        if (symbol is "==" or "!=" && (IsNull(binary.LeftOperand) || IsNull(binary.RightOperand)))
        {
            IOperation value = IsNull(binary.LeftOperand) ? binary.RightOperand : binary.LeftOperand;
            string name = Describe(value);

            return name.Length == 0
                ? null
                : new Condition(symbol == "==" ? ConditionKind.IsNull : ConditionKind.IsNotNull, name, "");
        }

        // Both sides must be describable; "count > 0" gives count, ">" and "0", while an
        // arithmetic side describes as empty and drops the whole comparison.
        string left = Describe(binary.LeftOperand), right = Describe(binary.RightOperand);

        return left.Length > 0 && right.Length > 0
            ? new Condition(ConditionKind.Compare, left, "") { Operator = symbol, Operand = right }
            : null;
    }

    /// <summary>
    /// Null checks swap and comparisons take their complement, so "!(a &gt; b)" becomes a &lt;= b
    /// and "&lt;=" reaches the default arm as "&gt;". Any other kind, such as Truthy, toggles its
    /// Negated flag.
    /// </summary>
    private static Condition Negate(Condition condition) => condition.Kind switch
    {
        ConditionKind.IsNull => condition with { Kind = ConditionKind.IsNotNull },
        ConditionKind.IsNotNull => condition with { Kind = ConditionKind.IsNull },
        ConditionKind.Compare => condition with
        {
            Operator = condition.Operator switch
            {
                "==" => "!=",
                "!=" => "==",
                ">" => "<=",
                ">=" => "<",
                "<" => ">=",
                _ => ">",
            },
        },
        _ => condition with { Negated = !condition.Negated },
    };
}
