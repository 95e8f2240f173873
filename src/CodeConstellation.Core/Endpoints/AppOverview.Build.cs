/*
 * Builds the at-a-glance summary of an application from the endpoint catalog and the stored-data
 * catalog: one sentence saying what it does, endpoint and background counts per group, the kinds
 * of data kept, and how many stories were followed in full. flowOf is asked once per entry,
 * endpoints and background work alike.
 */
namespace CodeConstellation.Core.Endpoints;

public sealed partial record AppOverview
{
    /// <summary>The application at a glance, composed from the two catalogs; flows only say which stories were followed in part.</summary>
    public static AppOverview Build(string solutionName, EndpointCatalog endpoints, StoredCatalog stored, Func<string, EndpointFlow?> flowOf)
    {
        var entries = endpoints.Groups.Concat(endpoints.Background).SelectMany(g => g.Entries).ToList();
        // Only a flow that exists and says Partial is false counts as followed in full; a null
        // flow counts as partial.
        var partial = entries.Where(e => flowOf(e.Id) is not { Partial: false }).ToList();

        var does = new List<string>
        {
            endpoints.Total == 1 ? "offers one endpoint" : $"offers {endpoints.Total} endpoints",
        };
        if (endpoints.BackgroundTotal > 0)
            does.Add($"does {StartWords.Count(endpoints.BackgroundTotal)} on its own");
        // At most three kinds are named; with five kinds, two plurals are replaced by "2 more
        // kinds of information".
        var kept = stored.Things.Take(3).Select(t => PlainLanguage.Plural(t.Name)).ToList();
        if (stored.Things.Count > 3)
            kept.Add($"{stored.Things.Count - 3} more kinds of information");
        if (kept.Count > 0)
            does.Add("keeps " + PlainLanguage.List(kept));

        // NoRestrictions looks only at endpoints, not background work, and is true when there are
        // no endpoints at all.
        return new AppOverview
        {
            Name = solutionName,
            Sentence = $"{(solutionName.Length > 0 ? solutionName : "This application")} {PlainLanguage.List(does)}.",
            Endpoints = endpoints.Total,
            Background = endpoints.BackgroundTotal,
            Groups = endpoints.Groups.Select(g => new OverviewGroup(g.Name, g.Entries.Count, g.Entries)).ToList(),
            BackgroundGroups = endpoints.Background.Select(g => new OverviewGroup(g.Name, g.Entries.Count, g.Entries)).ToList(),
            Things = stored.Things.Select(t => new OverviewThing(t.Id, t.Name, t.TechnicalName)
            {
                OpenToAnyone = t.OpenToAnyone,
                ChangedBy = t.ChangedBy,
                ReadBy = t.ReadBy,
                ChangedByBackground = t.ChangedByBackground,
                ReadByBackground = t.ReadByBackground,
            }).ToList(),
            UnnamedUses = stored.Unnamed.Count,
            NoRestrictions = endpoints.Groups.SelectMany(g => g.Entries)
                .All(e => e.Access.Kind is AccessKind.Public or AccessKind.Unspecified),
            Access = endpoints.Access,
            Coverage = new Coverage(entries.Count - partial.Count, partial.Count, partial),
        };
    }
}
