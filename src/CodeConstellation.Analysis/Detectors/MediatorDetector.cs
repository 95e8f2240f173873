using System.Diagnostics.CodeAnalysis;
using CodeConstellation.Core.Graph;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace CodeConstellation.Analysis.Detectors;

/// <summary>
/// MediatR: requests and notifications connect a sender and its handlers only through the message type.
///
/// Each handler type gets an edge from the message type it handles; pipeline behaviors, requests and
/// notifications get a role. Each <c>Send</c>/<c>Publish</c>/<c>CreateStream</c> call gets a
/// <see cref="EdgeKind.Dispatch"/> edge from its owner to the static type of the dispatched message,
/// when that type is a class or struct.
/// </summary>
[SuppressMessage(
    "Performance",
    "CA1812:Avoid uninstantiated internal classes",
    Justification = "Instantiated by the project fragment — the only consumer of every detector.")]
internal sealed class MediatorDetector : IEdgeDetector
{
    private const string Namespace = "MediatR";

    public void VisitType(INamedTypeSymbol type, string typeId, FragmentSink sink)
    {
        // Interfaces and other kinds are skipped, so an interface that extends a handler contract
        // gets no edge or role.
        if (type.TypeKind is not TypeKind.Class and not TypeKind.Struct)
        {
            return;
        }

        // AllInterfaces includes inherited ones, so a handler deriving from a base handler still
        // gets its edges.
        foreach (var contract in type.AllInterfaces.Where(i => FragmentSink.InNamespace(i, Namespace)))
        {
            switch (contract.Name)
            {
                // TRequest → the handler's own type.
                case "IRequestHandler" or "IStreamRequestHandler":
                    // The edge runs message → handler, so a Dispatch edge into the same message id
                    // completes sender → message → handler.
                    sink.AddEdge(FragmentSink.IdOf(contract.TypeArguments[0])!, typeId, EdgeKind.RequestHandler);
                    break;
                // TNotification → the handler's own type.
                case "INotificationHandler":
                    sink.AddEdge(FragmentSink.IdOf(contract.TypeArguments[0])!, typeId, EdgeKind.NotificationHandler);
                    break;
                case "IPipelineBehavior" or "IStreamPipelineBehavior":
                    sink.AddRole(typeId, NodeRoles.Middleware);
                    break;
                case "IRequest" or "IBaseRequest" or "IStreamRequest":
                    sink.AddRole(typeId, NodeRoles.Request);
                    break;
                case "INotification":
                    sink.AddRole(typeId, NodeRoles.Notification);
                    break;
            }
        }
    }

    public void VisitOperation(IOperation operation, string ownerId, FragmentSink sink)
    {
        if (operation is not IInvocationOperation call
            || call.TargetMethod.Name is not ("Send" or "Publish" or "CreateStream")
            || !FragmentSink.InNamespace(call.TargetMethod.ContainingType, Namespace))
        {
            return;
        }

        // Matched by parameter ordinal rather than position, which stays correct with named
        // arguments and for extension methods whose first parameter is the receiver.
        var argument = call.Arguments.FirstOrDefault(a => a.Parameter?.Ordinal == 0)?.Value;
        // Unwrapping removes the conversion to the parameter type, so the message's own static
        // type is used; interface-typed or generic-parameter arguments give no edge.
        if (argument is not null
            && FragmentSink.Unwrap(argument).Type is INamedTypeSymbol { TypeKind: TypeKind.Class or TypeKind.Struct } dispatchedType)
        {
            // The dispatched type's own id — the same id the handler edges start from.
            sink.AddEdge(ownerId, FragmentSink.IdOf(dispatchedType)!, EdgeKind.Dispatch);
        }
    }
}
