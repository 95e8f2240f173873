namespace CodeConstellation.App.Components.Shared;

/// <summary>The trust marks: worked out as likely, or not followed in the code.</summary>
public enum MarkerKind
{
    May,
    NotWorkedOut
}
