using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Core.Endpoints;

/// <summary>
/// Turns names and type references into the sentences used in a story.
///
/// The inputs are names taken out of someone's code and written by people who
/// were never meant to read plain language back. Everything here works from that
/// and degrades gracefully: an uncommon name becomes a quiet approximation, never
/// a wrong-looking sentence.
/// </summary>
public static partial class PlainLanguage
{
    /// <summary>
    /// Y counts as a vowel when deciding whether a piece is a word, so "sky" passes. Plural uses
    /// only the first five letters, so "day" becomes "days" but "city" becomes "cities".
    /// </summary>
    private const string Vowels = "aeiouy";

    // A project this size has a few hundred distinct type names; the bound only
    // matters to something that loads very many projects on one machine.
    private const int MaxRemembered = 100_000;

    // Keyed by the spelling alone, so the same name always gives the same answer.
    private static readonly ConcurrentDictionary<string, (string Words, bool HasWords)> Remembered =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Words for a type's full name, as simple a phrase as the name allows.
    ///
    /// Dropping wrapper words such as "Async" is safe only because the name is
    /// still used exactly once, as that one type's label. It must never be reused
    /// as an identifier in generated text, where "FooHandler" and "Foo" would
    /// collide.
    /// </summary>
    public static string Words(string identifier) => Read(identifier).Words;

    /// <summary>
    /// Whether a name read as real English, where <see cref="Words"/> has nothing
    /// better to offer than the name itself.
    /// </summary>
    public static bool HasWords(string identifier) => Read(identifier).HasWords;

    private static (string Words, bool HasWords) Read(string identifier)
    {
        if (Remembered.TryGetValue(identifier, out var remembered))
            return remembered;

        // Clearing everything rather than evicting is enough because every answer is worked out
        // again identically. A clear racing another thread only costs repeated work.
        if (Remembered.Count >= MaxRemembered)
            Remembered.Clear();

        var tokens = Tokens(identifier);

        // A name could not be read as English at all when nothing parsed as a word.
        if (!tokens.Any(IsWord))
            return Remembered[identifier] = (identifier, false);

        // Only trailing wrapper words go, and never the last remaining piece, so "Handler" on its
        // own still reads "handler". For example, "IOrderService" gives "order" and
        // "CreateOrderCommandHandler" gives "create order".
        while (tokens.Count > 1 && Affixes.Contains(tokens[^1]))
            tokens.RemoveAt(tokens.Count - 1);

        return Remembered[identifier] = (string.Join(' ', tokens), true);
    }

    /// <summary>
    /// Whether one piece of a name reads as a word: a known short word, or three or
    /// more letters with a vowel among them.
    /// </summary>
    private static bool IsWord(string token)
    {
        if (ShortWords.Contains(token))
            return true;
        // Pieces are already lower-case here, matching the ordinal word sets. Any digit or symbol
        // rules a piece out, so "utf8" is not a word.
        if (token.Length < 3 || !token.All(char.IsLetter))
            return false;
        return token.Any(c => Vowels.Contains(c));
    }

    /// <summary>
    /// The pieces a name is built from, each lower-cased, with the parts that only
    /// say how a name is wired dropped.
    /// </summary>
    private static List<string> Tokens(string identifier)
    {
        var name = identifier;

        // Everything from the first parameter list, generic argument list or arity mark is cut, so
        // "List`1" and "Map<Key, Value>" keep only their own name.
        var open = name.IndexOfAny(['(', '<', '`']);
        if (open >= 0)
            name = name[..open];

        // Keeps the text after the last namespace, nesting or colon separator. With none, the
        // index is -1 and the whole name stays.
        name = name[(name.LastIndexOfAny(['.', ':', '+']) + 1)..];

        // Splits where a lower-case letter or digit meets a capital, then before the last capital
        // of a run that starts a new word. "GetHTTPResponse" becomes "Get HTTP Response", and
        // "IOrderService" becomes "I Order Service".
        name = Boundary().Replace(name, "$1 $2");
        name = Acronym().Replace(name, "$1 $2");

        var tokens = name.Split([' ', '_', '-'], StringSplitOptions.RemoveEmptyEntries).ToList();
        // A lone leading "I" is dropped as an interface prefix only when more pieces follow. The
        // check runs before lower-casing, so a lower-case "i" piece stays.
        if (tokens.Count > 1 && tokens[0] == "I")
            tokens.RemoveAt(0);

        // Lower-cased so the ordinal sets of short words and wrapper words match.
        return tokens.Select(t => t.ToLowerInvariant()).ToList();
    }

    /// <summary>Puts a capital at the start, which generated sentences all need.</summary>
    public static string Sentence(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Lower-cases the start, for text that has to read as the middle of a sentence.
    /// Text whose second letter is a capital, such as an acronym, keeps its capital.
    /// </summary>
    public static string Lower(string text)
    {
        // Acronyms such as "URL" keep their capital, while "Order" becomes "order".
        if (text.Length == 0 || (text.Length > 1 && char.IsUpper(text[1])))
            return text;
        return char.ToLowerInvariant(text[0]) + text[1..];
    }

    /// <summary>"a" or "an" for the word that follows.</summary>
    public static string Article(string noun) =>
        noun.Length > 0 && "aeiou".Contains(char.ToLowerInvariant(noun[0])) ? "an" : "a";

    /// <summary>
    /// Drops a trailing plural sign, on the last word only.
    /// </summary>
    public static string Singular(string phrase) => MapLastWord(phrase, word =>
        word.EndsWith("ies", StringComparison.Ordinal) && word.Length > 4 ? word[..^3] + "y" :
        word.EndsWith("sses", StringComparison.Ordinal) || word.EndsWith("xes", StringComparison.Ordinal) ||
        word.EndsWith("ches", StringComparison.Ordinal) || word.EndsWith("shes", StringComparison.Ordinal) ? word[..^2] :
        word.EndsWith("ss", StringComparison.Ordinal) || word.EndsWith("us", StringComparison.Ordinal) || word.EndsWith("is", StringComparison.Ordinal) ? word :
        word.EndsWith('s') && word.Length > 3 ? word[..^1] :
        word);

    /// <summary>Adds a plural sign, to the last word only.</summary>
    public static string Plural(string phrase) => MapLastWord(phrase, word =>
        word.EndsWith('y') && word.Length > 1 && !Vowels[..5].Contains(word[^2]) ? word[..^1] + "ies" :
        word.EndsWith('s') || word.EndsWith('x') || word.EndsWith("ch", StringComparison.Ordinal) || word.EndsWith("sh", StringComparison.Ordinal) ? word + "es" :
        word + 's');

    /// <summary>
    /// With no space the split index is 0 and the whole phrase is the last word, so "sales order"
    /// becomes "sales orders".
    /// </summary>
    private static string MapLastWord(string phrase, Func<string, string> map)
    {
        var split = phrase.LastIndexOf(' ') + 1;
        return phrase[..split] + map(phrase[split..]);
    }

    /// <summary>Items joined as a sentence would: "a, b and c".</summary>
    public static string List(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1],
    };

    /// <summary>
    /// The words for a data type, including whether it is a list of them.
    /// </summary>
    public static string Kind(TypeRef type, CodeGraph graph)
    {
        var word = type.Kind switch
        {
            DataKind.Text => "text",
            DataKind.WholeNumber => "whole number",
            DataKind.Number => "number",
            DataKind.YesNo => "yes or no",
            DataKind.Date => "date",
            DataKind.DateTime => "date and time",
            DataKind.Identifier => "reference code",
            DataKind.Money => "amount of money",
            DataKind.File => "file",
            DataKind.Nothing => "nothing",
            DataKind.Choice => Choice(type, graph),
            DataKind.Object => TypeWords(type),
            _ => "",
        };

        // An unnamed kind stays empty rather than turning into "list of s".
        if (!type.IsList || word.Length == 0)
            return word;

        // The checked kinds are words that take their own plural rather than
        // gaining one.
        word = type.Kind switch
        {
            DataKind.Object => "list of " + Plural(word),
            DataKind.Text => "list of text values",
            DataKind.YesNo => "list of yes-or-no values",
            DataKind.Money => "list of amounts of money",
            DataKind.Choice => "list, each " + word,
            _ => "list of " + Plural(word),
        };

        return word;
    }

    /// <summary>
    /// The name of a data type, worked out from its type id, or from its name when
    /// it has none.
    /// </summary>
    public static string TypeWords(TypeRef type) => Words(type.TypeId ?? type.Name);

    private static string Choice(TypeRef type, CodeGraph graph)
    {
        // Falls back when the type has no id, the graph has no shape for it, or the shape lists no
        // choices.
        if (type.TypeId == null || !graph.Shapes.TryGetValue(type.TypeId, out var shape) || shape.Choices.Count == 0)
            return "one of a fixed list";

        // At most six choices are named. With eight, the reader sees six followed by ", …".
        var named = shape.Choices.Take(6).Select(Words).ToList();
        return "one of: " + string.Join(", ", named) + (shape.Choices.Count > 6 ? ", …" : "");
    }

    /// <summary>
    /// One condition, as a short phrase.
    ///
    /// A condition that cannot be classified comes out as that, and says so,
    /// rather than being put together from the wrong parts.
    /// </summary>
    public static string Phrase(Condition condition)
    {
        // Every "()" is removed before splitting, while isCall looks only at the end of the
        // original subject. For example, "order.Customer.Value" gives the name "Value" and the
        // owner "customer", so IsMissing reads "there is no customer".
        var split = condition.Subject.Replace("()", "", StringComparison.Ordinal).Split('.', StringSplitOptions.RemoveEmptyEntries);
        var isCall = condition.Subject.EndsWith("()", StringComparison.Ordinal);
        var name = split.Length == 0 ? "" : split[^1];
        var owner = split.Length > 1 ? Words(split[^2]) : "";

        switch (condition.Kind)
        {
            case ConditionKind.IsMissing:
            case ConditionKind.IsPresent:
                // "Result" and "Value" name what a call produced rather than the
                // data itself, so the emptiness test reads better about its owner.
                var about = name is "Value" or "Result" or "Data" && owner.Length > 0 ? owner : Words(name);
                return condition.Kind == ConditionKind.IsMissing
                    ? $"there is no {about}"
                    : $"there is {Article(about)} {about}";

            case ConditionKind.IsTrue:
                return Truth(name, owner, isCall, condition.Negated);

            case ConditionKind.Compares:
                // The owner's words come first. "cart.Total" compared with ">" and "100" reads
                // "the cart total is more than 100".
                var what = owner.Length > 0 ? "the " + owner + " " + Words(name) : "the " + Words(name);
                var direction = condition.Operator switch
                {
                    "==" => "is",
                    "!=" => "is not",
                    ">" => "is more than",
                    ">=" => "is at least",
                    "<" => "is less than",
                    _ => "is at most",
                };
                return $"{what} {direction} {Operand(condition.Operand ?? "")}";

            case ConditionKind.OnError:
                return "something goes wrong";

            default:
                return "a condition that could not be put into words holds";
        }
    }

    private static string Truth(string name, string owner, bool isCall, bool negated)
    {
        var word = Words(name);

        // A call's result is spoken about the call, so "IsValid()" reads "“is valid” succeeded".
        if (isCall)
            return negated ? $"“{word}” did not succeed" : $"“{word}” succeeded";

        var about = owner.Length > 0 ? "the " + owner : "it";

        // A flag named with a verb is spoken with that verb: "is a collection",
        // "has broken", "can be adjusted".
        var parts = word.Split(' ');
        var rest = string.Join(' ', parts.Skip(1));

        // Success words after "is" speak of "it", whatever the owner is.
        if (parts.Length > 1 && parts[0] == "is")
        {
            // The common-word yes-or-no forms.
            if (rest is "success" or "successful" or "succeeded" or "ok")
                return negated ? "it did not succeed" : "it succeeded";
            return $"{about} {(negated ? "is not" : "is")} {rest}";
        }

        // For example, "HasItems" on "cart", negated, reads "the cart has no items".
        if (parts.Length > 1 && parts[0] == "has")
            return $"{about} {(negated ? "has no" : "has")} {rest}";
        if (parts.Length > 1 && parts[0] == "can")
            return $"{about} {(negated ? "cannot" : "can")} {rest}";

        if (word is "succeeded" or "success")
            return negated ? "it did not succeed" : "it succeeded";

        // A flag with no recognised verb is quoted whole rather than fitted into a sentence.
        return negated ? $"“{word}” does not apply" : $"“{word}” applies";
    }

    /// <summary>
    /// Quoted text, numbers and negative numbers are kept as written. Anything else is read as a
    /// name, so "OrderStatus.Shipped" becomes "shipped".
    /// </summary>
    private static string Operand(string operand) =>
        operand.Length == 0 || operand[0] is '“' || char.IsDigit(operand[0]) || operand[0] == '-'
            ? operand
            : Words(operand);

    [GeneratedRegex("([a-z0-9])([A-Z])")]
    private static partial Regex Boundary();

    [GeneratedRegex("([A-Z]+)([A-Z][a-z])")]
    private static partial Regex Acronym();

    /// <summary>
    /// Names that describe a program rather than anything in the business, so they
    /// are never shown as a plain word.
    /// </summary>
    public static IReadOnlySet<string> TechnicalTerms { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "class", "method", "function", "interface", "async", "await", "null", "void", "string",
        "int", "integer", "bool", "boolean", "guid", "object", "array", "exception", "handler",
        "controller", "repository", "dto", "payload", "json", "http", "lambda", "mediator",
        "middleware", "constructor", "namespace", "enum", "struct", "delegate", "callback",
        "parameter", "argument", "variable", "runtime", "nullable", "endpoint", "cron", "authorize",
        "authorization", "authentication",
    };

    /// <summary>
    /// Short pieces of a name that still count as words.
    /// </summary>
    private static readonly HashSet<string> ShortWords = new(StringComparer.Ordinal)
    {
        "id", "ok", "to", "by", "on", "in", "at", "of", "up", "no", "go",
        "is", "or", "as", "do", "me", "my", "we",
    };

    /// <summary>
    /// Wrapper words around a type, which are safe to drop from a label because the
    /// type keeps its only use. They are not safe as an identifier in generated
    /// text, where "FooHandler" and "Foo" would collide.
    /// </summary>
    private static readonly HashSet<string> Affixes = new(StringComparer.Ordinal)
    {
        "async", "handler", "command", "query", "request", "response", "dto", "controller",
        "service", "impl", "repository", "model", "notification", "event", "behavior", "behaviour",
        "sender", "provider", "manager", "client", "gateway", "factory", "helper", "processor",
        "publisher", "store", "context",
    };
}
