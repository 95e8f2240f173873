/*
 * Checks the endpoint story that the flow query builds, both on the sample shop and on small
 * hand-built graphs. One static mediator from the app's registration, using a shared temporary
 * folder, answers every query. Story runs that query synchronously for a node id in the sample
 * graph. Tell builds a graph holding one GET endpoint plus any followed members and their
 * outlines. FlowLayout.Arrange is then given a set of expanded step ids, showing which steps and
 * links appear when a division is opened or closed.
 */
using CodeConstellation.App;
using CodeConstellation.App.Features.Endpoints;
using CodeConstellation.App.Services;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace CodeConstellation.Tests;

[Collection("SampleShop")]
public sealed class FlowTests(SampleShopFixture sample)
{
    /// <summary>The program's own way to a story: the flow query, answered from the story cache.</summary>
    static readonly IMediator Program = new ServiceCollection()
        .AddCodeConstellation(new LaunchOptions(null), Path.Combine(Path.GetTempPath(), "cc-flow-tests")).BuildServiceProvider().GetRequiredService<IMediator>();

    /// <summary>
    /// Blocks on the task so the facts can stay synchronous; the result is null for an id the graph
    /// lacks.
    /// </summary>
    EndpointFlow Story(string id) => Program.Send(new GetEndpointFlowQuery(sample.Graph, id)).GetAwaiter().GetResult();

    /// <summary>
    /// Fails unless the flow has exactly one step of the given kind.
    /// </summary>
    static FlowStep Step(EndpointFlow flow, StepKind kind) => Assert.Single(flow.Steps, s => s.Kind == kind);

    [Fact]
    public void Placing_an_order_is_told_from_the_request_through_its_checks_the_saving_and_the_outside_call()
    {
        var flow = Story("E:POST /orders");

        Assert.Equal("Place an order", flow.Entry.Title);
        Assert.Equal(EndpointAction.Create, flow.Entry.Action);
        Assert.Equal(Known.Yes, flow.Entry.ChangesData);
        // Every endpoint story starts with the incoming request, "in", followed by the access
        // step.
        Assert.Equal(["in", "access"], flow.Steps.Take(2).Select(s => s.Id));
        var request = Assert.Single(flow.Inputs);
        // Input parts are keyed by parameter name and property, for example request.Quantity.
        Assert.Equal(["request.ProductId", "request.Quantity"], request.Parts.Select(p => p.Key));

        var access = flow.Entry.Access;
        Assert.Equal(AccessKind.AuthorisedPolicy, access.Kind);
        var rule = Assert.Single(access.Rules);
        Assert.True(rule.Known);
        Assert.Equal(["must hold the role “customer”"], rule.Conditions);
        // The access step's label is the access text itself.
        Assert.Equal(access.Text, flow.Steps[1].Label);

        var checks = flow.Steps.Where(s => s.Kind == StepKind.Decision).ToList();
        Assert.Equal(2, checks.Count);
        // The first check's condition is put into words, and the fall-through arm is labelled
        // Otherwise.
        Assert.Equal(["If the request quantity is less than 1", "Otherwise"], checks[0].Arms.Select(a => a.Label));
        Assert.Equal("request.Quantity < 1", checks[0].Arms[0].Technical);

        var save = Step(flow, StepKind.Save);
        Assert.Equal("Saves the order", save.Label);
        Assert.Equal("T:SampleShop.Orders.Order", Assert.Single(save.Things).TypeId);
        var outside = Step(flow, StepKind.Outside);
        // The outside call is nested under the Charge the order step.
        Assert.Equal(flow.Steps.Single(s => s.Label == "Charge the order").Id, outside.ParentId);
        Assert.All(flow.Steps, s => Assert.NotEmpty(s.Explanation));
        Assert.Equal(["order"], flow.Steps.Last().Receives.Select(r => r.Key));
        // Outcomes are listed in this order: invalid, missing, then ok.
        Assert.Equal([OutcomeKind.Invalid, OutcomeKind.Missing, OutcomeKind.Ok], flow.Outcomes.Select(o => o.Kind));

        // The quantity is checked, saved, passed outside with the order and sent back with it.
        var quantity = Assert.Single(flow.Traces, t => t.ItemKey == "request.Quantity");
        Assert.Contains(checks[0].Id, quantity.StepIds);
        Assert.Contains(save.Id, quantity.StepIds);
        Assert.Contains(outside.Id, quantity.StepIds);
        // Fate is a flag set: the quantity is stored, sent outside and decides a check, all at
        // once.
        Assert.Equal(Fate.State | Fate.Outside | Fate.Decides, quantity.Fate);
    }

    [Fact]
    public void Background_work_says_what_starts_it()
    {
        // Background work ids start with B:, and the sample has exactly one.
        var id = Assert.Single(sample.Graph.Nodes, n => n.Id.StartsWith("B:", StringComparison.Ordinal)).Id;
        var flow = Story(id);

        Assert.True(flow.Entry.IsBackground);
        Assert.Equal("every 5 minutes", flow.Entry.Start!.Text);
        Assert.Equal("Every 5 minutes", flow.Steps[0].Label);
        Assert.Contains("every 5 minutes", flow.Summary[0]);
        // Background work has no access step.
        Assert.DoesNotContain(flow.Steps, s => s.Id == "access");
        Assert.Contains(flow.Steps, s => s.Kind == StepKind.Loop);
    }

    [Fact]
    public void A_division_opens_and_closes()
    {
        var flow = Story("E:POST /orders");
        var charge = flow.Steps.Single(s => s.Label == "Charge the order");
        var outside = Step(flow, StepKind.Outside);
        var answer = flow.Steps.Last();

        // Adding the charge step's id to the default expanded set opens its division, so the
        // outside call is shown and linked on to the answer.
        var open = FlowLayout.Arrange(flow, new HashSet<string>(flow.DefaultExpanded) { charge.Id });
        Assert.Contains(open.Steps, p => p.Step.Id == outside.Id);
        Assert.Contains(open.Links, l => l.FromId == outside.Id && l.ToId == answer.Id);

        // Without that id, the division is closed: the outside step is hidden and the link goes
        // from the charge step straight to the answer.
        var closed = FlowLayout.Arrange(flow, new HashSet<string>(flow.DefaultExpanded.Where(d => d != charge.Id)));
        Assert.DoesNotContain(closed.Steps, p => p.Step.Id == outside.Id);
        Assert.Contains(closed.Links, l => l.FromId == charge.Id && l.ToId == answer.Id);
        Assert.Equal("in", closed.Steps[0].Step.Id);
    }

    [Fact]
    public void An_id_the_graph_lacks_gives_no_story() =>
        Assert.Null(Story("E:GET /nowhere"));

    // ─── The branches the builder rests on, on small graphs made by hand ───

    static EndpointFlow Tell(params OutlineStep[] steps) => Tell(steps, []);

    /// <summary>
    /// Builds a graph from scratch with one endpoint whose outline is the given steps, plus one
    /// method node and outline for each member, so calls to those ids can be followed.
    /// </summary>
    static EndpointFlow Tell(OutlineStep[] steps, (string Id, OutlineStep[] Steps)[] members)
    {
        // The endpoint node needs both HttpVerb and Route set, matching its E:GET /things id.
        var nodes = new List<GraphNode> { new("E:GET /things", NodeKind.Endpoint, "GET /things", "", "P", "", "a.cs", 1) { HttpVerb = "GET", Route = "/things" } };
        nodes.AddRange(members.Select(m => new GraphNode(m.Id, NodeKind.Method, "Things.Check()", "", "P", "", "a.cs", 9)));
        var outlines = members.ToDictionary(m => m.Id, m => new MemberOutline(m.Id) { Steps = m.Steps });
        outlines["E:GET /things"] = new MemberOutline("E:GET /things") { Steps = steps };
        return Program.Send(new GetEndpointFlowQuery(new CodeGraph { Nodes = nodes, Outlines = outlines }, "E:GET /things")).GetAwaiter().GetResult();
    }

    [Fact]
    public void An_early_return_is_a_way_out_of_a_check_and_the_story_carries_on_otherwise()
    {
        // A branch with a single arm, no else, whose IsNull condition on thing leads to an early
        // Missing return.
        var flow = Tell(
            new OutlineStep(OutlineStepKind.Branch, 2)
            {
                Arms = [new(new Condition(ConditionKind.IsNull, "thing", "thing is null"), [new OutlineStep(OutlineStepKind.Return, 3) { Outcome = OutcomeKind.Missing, Text = "Gone." }])],
            },
            new OutlineStep(OutlineStepKind.Return, 4) { Outcome = OutcomeKind.Ok });

        var check = Step(flow, StepKind.Decision);
        // The IsNull condition reads as "If there is no thing", and the absent else still appears
        // as Otherwise.
        Assert.Equal(["If there is no thing", "Otherwise"], check.Arms.Select(a => a.Label));
        var gone = flow.Steps.Single(s => s.ParentId == check.Id);
        Assert.Equal(OutcomeKind.Missing, gone.Outcome);
        // The return text is quoted without its final full stop: "Gone." becomes “Gone”.
        Assert.Equal("What was asked for is not found: “Gone”.", flow.Outcomes[0].Description);

        var placed = FlowLayout.Arrange(flow, flow.DefaultExpanded.ToHashSet());
        var last = flow.Steps.Last().Id;
        Assert.Contains(new FlowLink(check.Id, gone.Id, "If there is no thing"), placed.Links);
        Assert.Contains(new FlowLink(check.Id, last, "Otherwise"), placed.Links);
        // The early return ends its arm, so no link leaves it.
        Assert.DoesNotContain(placed.Links, l => l.FromId == gone.Id);
        // The way out and the way on sit in different lanes.
        Assert.NotEqual(placed.Steps.Single(p => p.Step.Id == last).Lane, placed.Steps.Single(p => p.Step.Id == gone.Id).Lane);
    }

    [Fact]
    public void A_refusing_throw_in_a_followed_member_ends_the_story_and_is_a_further_check()
    {
        // The endpoint calls a member whose only step throws with a Forbidden outcome; the story
        // follows the call into it.
        var flow = Tell([new OutlineStep(OutlineStepKind.Call, 2) { TargetId = "M:Things.Check" }],
            [("M:Things.Check", [new OutlineStep(OutlineStepKind.Throw, 10) { Outcome = OutcomeKind.Forbidden }])]);

        var end = Step(flow, StepKind.End);
        Assert.True(end.DecidesAccess);
        Assert.Equal(Step(flow, StepKind.Call).Id, end.ParentId);
        // The throw is listed as a further access check, while the access kind stays Unspecified.
        Assert.Equal([end.Id], flow.Entry.Access.FurtherChecks);
        Assert.Equal(AccessKind.Unspecified, flow.Entry.Access.Kind);
    }

    [Fact]
    public void A_switch_gives_one_way_on_per_case_and_a_call_nobody_can_follow_is_a_gap()
    {
        // Each case becomes an equality comparison on order.Status, with the case value as
        // operand.
        static Condition Is(string value) => new(ConditionKind.Compare, "order.Status", "case " + value) { Operator = "==", Operand = value };
        var flow = Tell(
            new OutlineStep(OutlineStepKind.Branch, 2)
            {
                Arms =
                [
                    new(Is("Shipped"), [new OutlineStep(OutlineStepKind.Return, 3) { Outcome = OutcomeKind.Invalid }]),
                    new(Is("Open"), [new OutlineStep(OutlineStepKind.Call, 4) { TargetId = "M:Elsewhere.Run" }]),
                    new(null, []),
                ],
            });

        var choice = Step(flow, StepKind.Decision);
        // The label is built from the last part of order.Status.
        Assert.Equal("Checks the status", choice.Label);
        Assert.Equal(["If the order status is shipped", "If the order status is open", "Otherwise"], choice.Arms.Select(a => a.Label));
        // M:Elsewhere.Run has no node or outline in this graph, so its call becomes a gap on arm
        // 1, the Open case, since arms count from 0.
        Assert.Equal(1, Step(flow, StepKind.Gap).Arm);
        // A gap makes the whole flow partial and gives it a notice.
        Assert.True(flow.Partial);
        Assert.NotNull(flow.Notice);
    }
}
