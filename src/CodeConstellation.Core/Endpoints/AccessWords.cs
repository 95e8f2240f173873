using System.Globalization;

namespace CodeConstellation.Core.Endpoints;

/// <summary>The words for who may use an endpoint: headings, counts, and the statement an entry carries.</summary>
public static class AccessWords
{
    /// <summary>Text set in curly quotes: “text”.</summary>
    public static string Quote(string text) => "“" + text + "”";

    /// <summary>The heading for one kind of access, as a list or menu shows it.</summary>
    public static string Heading(AccessKind kind) => kind switch
    {
        AccessKind.Public => "Open to anyone",
        AccessKind.Authenticated => "Anyone signed in",
        AccessKind.AuthorisedRoles => "Only certain roles",
        AccessKind.AuthorisedPolicy => "Only who a rule allows",
        AccessKind.Restricted => "A check that could not be read",
        AccessKind.Unspecified => "No check found",
        _ => "Started by the application",
    };

    public static string RoleHeading(string name) => "Role " + Quote(name);

    public static string RuleHeading(string name, bool technical) => "Rule " + Quote(technical ? name : PlainLanguage.Words(name));

    /// <summary>A count of endpoints with one kind of access: "3 open to anyone".</summary>
    public static string Figure(AccessKind kind, int count) => kind switch
    {
        AccessKind.Public => $"{count} open to anyone",
        AccessKind.Authenticated => $"{count} for anyone signed in",
        AccessKind.AuthorisedRoles => $"{count} limited to roles",
        AccessKind.AuthorisedPolicy => $"{count} limited by rules",
        AccessKind.Restricted => $"{count} with a check that could not be read",
        AccessKind.Unspecified => $"{count} with no check found",
        _ => StartWords.Count(count),
    };

    /// <summary>"a further check at step 3", "further checks at steps 3 and 5".</summary>
    public static string FurtherChecks(IReadOnlyList<int> positions) => positions.Count == 1
        ? $"a further check at step {positions[0]}"
        : "further checks at steps " + PlainLanguage.List(positions.Select(p => p.ToString(CultureInfo.InvariantCulture)).ToList());

    /// <summary>
    /// Who may use an endpoint, from what is written on it (innermost level first) and the app-wide setup.
    /// Anonymous access anywhere opens it; a check that cannot be read makes it restricted; otherwise every
    /// requirement applies, a bare sign-in meaning the default policy when one is set. Nothing written at all
    /// falls to the fallback policy, or else says no check was found.
    /// </summary>
    public static AccessStatement Statement(AccessDeclaration? declaration, AccessSetup? setup, bool controller)
    {
        var levels = (declaration?.Levels ?? []).ToList();
        if (controller && setup?.AllControllers is { } all) levels.Add(all);
        else if (!controller && setup?.AllRoutes is { } routes) levels.Add(routes);
        var fallback = false;
        if (levels.Count == 0 && setup?.Fallback is { } rule)
        {
            levels.Add(rule);
            fallback = true;
        }
        if (levels.Count == 0)
            return new(AccessKind.Unspecified, "No check found", "no [Authorize] found");

        AccessStatement At(AccessLevel level, AccessStatement statement) => statement with
        {
            SourceText = fallback ? "set for everything that says nothing itself" : Where(level),
            FilePath = level.FilePath,
            Line = level.Line,
        };

        if (levels.FirstOrDefault(l => l.Opens) is { } open)
            return At(open, new(AccessKind.Public, "Open to anyone", "[AllowAnonymous]"));
        if (levels.FirstOrDefault(l => l.Unreadable is not null) is { } unread)
            return At(unread, new(AccessKind.Restricted, "A check that could not be read", "a check that could not be read") { Note = unread.Unreadable });

        var requirements = new List<AccessRequirement>();
        foreach (var requirement in levels.SelectMany(l => l.Requirements))
        {
            // A bare sign-in means whatever the default policy asks, when one is set.
            if (requirement.Kind == RequirementKind.SignedIn && setup?.Default is { } standard)
            {
                if (standard.Unreadable is not null)
                    return At(standard, new(AccessKind.Restricted, "A check that could not be read", "[Authorize] with its default rule") { Note = standard.Unreadable });
                requirements.AddRange(standard.Requirements);
            }
            else requirements.Add(requirement);
        }

        var roles = requirements.Where(r => r.Kind == RequirementKind.AnyOfRoles).SelectMany(r => r.Values).Distinct(StringComparer.Ordinal).ToList();
        var rules = requirements.Where(r => r.Kind == RequirementKind.NamedPolicy).SelectMany(r => r.Values).Distinct(StringComparer.Ordinal).ToList();
        var deciding = levels.FirstOrDefault(l => l.Requirements.Count > 0) ?? levels[0];

        var text = roles.Count + rules.Count == 0 ? "Anyone signed in" : "Signed in"
            + (roles.Count == 1 ? ", with the role " + roles[0] : "")
            + (roles.Count > 1 ? ", with one of the roles " + string.Join(", ", roles.Take(roles.Count - 1)) + " or " + roles[^1] : "")
            + (rules.Count > 0 ? (rules.Count == 1 ? ", meeting the rule " : ", meeting the rules ")
                + PlainLanguage.List(rules.Select(r => Quote(PlainLanguage.Words(r))).ToList()) : "");
        var technical = roles.Count + rules.Count == 0 ? "[Authorize]" : string.Join(" ",
            (roles.Count > 0 ? [$"[Authorize(Roles = \"{string.Join(",", roles)}\")]"] : Array.Empty<string>())
            .Concat(rules.Select(r => $"[Authorize(Policy = \"{r}\")]")));
        var kind = roles.Count > 0 ? AccessKind.AuthorisedRoles : rules.Count > 0 ? AccessKind.AuthorisedPolicy : AccessKind.Authenticated;

        return At(deciding, new(kind, text, technical)
        {
            Roles = roles,
            Rules = rules.Select(r => Rule(r, setup?.Rules.FirstOrDefault(d => d.Name == r))).ToList(),
        });
    }

    /// <summary>What background work carries: nobody asks for it.</summary>
    public static AccessStatement NotAsked { get; } = new(AccessKind.NotAsked, "Started by the application itself", "");

    private static string Where(AccessLevel level) => level.Source switch
    {
        AccessSource.Action => "set on the endpoint itself",
        AccessSource.Controller when level.GroupName is { } group => group.EndsWith("Controller", StringComparison.Ordinal)
            ? $"set on the {PlainLanguage.Words(group)} controller"
            : "set on the routes under /" + group.TrimStart('/'),
        AccessSource.Controller => "set on the group it belongs to",
        _ => "set for every controller",
    };

    private static RuleStatement Rule(string name, RuleDefinition? definition) =>
        new(name, PlainLanguage.Words(name), definition is not null, definition?.Conditions.Select(Condition).ToList() ?? [])
        {
            FilePath = definition?.FilePath,
            Line = definition?.Line ?? 0,
        };

    private static string Condition(RuleCondition condition) => condition.Kind switch
    {
        RuleConditionKind.Authenticated => "must be signed in",
        RuleConditionKind.RolesAndProvider => condition.Values.Count == 1
            ? "must hold the role " + Quote(condition.Values[0])
            : "must hold one of the roles " + string.Join(", ", condition.Values.Select(Quote)),
        RuleConditionKind.Claim => condition.Values.Count == 0
            ? $"must have the claim {Quote(condition.Detail)}"
            : $"must have the claim {Quote(condition.Detail)} set to " + string.Join(" or ", condition.Values.Select(Quote)),
        RuleConditionKind.Named => "must be the user " + string.Join(" or ", condition.Values.Select(Quote)),
        _ when condition.Detail.Length > 0 => $"must meet the requirement {Quote(PlainLanguage.Words(condition.Detail))}, which could not be put into words",
        _ => "must meet a condition that could not be read",
    };
}

public sealed partial record AccessFilter
{
    /// <summary>What the narrowing reads as: a kind's heading, "Role “Admin”", or "Rule “…”".</summary>
    public string Label => Kind is { } kind ? AccessWords.Heading(kind)
        : Role is { } role ? AccessWords.RoleHeading(role)
        : Rule is { } rule ? AccessWords.RuleHeading(rule, false)
        : "Everyone";
}
