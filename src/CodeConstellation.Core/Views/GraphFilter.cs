using System.Collections.Immutable;
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Core.Views;

/// <summary>
/// What the reader chose to hide. Equal when the contents are equal (it keys cached stories);
/// <see cref="None"/> is one shared instance, compared by reference in places.
/// </summary>
public sealed record GraphFilter
{
    public static GraphFilter None { get; } = new();

    public bool HideTests { get; init; }
    public bool HideGenerated { get; init; }
    public ImmutableHashSet<NodeKind> HiddenNodeKinds { get; init; } = [];
    public ImmutableHashSet<EdgeKind> HiddenEdgeKinds { get; init; } = [];
    public ImmutableHashSet<string> HiddenAccessibilities { get; init; } = ImmutableHashSet.Create<string>(StringComparer.Ordinal);
    public ImmutableHashSet<string> HiddenProjects { get; init; } = ImmutableHashSet.Create<string>(StringComparer.Ordinal);
    public ImmutableHashSet<string> HiddenNamespaces { get; init; } = ImmutableHashSet.Create<string>(StringComparer.Ordinal);

    /// <summary>Switches on plus hidden entries; 0 means nothing is hidden.</summary>
    public int ActiveCount => (HideTests ? 1 : 0) + (HideGenerated ? 1 : 0) + HiddenNodeKinds.Count + HiddenEdgeKinds.Count
        + HiddenAccessibilities.Count + HiddenProjects.Count + HiddenNamespaces.Count;

    /// <summary>
    /// Whether a node itself is left shown: tests, generated code, and hidden kinds, accessibilities and projects; a
    /// namespace hides the types, members and entries in it.
    /// </summary>
    public bool Allows(GraphNode node) => !(HideTests && node.IsTest) && !(HideGenerated && node.IsGenerated)
        && !HiddenNodeKinds.Contains(node.Kind) && !HiddenAccessibilities.Contains(node.Accessibility)
        && !HiddenProjects.Contains(node.Project)
        && !((node.IsType || node.IsMember || node.IsEntry) && HiddenNamespaces.Contains(node.Namespace));

    public bool Equals(GraphFilter? other) => other is not null && (ReferenceEquals(this, other) ||
        HideTests == other.HideTests && HideGenerated == other.HideGenerated
        && HiddenNodeKinds.SetEquals(other.HiddenNodeKinds) && HiddenEdgeKinds.SetEquals(other.HiddenEdgeKinds)
        && HiddenAccessibilities.SetEquals(other.HiddenAccessibilities) && HiddenProjects.SetEquals(other.HiddenProjects)
        && HiddenNamespaces.SetEquals(other.HiddenNamespaces));

    public override int GetHashCode() => HashCode.Combine(HideTests, HideGenerated, SetHash(HiddenNodeKinds), SetHash(HiddenEdgeKinds),
        SetHash(HiddenAccessibilities), SetHash(HiddenProjects), SetHash(HiddenNamespaces));

    // Order-independent: XOR of the members' hashes, plus the count.
    private static int SetHash<T>(ImmutableHashSet<T> set) => set.Aggregate(set.Count, (h, x) => h ^ set.KeyComparer.GetHashCode(x!));
}
