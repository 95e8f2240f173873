namespace CodeConstellation.Core.Graph;

/// <summary>
/// What a node is. The order is shown (legend) and sent to the renderer as a number; Method to
/// Event must stay one contiguous range.
/// </summary>
public enum NodeKind
{
    Solution,
    Application,
    Project,
    Package,
    ExternalDependency,
    Namespace,
    Class,
    Record,
    Struct,
    Interface,
    Enum,
    Delegate,
    Method,
    Constructor,
    Property,
    Field,
    Event,
    Endpoint,
    HttpEndpoint,
    Entrypoint,
    Operation,
    Message,
    Database,
    ExternalService,
}

/// <summary>
/// How two nodes relate. The detectors, the legend and the filter use different sets of names
/// for different things, so every name is its own value; the order is shown and sent as a number.
/// </summary>
public enum EdgeKind
{
    References,
    ProjectReference,
    ProjectReferences,
    DependsOn,
    PackageReference,
    PackageReferences,
    Inherits,
    Implements,
    Uses,
    TypeReference,
    Calls,
    Reaches,
    Registers,
    Registration,
    RegistersService,
    RegisteredAs,
    DependencyInjection,
    InjectedInto,
    RequestHandler,
    NotificationHandler,
    Handles,
    HandlesMessage,
    HandledBy,
    Dispatch,
    Sends,
    Publishes,
    PublishedTo,
    Rest,
    RoutesTo,
    Fires,
}

/// <summary>The parts a type plays in the mediator pipeline.</summary>
[Flags]
public enum NodeRoles
{
    None = 0,
    Request = 1,
    Notification = 2,
    Middleware = 4,
}
