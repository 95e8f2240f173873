namespace CodeConstellation.Core.Endpoints;

/// <summary>
/// One part of one type that a member touches, and the kind of touch.
/// </summary>
public sealed record DataTouch(string TypeId, string Part, TouchKind Kind);

/// <summary>Every part of our own data one member creates, reads or changes.</summary>
public sealed record MemberTouches(string OwnerId, IReadOnlyList<DataTouch> Touches);
