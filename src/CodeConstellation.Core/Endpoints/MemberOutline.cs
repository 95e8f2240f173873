namespace CodeConstellation.Core.Endpoints;

/// <summary>
/// What goes in, what comes out, and the small business steps in between for one
/// endpoint, method, or command.
/// </summary>
public sealed record MemberOutline(string OwnerId)
{
    /// <summary>What the caller has to supply.</summary>
    public IReadOnlyList<OutlineInput> Inputs { get; init; } = [];

    /// <summary>What goes back. <see cref="TypeRef.Nothing"/> when it has no useful result.</summary>
    public TypeRef Returns { get; init; } = TypeRef.Nothing;

    /// <summary>The steps, in order. Empty when the member could not be opened up this far.</summary>
    public IReadOnlyList<OutlineStep> Steps { get; init; } = [];
}
