/*
 * Bundles an endpoint id, a thing name and ordered step ids.
 */
namespace CodeConstellation.App.Components.Information;

using System.Collections.Generic;

/// <summary>
/// Record equality compares StepIds by list reference, not contents.
/// </summary>
public sealed record StoryRequest(
    string EndpointId,
    string ThingName,
    IReadOnlyList<string> StepIds);
