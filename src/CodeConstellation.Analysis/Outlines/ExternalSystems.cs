using CodeConstellation.Core.Endpoints;
using Microsoft.CodeAnalysis;

namespace CodeConstellation.Analysis.Outlines;

/// <summary>
/// Namespace-prefix classification of framework/resource calls, for both the
/// integration edges (a resource the hosting service touches) and the flow-map
/// <c>external</c> nodes (a resource a flow touches). Matching is by the called
/// method's containing namespace, so it resolves through this codebase's own
/// wrappers (a Dapper extension method, a typed HttpClient service) deterministically.
/// </summary>
internal static class ExternalSystems
{
    /// <summary>
    /// Prefixes are matched on whole namespace segments.
    /// </summary>
    private static readonly (string Prefix, ExternalCategory Category)[] Table =
    [
        ("Microsoft.EntityFrameworkCore", ExternalCategory.Database), ("Dapper", ExternalCategory.Database),
        ("System.Data", ExternalCategory.Database), ("Microsoft.Data", ExternalCategory.Database),
        ("Npgsql", ExternalCategory.Database), ("MySqlConnector", ExternalCategory.Database),
        ("MongoDB", ExternalCategory.Database), ("Microsoft.Azure.Cosmos", ExternalCategory.Database),

        ("System.Net.Http", ExternalCategory.Http), ("Refit", ExternalCategory.Http),
        ("RestSharp", ExternalCategory.Http), ("Flurl", ExternalCategory.Http), ("Grpc", ExternalCategory.Http),

        ("System.Net.Mail", ExternalCategory.Email), ("SendGrid", ExternalCategory.Email), ("MailKit", ExternalCategory.Email),

        ("MassTransit", ExternalCategory.Messaging), ("Azure.Messaging", ExternalCategory.Messaging),
        ("RabbitMQ", ExternalCategory.Messaging), ("Confluent.Kafka", ExternalCategory.Messaging),
        ("NServiceBus", ExternalCategory.Messaging), ("Amazon.SQS", ExternalCategory.Messaging),

        ("Azure.Storage", ExternalCategory.Storage), ("Amazon.S3", ExternalCategory.Storage),

        ("Microsoft.Extensions.Caching", ExternalCategory.Cache), ("StackExchange.Redis", ExternalCategory.Cache),
    ];

    /// <summary>
    /// Matched against the simple type name, and only when the namespace is exactly System.IO, not
    /// a sub-namespace.
    /// </summary>
    private static readonly HashSet<string> FileTypes =
    [
        "File", "Directory", "FileStream", "FileInfo", "DirectoryInfo", "StreamWriter", "StreamReader",
    ];

    public static ExternalCall? Classify(IMethodSymbol target)
    {
        // An extension method called in reduced form has its receiver folded in; ReducedFrom gives
        // back the static definition, so its declaring namespace (e.g. Dapper's) is the one
        // classified.
        var method = target.ReducedFrom ?? target;
        var nsSymbol = method.ContainingType?.ContainingNamespace;
        // Methods with no containing type or declared in the global namespace have no prefix to
        // match and stay unclassified.
        if (nsSymbol is null || nsSymbol.IsGlobalNamespace) return null;
        var ns = nsSymbol.ToDisplayString();

        // File system lives under the catch-all System.IO, so it is matched by the
        // accessing type rather than a prefix (a System.Net stream is not a file).
        if (ns == "System.IO")
            return FileTypes.Contains(method.ContainingType!.Name)
                ? new ExternalCall(ExternalCategory.Storage, method.Name)
                : null;

        // First matching prefix wins, in table order. The dot check keeps "Grpc" from matching a
        // namespace like "GrpcTools" while still matching "Grpc.Net.Client"; "System.Data" matches
        // itself and "System.Data.SqlClient".
        foreach (var (prefix, category) in Table)
            if (ns.StartsWith(prefix, StringComparison.Ordinal) &&
                (ns.Length == prefix.Length || ns[prefix.Length] == '.'))
                return new ExternalCall(category, method.Name);
        return null;
    }
}
