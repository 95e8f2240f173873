namespace CodeConstellation.Core.Endpoints;

/// <summary>The access levels that apply to one endpoint, innermost first.</summary>
public sealed record AccessDeclaration(IReadOnlyList<AccessLevel> Levels);

/// <summary>
/// One place access is written. Opens means anonymous access is allowed; Requirements all apply;
/// Unreadable notes a check that cannot be put into words.
/// </summary>
public sealed record AccessLevel(AccessSource Source)
{
    public bool Opens { get; init; }
    public IReadOnlyList<AccessRequirement> Requirements { get; init; } = [];
    public string? Unreadable { get; init; }
    /// <summary>The controller name or route group prefix; only for <see cref="AccessSource.Controller"/>.</summary>
    public string? GroupName { get; init; }
    public string? FilePath { get; init; }
    public int Line { get; init; }
}

public enum AccessSource
{
    Action,
    Controller,
    Global,
}

public sealed record AccessRequirement(RequirementKind Kind, IReadOnlyList<string> Values)
{
    public static AccessRequirement SignedIn { get; } = new(RequirementKind.SignedIn, []);
}

public enum RequirementKind
{
    SignedIn,
    AnyOfRoles,
    NamedPolicy,
}

/// <summary>App-wide authorisation read from start-up code.</summary>
public sealed record AccessSetup
{
    /// <summary>Applies to endpoints with no access written at all.</summary>
    public AccessLevel? Fallback { get; init; }
    /// <summary>What a bare [Authorize] means.</summary>
    public AccessLevel? Default { get; init; }
    public AccessLevel? AllControllers { get; init; }
    public AccessLevel? AllRoutes { get; init; }
    /// <summary>The named policies.</summary>
    public IReadOnlyList<RuleDefinition> Rules { get; init; } = [];

    public bool IsEmpty() => Fallback is null && Default is null && AllControllers is null && AllRoutes is null && Rules.Count == 0;
}

/// <summary>A named policy and its conditions.</summary>
public sealed record RuleDefinition(string Name, IReadOnlyList<RuleCondition> Conditions)
{
    public string? FilePath { get; init; }
    public int Line { get; init; }
}

/// <summary>Detail is "roles", a claim name, or a requirement type name.</summary>
public sealed record RuleCondition(RuleConditionKind Kind, string Detail, IReadOnlyList<string> Values);

public enum RuleConditionKind
{
    Authenticated,
    RolesAndProvider,
    Claim,
    Named,
    Unrecognized,
}
