using CodeConstellation.Core.Endpoints;

namespace CodeConstellation.App.Components.Shared;

/// <summary>The one shared palette: what each kind of meaning is drawn with, coloured and called.</summary>
public static class Semantic
{
    private const string Sky = "#7dd3fc", Aurora = "#34d399", Amber = "#fbbf24", Rose = "#fb5a74", Orange = "#f97316",
        Accent = "#a78bfa", Nebula = "#c4b5fd", Teal = "#2dd4bf", Mist = "#9a9aaa", Problem = "#fda4af";

    /// <summary>The verb an endpoint's action is listed under, and its colour.</summary>
    public static (string Verb, string Colour) Of(EndpointAction action) => action switch
    {
        EndpointAction.View => ("Reads", Sky),
        EndpointAction.Create => ("Creates", Aurora),
        EndpointAction.Change => ("Changes", Amber),
        EndpointAction.Remove => ("Removes", Rose),
        EndpointAction.Page => ("Page", Accent),
        _ => ("Other", Mist)
    };

    /// <summary>The icon and colour of who may use an endpoint.</summary>
    public static (string Icon, string Colour) Of(AccessKind kind) => kind switch
    {
        AccessKind.Public => ("door", Aurora),
        AccessKind.Authenticated => ("key", Sky),
        AccessKind.AuthorisedRoles => ("key", Accent),
        AccessKind.AuthorisedPolicy => ("vault", Nebula),
        AccessKind.Restricted => ("warning", Amber),
        AccessKind.Unspecified => ("question", Problem),
        _ => ("cog-clock", Mist)
    };

    /// <summary>The icon, colour and word of a kind of step.</summary>
    public static (string Icon, string Colour, string Word) Of(StepKind kind) => kind switch
    {
        StepKind.Request => ("arrow-right", Sky, "Request"),
        StepKind.User => ("door", Sky, "Someone"),
        StepKind.Access => ("key", Accent, "Who may"),
        StepKind.Call => ("arrow-up-right", Mist, "Step"),
        StepKind.Decision => ("branch", Orange, "Decision"),
        StepKind.Loop => ("restart", Orange, "Repeats"),
        StepKind.Command => ("pencil", Accent, "Command"),
        StepKind.Read => ("eye", Teal, "Reads"),
        StepKind.Save => ("database", Amber, "Saves"),
        StepKind.Outside => ("arrow-up-right", Sky, "Outside"),
        StepKind.Event => ("handover", Aurora, "Event"),
        StepKind.Queue => ("handover", Aurora, "Queue"),
        StepKind.Response => ("arrow-left", Sky, "Reply"),
        StepKind.End => ("check", Mist, "End"),
        StepKind.Gap => ("question", Rose, "Not worked out"),
        _ => ("arrow-right", Mist, kind.ToString())
    };

    /// <summary>What is done to stored information, by its strongest flag: remove, change, add, read.</summary>
    public static (string Icon, string Colour, string Word) Of(DataAccess access) =>
        access.HasFlag(DataAccess.Delete) ? ("trash", Rose, "Removes")
        : access.HasFlag(DataAccess.Update) ? ("pencil", Amber, "Changes")
        : access.HasFlag(DataAccess.Create) ? ("plus", Amber, "Adds")
        : access.HasFlag(DataAccess.Read) ? ("eye", Teal, "Reads")
        : ("question", Mist, "Touches");

    /// <summary>The icon of what starts background work.</summary>
    public static string Of(StartKind kind) => kind switch
    {
        StartKind.Host => "cog-clock",
        StartKind.Process => "play",
        StartKind.Trigger => "cog-clock",
        StartKind.Message => "handover",
        StartKind.Queued => "handover",
        _ => "cog-clock"
    };

    /// <summary>The colour of a way a story ends.</summary>
    public static string Of(OutcomeKind kind) => kind switch
    {
        OutcomeKind.Ok => Aurora,
        OutcomeKind.Missing => Amber,
        OutcomeKind.Invalid => Orange,
        OutcomeKind.Forbidden or OutcomeKind.Failed => Rose,
        _ => Mist
    };
}
