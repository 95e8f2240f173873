/*
 * Checks the solution analyser and its parts. The shared sample shop graph is checked for its
 * projects, types, members, endpoints, outlines and touched types. A progress reporter cancels a
 * run partway through. A temporary two-project solution, where one project file cannot be parsed,
 * shows that a load failure is reported as a diagnostic while the good project is still read.
 * Hand-built fragments go through the graph assembler, and a small in-memory compilation goes
 * through the fragment builder. Only the first test uses the fixture's graph; the others start
 * their own analyser runs or build their inputs directly.
 */
using CodeConstellation.Analysis;
using CodeConstellation.Core.Analysis;
using CodeConstellation.Core.Endpoints;
using CodeConstellation.Core.Graph;

namespace CodeConstellation.Tests;

/// <summary>
/// The collection attribute puts this class in the SampleShop xUnit collection, so the fixture's
/// analysed sample is built once, shared with the other classes in that collection, and passed to
/// the constructor.
/// </summary>
[Collection("SampleShop")]
public sealed class AnalyzerTests(SampleShopFixture sample)
{
    [Fact]
    public void The_sample_reads_into_its_project_types_members_endpoints_and_background_work()
    {
        var graph = sample.Graph;
        // Warnings are allowed; only an error-level diagnostic fails the read.
        Assert.DoesNotContain(sample.Result.Diagnostics, d => d.Severity == DiagnosticSeverity.Error);
        Assert.Equal(["SampleShop"], graph.Projects);
        Assert.Equal("SampleShop", graph.SolutionName);
        var project = Assert.Single(graph.Nodes, n => n.Kind == NodeKind.Project);
        // This is a lower bound, not an exact count: the sample's single project node must report
        // six or more types.
        Assert.True(project.TypeCount >= 6);
        Assert.Contains(graph.Nodes, n => n.Id == "T:SampleShop.Orders.OrderStore" && n.IsType);
        // A member node points to its type through ContainerId, which holds the type's T: id, and
        // its display name starts with the type name, a dot and the member name.
        Assert.Contains(graph.Nodes, n => n.IsMember && n.ContainerId == "T:SampleShop.Orders.OrderStore" && n.Name.StartsWith("OrderStore.Add(", StringComparison.Ordinal));
        // Endpoints are compared as verb, a space and the route, sorted ordinally so the order in
        // which they were found does not matter.
        Assert.Equal(["GET /orders/{id}", "GET /products", "POST /orders"],
            graph.Nodes.Where(n => n.Kind == NodeKind.Endpoint).Select(n => n.HttpVerb + " " + n.Route).Order(StringComparer.Ordinal));

        var order = Assert.Single(graph.Nodes, n => n is { HttpVerb: "POST", Route: "/orders" });
        // The null-forgiving Access asserts that the endpoint carries access data; at least one of
        // its levels must list a requirement.
        Assert.Contains(order.Access!.Levels, l => l.Requirements.Count > 0);
        var steps = graph.Outlines[order.Id].Steps;
        Assert.Contains(steps, s => s.Kind == OutlineStepKind.Branch);
        Assert.Contains(steps, s => s is { Kind: OutlineStepKind.Call, TargetId: { } target } && target.Contains("PaymentClient.ChargeAsync", StringComparison.Ordinal));
        Assert.Contains(graph.Touches[order.Id].Touches, t => t.TypeId == "T:SampleShop.Orders.PlaceOrder");
        // The HTTP external call may sit in any outline, not only the endpoint's own, so the steps
        // of all outlines are flattened before searching.
        Assert.Contains(graph.Outlines.Values.SelectMany(o => o.Steps), s => s.External?.Category == ExternalCategory.Http);

        // Background work appears as exactly one Operation node, named after its class and execute
        // method.
        var refresher = Assert.Single(graph.Nodes, n => n.Kind == NodeKind.Operation);
        Assert.Equal("StockRefresher.ExecuteAsync", refresher.Name);
        Assert.Null(sample.Result.Cache);
    }

    [Fact]
    public async Task Cancelling_stops_the_run()
    {
        // CancelAt trips this token from inside the progress callback when the Working stage is
        // reported, so the analyser must notice the cancellation after that report.
        using var cancel = new CancellationTokenSource();
        var progress = new CancelAt(AnalysisStage.Working, cancel);
        // ThrowsAny also accepts subclasses such as TaskCanceledException, so either form of
        // cancellation passes.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new MsBuildSolutionAnalyzer().AnalyseAsync(SampleShopFixture.SamplePath, progress, cancel.Token));
        // Last is still Working, so no later stage was reported after the token was cancelled.
        Assert.Equal(AnalysisStage.Working, progress.Last);
    }

    [Fact]
    public async Task A_project_that_cannot_load_comes_back_as_a_diagnostic()
    {
        // Each run gets a fresh temporary folder, and the finally block deletes it even when an
        // assertion fails.
        var root = Directory.CreateTempSubdirectory("cc-analyzer-").FullName;
        try
        {
            Write(root, "Good/Good.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            Write(root, "Good/Thing.cs", "namespace Good; public sealed class Thing { }");
            // The Broken project file stops after an opening PropertyGroup and is not well-formed
            // XML, so it cannot be loaded.
            Write(root, "Broken/Broken.csproj", "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup>");
            var solution = Write(root, "Both.slnx", "<Solution><Project Path=\"Good/Good.csproj\" /><Project Path=\"Broken/Broken.csproj\" /></Solution>");

            // No progress reporter is passed; the run must cope with a null one.
            var result = await new MsBuildSolutionAnalyzer().AnalyseAsync(solution, null, CancellationToken.None);

            // Both projects are listed, sorted by name rather than in solution order, even though
            // Broken failed; IncompleteProjects names the one that did not load.
            Assert.Equal(["Broken", "Good"], result.Graph.Projects);
            Assert.Equal(["Broken"], result.Graph.IncompleteProjects);
            Assert.Contains(result.Graph.Nodes, n => n.Id == "T:Good.Thing");
            Assert.Contains(result.Diagnostics, d => d is { Severity: DiagnosticSeverity.Error, Project: "Broken" });
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    [Fact]
    public void Assembling_keeps_ids_unique_edges_between_projects_and_a_multi_targeted_project_once()
    {
        // Project nodes take the id J: plus the name. Type nodes use their id with the
        // two-character prefix cut off as the name, so T:Web.Page is named Web.Page.
        GraphNode Project(string name) => new("J:" + name, NodeKind.Project, name, "", name, "", name + ".csproj", 0);
        GraphNode Type(string id, string project) => new(id, NodeKind.Class, id[2..], "", project, "public", null, 1);
        var web = new ProjectFragment("Web")
        {
            ProjectPath = "Web.csproj",
            Nodes = [Project("Web"), Type("T:Program", "Web"), Type("T:Web.Page", "Web")],
            Edges = [new("J:Web", "J:Core", EdgeKind.References, 1)],
        };
        var core = new ProjectFragment("Core") { ProjectPath = "Core.csproj", Nodes = [Project("Core"), Type("T:Program", "Core")] };
        // The same project can arrive as a second fragment, as a multi-targeted project does. This
        // copy adds one extra type, and Assemble keeps only the first fragment of a project, so
        // T:Core.Extra must not appear.
        var coreAgain = core with { Nodes = [.. core.Nodes, Type("T:Core.Extra", "Core")] };

        // The solution name is the file name without its extension: /src/Shop.sln gives Shop.
        var graph = GraphAssembler.Assemble("/src/Shop.sln", [web, core, coreAgain]);

        Assert.Equal(["Web", "Core"], graph.Projects);
        // T:Program exists in both Web and Core. The check only requires each id to appear once;
        // it does not say which copy survives.
        Assert.Equal(graph.Nodes.Count, graph.Nodes.Select(n => n.Id).Distinct().Count());
        Assert.DoesNotContain(graph.Nodes, n => n.Id == "T:Core.Extra");
        Assert.Contains(graph.Edges, e => e is { SourceId: "J:Web", TargetId: "J:Core", Kind: EdgeKind.References });
        // A worked count: Web has two type nodes, T:Program and T:Web.Page, so its TypeCount is 2.
        Assert.Equal(2, graph.Node("J:Web")!.TypeCount);
        Assert.Equal("Shop", graph.SolutionName);
    }

    [Fact]
    public void Reading_code_keeps_every_label_of_a_case_and_an_indexers_body()
    {
        // The two labels case 1 and case 2 share one switch section, so the outline should keep a
        // single arm whose condition text joins both labels. The indexer getter has one if and
        // calls Helper.B.
        const string source = """
            namespace Probe
            {
                public static class Helper { public static int A() => 1; public static int B() => 2; }
                public sealed class Work
                {
                    public void Sort(int code)
                    {
                        switch (code)
                        {
                            case 1:
                            case 2: Helper.A(); break;
                            default: Helper.B(); break;
                        }
                    }
                    public int this[int i] { get { if (i > 0) return Helper.B(); return 0; } }
                }
            }
            """;
        // Every assembly in the running host's TRUSTED_PLATFORM_ASSEMBLIES list, split on the path
        // separator, is referenced, so the compilation has the base library without needing a
        // project file.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!).Split(Path.PathSeparator)
            .Select(path => Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path));
        var compilation = Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create("Probe",
            [Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(source)], references,
            new(Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary));

        // The builder takes only the compilation and the project's metadata; no MSBuild load is
        // involved.
        var fragment = ProjectFragmentBuilder.Build(compilation, new ProjectMetadata("Probe"));

        // The switch is the only step in Sort's outline, so Single returns it; its first arm is
        // the shared case section.
        var branch = Assert.Single(fragment.Outlines.Single(o => o.OwnerId == "M:Probe.Work.Sort(System.Int32)").Steps);
        var labels = branch.Arms[0].Condition!;
        Assert.Equal("case 1: case 2:", labels.Source);
        // Two labels give no single value to compare against, so the condition has no operand.
        Assert.Null(labels.Operand);
        // An indexer's id is the property Item with its parameter types in brackets.
        var indexer = Assert.Single(fragment.Nodes, n => n.Id == "P:Probe.Work.Item(System.Int32)");
        // Two is one for the getter body plus one for its if.
        Assert.Equal(2, indexer.Complexity);
        Assert.Contains(fragment.Edges, e => e is { SourceId: "P:Probe.Work.Item(System.Int32)", TargetId: "M:Probe.Helper.B", Kind: EdgeKind.Calls });
    }

    static string Write(string root, string relative, string text)
    {
        // Missing parent folders are created before writing. The full path is returned so callers
        // can pass it on, as the solution file is passed to the analyser.
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Cancels the run as soon as it reports the given stage.</summary>
    sealed class CancelAt(AnalysisStage stage, CancellationTokenSource cancel) : IProgress<AnalysisProgress>
    {
        /// <summary>
        /// This holds the stage of the latest report and is set before any cancel, so after a
        /// cancelled run it names the stage that triggered the cancel.
        /// </summary>
        public AnalysisStage Last { get; private set; }

        public void Report(AnalysisProgress value)
        {
            Last = value.Stage;
            // Cancel runs synchronously inside Report, so the token is already cancelled when
            // control returns to the analyser.
            if (value.Stage == stage) cancel.Cancel();
        }
    }
}
