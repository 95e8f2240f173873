using CodeConstellation.Core.Endpoints;
using CodeConstellation.App.Components.Shared;

namespace CodeConstellation.App.Components.Information;

internal static class InformationStyle
{
    /// <summary>Reads: the colour of reading, so it stands apart from writing.</summary>
    public const string Reads = "#2dd4bf";

    /// <summary>What is done to stored information, in the shared language of meaning.</summary>
    public static (string Icon, string Colour, string Word) Of(DataAccess access) =>
        Semantic.Of(access);

    /// <summary>What the reader is told about one way the data is used: what it does with
    /// this information — reads, adds, changes or removes it.</summary>
    public static IReadOnlyList<string> Sentences(ThingUse use, string thing)
    {
        List<string> lines = [];

        // Flags are checked independently, so one use can yield several sentences in read, add,
        // change, remove order.
        if (use.Access.HasFlag(DataAccess.Read))
            lines.Add($"It reads the {thing} from stored information.");
        if (use.Access.HasFlag(DataAccess.Create))
            lines.Add($"It adds a new {thing}.");
        // PartsUnknown only changes the update wording, warning that any part may change.
        if (use.Access.HasFlag(DataAccess.Update))
            lines.Add(use.PartsUnknown
                ? $"It saves the {thing} again. Which parts it changes could not be seen, so it may change any of them."
                : $"It changes the {thing} and saves it.");
        if (use.Access.HasFlag(DataAccess.Delete))
            lines.Add($"It removes the {thing}.");

        // Any non-default Certainty adds the hedge sentence; only the default value counts as
        // directly observed.
        if (use.Certainty != default)
            lines.Add("This was worked out from what happens around the save, not read from a single step, so treat it as likely rather than certain.");

        // Empty when no known flag is set and Certainty is default.
        return lines;
    }
}
