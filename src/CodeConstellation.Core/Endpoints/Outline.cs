namespace CodeConstellation.Core.Endpoints;

/// <summary>One parameter of an endpoint, handler or job, and where the caller supplies it.</summary>
public sealed record OutlineInput(string Name, TypeRef Type, InputSource Source, bool Required)
{
    // Callers spell the last argument both "required:" and "Required:".
    public OutlineInput(string name, TypeRef type, InputSource source, bool required, string? description = null)
        : this(name, type, source, required) => Description = description;

    public string? Description { get; init; }
}

/// <summary>Where an input comes from. Services are supplied by the framework, not the caller.</summary>
public enum InputSource
{
    Unstated,
    Route,
    Query,
    Body,
    Header,
    Form,
    Services,
    FromMessage,
    FromInput,
}

/// <summary>A described data type; project types carry their "T:" id into <c>CodeGraph.Shapes</c>.</summary>
public sealed record TypeRef(DataKind Kind, string Name)
{
    public static TypeRef Unknown { get; } = new(DataKind.None, "");
    public static TypeRef Nothing { get; } = new(DataKind.Nothing, "");

    public string? TypeId { get; init; }
    public bool IsOptional { get; init; }
    public bool IsList { get; init; }
}

/// <summary>The kind of a value. The second spellings are the same values.</summary>
public enum DataKind
{
    None,
    Text,
    Whole,
    Number,
    Flag,
    Calendar,
    Moment,
    Identity,
    Money,
    Bytes,
    Nothing,
    Enum,
    Record,
    WholeNumber = Whole,
    YesNo = Flag,
    Date = Calendar,
    DateTime = Moment,
    Identifier = Identity,
    File = Bytes,
    Choice = Enum,
    Object = Record,
    Model = Record,
}

/// <summary>One business step of a member body, in order. Collections default to empty.</summary>
public sealed record OutlineStep(OutlineStepKind Kind, int Line)
{
    public IReadOnlyList<OutlineArm> Arms { get; init; } = [];
    public IReadOnlyList<OutlineStep> Body { get; init; } = [];
    public IReadOnlyList<DataRef> Reads { get; init; } = [];
    /// <summary>Thing type ids the step works on.</summary>
    public IReadOnlyList<string> Subjects { get; init; } = [];
    /// <summary>The local the result is bound to.</summary>
    public string? Result { get; init; }
    public OutcomeKind? Outcome { get; init; }
    /// <summary>A literal message.</summary>
    public string? Text { get; init; }
    /// <summary>Called member id, request type id, or "B:" id.</summary>
    public string? TargetId { get; init; }
    /// <summary>Thing id of the result.</summary>
    public string? Yields { get; init; }
    public ExternalCall? External { get; init; }
    /// <summary>The step tests who the caller is.</summary>
    public bool AboutCaller { get; init; }
}

public enum OutlineStepKind
{
    Call,
    Ask,
    Publish,
    External,
    Throw,
    Return,
    Branch,
    Loop,
    Represent,
    BackgroundHandOver,
}

/// <summary>One alternative of a branch; a null condition is the else arm.</summary>
public sealed record OutlineArm(Condition? Condition, IReadOnlyList<OutlineStep> Steps);

/// <summary>A classified guard. Source is the original code text (shortened).</summary>
public sealed record Condition(ConditionKind Kind, string Subject, string Source)
{
    public string? Operator { get; init; }
    public string? Operand { get; init; }
    public bool Negated { get; init; }
}

/// <summary>The kind of a guard. The second spellings are the same values.</summary>
public enum ConditionKind
{
    Raw,
    IsNull,
    IsNotNull,
    Truthy,
    Compare,
    Exception,
    Neutral = Raw,
    IsMissing = IsNull,
    Nullness = IsNull,
    IsPresent = IsNotNull,
    IsTrue = Truthy,
    Compares = Compare,
    Literal = Compare,
    OnError = Exception,
}

/// <summary>How a member can end.</summary>
public enum OutcomeKind
{
    Ok,
    Missing,
    Invalid,
    Forbidden,
    Failed,
    Custom,
}

/// <summary>A parameter or local root plus a dotted property path; Argument is -1 for the receiver.</summary>
public sealed record DataRef(string Root, string Path, int Argument);

/// <summary>A call at the application's edge; Operation is the method name.</summary>
public sealed record ExternalCall(ExternalCategory Category, string Operation);

public enum ExternalCategory
{
    Database,
    Http,
    Email,
    Messaging,
    Storage,
    Cache,
}

/// <summary>The public parts of a project type, or the names of an enum (Choices).</summary>
public sealed record DataShape(string TypeId)
{
    public IReadOnlyList<string> Choices { get; init; } = [];
    public IReadOnlyList<DataPart> Parts { get; init; } = [];
    public bool Validated { get; init; }
}

public sealed record DataPart(string Name, TypeRef Type, bool Required)
{
    public string? Summary { get; init; }
}

public enum TouchKind
{
    Reads,
    Sets,
    Creates,
}
