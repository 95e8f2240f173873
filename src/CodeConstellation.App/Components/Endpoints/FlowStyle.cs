using CodeConstellation.App.Components.Shared;
using CodeConstellation.Core.Endpoints;

namespace CodeConstellation.App.Components.Endpoints;

/// <summary>
/// How steps of each kind, the kinds of work and what happens to values are drawn and worded.
/// </summary>
internal static class FlowStyle
{
    /// <summary>Every kind of step.</summary>
    public static readonly StepKind[] Kinds = Enum.GetValues<StepKind>();

    /// <summary>The icon, its colour and the word for a kind of step.</summary>
    public static (string Icon, string Tint, string Word) Of(StepKind kind) => Semantic.Of(kind);

    /// <summary>The verb and colour for the kind of work an endpoint stands for.</summary>
    public static (string Verb, string Colour) Of(EndpointAction action) => Semantic.Of(action);

    /// <summary>Says in plain language what happens to a value.</summary>
    public static string FateSentence(Fate fate)
    {
        // Each flag adds its own clause, so a value with several fates gets one sentence listing
        // them in this fixed order.
        var parts = new List<string>();
        if (fate.HasFlag(Fate.State))
        {
            parts.Add("is kept in stored information");
        }
        if (fate.HasFlag(Fate.Outside))
        {
            parts.Add("is passed outside the application");
        }
        if (fate.HasFlag(Fate.Decides))
        {
            parts.Add("is part of what is sent back");
        }

        // A fate with none of these flags set gets the fallback sentence rather than an empty "It
        // ." line.
        return parts.Count > 0
            ? "It " + PlainLanguage.List(parts) + "."
            : "No step that could be followed stores it, passes it on or sends it back.";
    }
}
