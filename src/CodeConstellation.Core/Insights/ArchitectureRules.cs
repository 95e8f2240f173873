using System.Text.RegularExpressions;

namespace CodeConstellation.Core.Insights;

/// <summary>The layers a rule may name, the rules every codebase starts with, and how a side of a rule is matched.</summary>
public static class ArchitectureRules
{
    /// <summary>Inner layers first; the names project nodes carry in Layer.</summary>
    public static IReadOnlyList<string> Layers { get; } = ["Domain", "Application", "Infrastructure", "Presentation", "Tests", "Other"];

    /// <summary>Clean architecture: an inner layer never uses an outer one.</summary>
    public static IReadOnlyList<ArchitectureRule> Defaults { get; } =
    [
        new("Domain", "Application"),
        new("Domain", "Infrastructure"),
        new("Domain", "Presentation"),
        new("Application", "Infrastructure"),
        new("Application", "Presentation"),
        new("Infrastructure", "Presentation"),
    ];

    /// <summary>
    /// A test for one side of a rule. A layer name matches a project's layer, or a project or namespace with that
    /// word as one of its dotted parts; anything else is a pattern (<c>*</c> any run, <c>?</c> one character),
    /// case-insensitive, matched against a whole name: a project, a package, or a namespace or any it sits in.
    /// </summary>
    internal static Func<Subject, bool> Selector(string selector)
    {
        if (Layers.Contains(selector, StringComparer.OrdinalIgnoreCase))
        {
            bool HasPart(string name) => name.Split('.').Contains(selector, StringComparer.OrdinalIgnoreCase);
            return s => !s.IsPackage && (string.Equals(s.Layer, selector, StringComparison.OrdinalIgnoreCase) || HasPart(s.Project) || HasPart(s.Namespace));
        }
        var pattern = new Regex("^" + Regex.Escape(selector).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return s => pattern.IsMatch(s.Project) || s.Namespace.Length > 0 && Enclosing(s.Namespace).Any(pattern.IsMatch);
    }

    /// <summary>"A.B.C", "A.B", "A".</summary>
    static IEnumerable<string> Enclosing(string ns)
    {
        for (var end = ns.Length; end > 0; end = ns.LastIndexOf('.', end - 1))
        {
            yield return ns[..end];
        }
    }

    /// <summary>What a rule side is tested against: a project, a package (by its name in Project) or code in a namespace.</summary>
    internal sealed record Subject(string Project, string? Layer, string Namespace, bool IsPackage = false);
}
