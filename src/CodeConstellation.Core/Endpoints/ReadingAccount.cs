namespace CodeConstellation.Core.Endpoints;

/// <summary>One line of wording shown to a reader, with anything said more fully below it.</summary>
public sealed record AccountLine(string Title, string Detail);

/// <summary>
/// The statements a reader should be handed about what the picture can be
/// trusted to say, kept beside the code that produces it.
///
/// These are not promises about an external system. They are about the
/// worked-out story itself, and what the reader needs to know to use it.
/// </summary>
public static class ReadingAccount
{
    /// <summary>
    /// Lines that mean something other than what they read like, which are
    /// explained where they appear rather than crowding the picture.
    /// </summary>
    public const string PictureKey =
        "Read from the code on this machine. Dashed and “may”: likely, not certain. "
        + "“Not worked out”: the code could not be followed there. “No check found”: nothing in the code read restricts it.";

    /// <summary>Things a reader should believe, in the order they should believe them.</summary>
    public static IReadOnlyList<AccountLine> TrustLines { get; } =
    [
        new("Stays on this machine", "Your code is read here. Nothing is sent anywhere."),
        new("Read by fixed rules", "The same code always gives the same answer."),
        new("Never guesses", "What cannot be followed is shown as not worked out."),
    ];

    /// <summary>The longer statements, in the order they appear under the picture.</summary>
    public static IReadOnlyList<AccountLine> Paragraphs { get; } =
    [
        new("It reads the code; it does not run it.",
            "Everything shown was worked out by reading the code on this machine. Nothing is started, nothing is sent anywhere, and the same code always gives the same answer."),
        new("It shows what can happen, not how often.",
            "A story lists every step the code can take and every way it can end. It cannot tell you which of them happens most, or whether one ever happens in practice."),
        new("It stops at the application's edge.",
            "Stored information, other systems, email and message queues appear as named steps on the outside. What happens inside them is not part of the story."),
        new("A gap is shown as a gap.",
            "Where the code hands over to something that could not be followed, the step is marked “not worked out”. It is never filled in with a guess."),
        new("“May” means likely, not certain.",
            "Some links are worked out from what happens around them, not read from a single line. Those are marked “may” and drawn dashed."),
        new("The wording comes from the code.",
            "Names and sentences are made from the names people gave things in the code and the descriptions they wrote beside them. Better names there make better stories here."),
        new("Who is allowed is what the code says.",
            "It reports the restriction written in the code. It does not judge whether that is right or enough, and it cannot see restrictions applied in front of the application. “No check found” means nothing in the code that was read restricts it."),
        new("Background work is shown as able to happen.",
            "Work the application starts by itself is listed with what starts it. Whether and how often it runs is not something the code can tell. Work done while the application starts up is only found where it is written as work of its own."),
    ];
}
