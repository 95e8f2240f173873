namespace CodeConstellation.Core.Endpoints;

/// <summary>
/// The story of one endpoint or piece of background work. Step "in" is the request, step
/// "access" the access check; divisions hold children by ParentId and are closed unless listed
/// in DefaultExpanded. Partial is true when some step could not be followed.
/// </summary>
public sealed record EndpointFlow(EndpointEntry Entry)
{
    /// <summary>A few sentences.</summary>
    public IReadOnlyList<string> Summary { get; init; } = [];
    public string? Notice { get; init; }
    public IReadOnlyList<FlowStep> Steps { get; init; } = [];
    /// <summary>What must be provided.</summary>
    public IReadOnlyList<DataItem> Inputs { get; init; } = [];
    public IReadOnlyList<ItemTrace> Traces { get; init; } = [];
    public IReadOnlyList<FlowOutcome> Outcomes { get; init; } = [];
    public IReadOnlyCollection<string> DefaultExpanded { get; init; } = [];
    public bool Partial { get; init; }
}

/// <summary>One card on the canvas.</summary>
public sealed record FlowStep(string Id, StepKind Kind, string Label)
{
    /// <summary>The division it sits in; null at the top.</summary>
    public string? ParentId { get; init; }
    /// <summary>Which of the parent's <see cref="Arms"/> it follows; 0 under a division without arms.</summary>
    public int Arm { get; init; }
    public string Explanation { get; init; } = "";
    /// <summary>The walkthrough caption.</summary>
    public string Caption { get; init; } = "";
    /// <summary>The step can refuse the caller.</summary>
    public bool DecidesAccess { get; init; }
    public IReadOnlyList<WorkLink> Starts { get; init; } = [];
    public IReadOnlyList<FlowArm> Arms { get; init; } = [];
    public IReadOnlyList<DataItem> Receives { get; init; } = [];
    /// <summary>On a Response step: what is sent back.</summary>
    public IReadOnlyList<DataItem> Produces { get; init; } = [];
    public OutcomeKind? Outcome { get; init; }
    /// <summary>Stored things the step changes (Save) or reads.</summary>
    public IReadOnlyList<ThingRef> Things { get; init; } = [];
    public string TechnicalName { get; init; } = "";
    public string? NodeId { get; init; }
    public string? FilePath { get; init; }
    public int Line { get; init; }
}

/// <summary>Every kind of step; the UI styles each one.</summary>
public enum StepKind
{
    Request,
    User,
    Access,
    Call,
    Decision,
    Loop,
    Command,
    Read,
    Save,
    Outside,
    Event,
    Queue,
    Response,
    End,
    /// <summary>Something that could not be followed, shown as a gap.</summary>
    Gap,
}

/// <summary>Possibility: one branch of a decision. Reaction: one handler of something published.</summary>
public enum ArmKind
{
    Possibility,
    Reaction,
}

/// <summary>One arm of a decision; Technical is the code text, when there is one.</summary>
public sealed record FlowArm(ArmKind Kind, string Label, string? Technical);

/// <summary>A stored thing a step touches; TypeId is its "T:" id (= StoredThing.Id).</summary>
public sealed record ThingRef(string Name, string TypeId);

/// <summary>Where one input item goes: the steps it reaches and what becomes of it.</summary>
public sealed record ItemTrace(string ItemKey, IReadOnlyList<string> StepIds, Fate Fate);

/// <summary>One way the story can end.</summary>
public sealed record FlowOutcome(OutcomeKind Kind, string Description);

/// <summary>A piece of data; Key is its dotted path (e.g. "order.lines"), Kind its kind in words.</summary>
public sealed record DataItem(string Key, string Name, string Kind)
{
    public IReadOnlyList<DataItem> Parts { get; init; } = [];
    public bool Required { get; init; }
    /// <summary>The shape contains itself; its parts are not repeated.</summary>
    public bool Repeats { get; init; }
    public string? Description { get; init; }
    public string TechnicalName { get; init; } = "";
}

/// <summary>What becomes of an input item.</summary>
[Flags]
public enum Fate
{
    None = 0,
    /// <summary>Reaches stored information.</summary>
    State = 1,
    /// <summary>Passed to an outside system.</summary>
    Outside = 2,
    /// <summary>Part of what is sent back.</summary>
    Decides = 4,
}

/// <summary>The placed steps of a flow, in canvas order, and the links between them.</summary>
public sealed record FlowPlacement(IReadOnlyList<PlacedStep> Steps, IReadOnlyList<FlowLink> Links);

/// <summary>A step at a grid place: Lane across (branches), Row down, Depth of nesting.</summary>
public sealed record PlacedStep(FlowStep Step, int Lane, int Row, int Depth);

/// <summary>A link between two placed steps; ConditionLabel names the arm it follows.</summary>
public sealed record FlowLink(string FromId, string ToId, string? ConditionLabel);
