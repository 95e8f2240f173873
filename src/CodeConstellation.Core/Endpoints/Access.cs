namespace CodeConstellation.Core.Endpoints;

/// <summary>Who may use one endpoint, in words, with where it is set.</summary>
public sealed record AccessStatement(AccessKind Kind, string Text, string TechnicalText)
{
    /// <summary>Where it is set, e.g. "set on the orders controller"; "" when nowhere.</summary>
    public string SourceText { get; init; } = "";
    /// <summary>Why a restricted check could not be put into words.</summary>
    public string? Note { get; init; }
    public IReadOnlyList<string> Roles { get; init; } = [];
    public IReadOnlyList<RuleStatement> Rules { get; init; } = [];
    public string? FilePath { get; init; }
    public int Line { get; init; }
    /// <summary>Ids of flow steps that can refuse the caller later on.</summary>
    public IReadOnlyList<string> FurtherChecks { get; init; } = [];
}

/// <summary>A named rule (policy) in words; Known is false when its definition was not found.</summary>
public sealed record RuleStatement(string Name, string PlainName, bool Known, IReadOnlyList<string> Conditions)
{
    public string? FilePath { get; init; }
    public int Line { get; init; }
}

/// <summary>
/// What an endpoint asks of the caller. The second spellings are the same values: the UI lists
/// them one spelling per place.
/// </summary>
public enum AccessKind
{
    Public,
    Authenticated,
    AuthorisedRoles,
    AuthorisedPolicy,
    /// <summary>A check is made that could not be put into words.</summary>
    Restricted,
    /// <summary>No check was found; not the same as open.</summary>
    Unspecified,
    /// <summary>Background work: nobody asks for it.</summary>
    NotAsked,
    Whoever = Public,
    AnyoneAuthenticated = Authenticated,
    Named = AuthorisedRoles,
    NeedsSomething = AuthorisedRoles,
    Rule = AuthorisedPolicy,
    Unknown = Unspecified,
}

/// <summary>
/// Narrows lists to one access kind, one role or one rule; all null is no narrowing. Compared by
/// value. <c>Label</c> is written beside AccessWords, in the other part of this record.
/// </summary>
public sealed partial record AccessFilter(AccessKind? Kind, string? Role, string? Rule)
{
    public static AccessFilter None { get; } = new(null, null, null);
}

/// <summary>A role or rule named by endpoints, with how many name it.</summary>
public sealed record AccessName(string Name, string PlainName, bool IsRule, int Count, AccessFilter Filter);

/// <summary>Endpoints per access kind.</summary>
public sealed record AccessCounts(IReadOnlyDictionary<AccessKind, int> ByKind)
{
    public static AccessCounts Empty { get; } = new(new Dictionary<AccessKind, int>());

    public int Of(AccessKind kind) => ByKind.GetValueOrDefault(kind);

    /// <summary>Endpoints open to anyone.</summary>
    public int Anyone => Of(AccessKind.Public);
}
