/*
 * Tests run the 3D model jobs by name through TestHost's Ok and Error helpers, which are imported
 * statically and return a job's result or its error text. Open starts a fresh host and opens
 * MODEL-100. Preview wraps the create, update and delete lists in a preview_model_changes request
 * with zoom off. The returned changesetId is then sent to apply_changes, and Parts re-reads the
 * model to see the outcome. Most tests follow the same order: open, preview, apply, read.
 */
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;
using static pidgen.Tests.TestHost;

namespace pidgen.Tests;

/// <summary>The 3D model jobs through Api.Handle on the host's main thread, on a fresh copy of the demo project with
/// its model MODEL-100 (vessel T-101, pump P-101, line P-1001 between them) open.</summary>
public class ModelTests
{
    private static void Open()
    {
        TestHost.Start();
        Ok("open_drawing", new { name = "MODEL-100" });
    }

    /// <summary>
    /// Update and delete default to empty arrays, so a test can pass only the objects it creates.
    /// </summary>
    private static JsonNode Preview(object create, object[]? update = null, string[]? delete = null) =>
        Ok("preview_model_changes", new { zoom = false, changes = new { drawing = "MODEL-100.dwg", create, update = update ?? [], delete = delete ?? [] } });

    private static JsonArray Parts() => Ok("read_model")["parts"]!.AsArray();

    [Fact]
    public void GetModelConventionsListsSpecsPackagesAndTheSpecsParts()
    {
        Open();
        var all = Ok("get_model_conventions");
        Assert.Equal("Imperial", (string?)all["units"]!["project"]);
        Assert.Contains("AS", Strings(all["specs"]));
        Assert.Equal(new[] { "CentrifugalPump", "VerticalVessel" }, Strings(all["equipment"]!["packages"]));
        Assert.Contains("StandardPump", Strings(all["equipment"]!["templates"]));
        Assert.Equal("Equipment Tag: [Type]-[Number]", (string?)all["tagFormats"]!["Equipment"]);
        // The spec is asked for as "as", so looking up the spec named "AS" must not depend on
        // letter case.
        var valve = Ok("get_model_conventions", new { spec = "as" })["spec"]!["partTypes"]!.AsArray().Single(t => (string?)t!["type"] == "Valve")!;
        Assert.Equal(new[] { "2\"", "3\"", "4\"" }, Strings(valve["sizes"]));
        Assert.Contains("No spec named 'XX'", Error("get_model_conventions", new { spec = "XX" }));
    }

    [Fact]
    public void DescribeEquipmentShowsThePumpsParametersAndNozzles()
    {
        Open();
        var pump = Ok("describe_equipment", new { name = "CentrifugalPump" });
        Assert.Equal("Pump", (string?)pump["type"]);
        Assert.Contains("L", pump["parameters"]!.AsArray().Select(p => (string)p!["name"]!));
        var n2 = pump["nozzles"]!.AsArray().Single(n => (string?)n!["tag"] == "N-2")!;
        // The pump's nozzle N-2 is matched by tag, and its name, size and end type are checked
        // together.
        Assert.Equal(("S10002", "3\"", "FL"), ((string?)n2["name"], (string?)n2["size"], (string?)n2["endType"]));
        Assert.Contains("No equipment package or template named 'Nope'", Error("describe_equipment", new { name = "Nope" }));
    }

    [Fact]
    public void ReadModelListsPartsWithHandlesTagsPortsAndNozzles()
    {
        Open();
        var parts = Parts();
        var vessel = parts.Single(p => (string?)p!["tag"] == "T-101")!;
        Assert.Equal("equipment", (string?)vessel["kind"]);
        Assert.Equal(new[] { "N-1", "N-2", "N-3" }, vessel["nozzles"]!.AsArray().Select(n => (string)n!["tag"]!));
        var n2 = vessel["ports"]!.AsArray().Single(p => (string?)p!["name"] == "S10002")!;
        // Port S10002 is vessel nozzle N-2, at x 24 and z 36; the new pipe below starts at the
        // same offset from its own vessel.
        Assert.Equal(new[] { 24.0, 0, 36 }, n2["at"]!.AsArray().Select(v => (double)v!));
        Assert.Equal(3, parts.Count(p => (string?)p!["kind"] == "pipe"));
        // Every part handle starts with "#", the same form used later to name a pipe in delete or
        // in an inline item's "on" field.
        Assert.All(parts, p => Assert.StartsWith("#", (string)p!["handle"]!));
    }

    [Fact]
    public void PreviewThenApplyBuildsEquipmentPipeWithElbowsFlangesAndValve()
    {
        Open();
        // The first existing pipe is deleted by handle in the same change set.
        var existingPipe = (string)Parts().First(p => (string?)p!["kind"] == "pipe")!["handle"]!;
        var preview = Preview(new
        {
            equipment = new object[]
            {
                new { id = "T-102", package = "VerticalVessel", at = new[] { 0.0, 200, 0 }, props = new { Type = "T", Number = "102" } },
                new { id = "P-102", package = "CentrifugalPump", at = new[] { 150.0, 200, 0 }, props = new { Type = "P", Number = "102" } },
            },
            pipes = new[] { new { id = "L2", spec = "AS", size = "4\"", from = "T-102:N-2", to = "P-102:N1", lineNumber = "P-1003",
                points = new[] { new[] { 24.0, 200, 36 }, [60, 200, 36], [60, 200, 18], [126, 200, 18] } } },
            inline = new[] { new { id = "V1", type = "Valve", match = new { ValveBodyType = "GATE" }, on = "L2", at = new[] { 100.0, 200, 18 }, props = new { Code = "HV", Number = "102" } } },
        }, [new { @ref = "P-101", props = new { Manufacturer = "ACME" } }], [existingPipe]);
        // Six plan steps: two equipment, one pipe, one inline valve, one update and one delete.
        Assert.Equal(6, preview["plan"]!.AsArray().Count);
        // The host runs in the test process, so the Plant process id in the preview is this
        // process's id.
        Assert.Equal(Environment.ProcessId, (int)preview["plantProcessId"]!);
        Assert.StartsWith("Shown in Plant 3D", (string?)preview["overlay"]);

        var applied = Ok("apply_changes", new { changeset_id = (string)preview["changesetId"]! });
        Assert.Empty(applied["errors"]!.AsArray());
        var kinds = applied["created"]!.AsArray().Select(c => (string)c!["part"]!).ToList();
        // The four route points make three straight pieces with two bends, hence three pipes and
        // two elbows; the two flanges and one valve are counted the same way.
        Assert.Equal((2, 2, 2, 3, 1), (kinds.Count(k => k == "equipment"), kinds.Count(k => k == "flange"), kinds.Count(k => k == "elbow"), kinds.Count(k => k == "pipe"), kinds.Count(k => k == "valve")));
        var parts = Parts();
        Assert.DoesNotContain(parts, p => (string?)p!["handle"] == existingPipe);
        Assert.Equal("ACME", (string?)parts.Single(p => (string?)p!["tag"] == "P-101")!["props"]!["Manufacturer"]);
        var valve = parts.Single(p => (string?)p!["tag"] == "HV-102")!;
        Assert.Equal("P-1003", (string?)valve["props"]!["LineNumberTag"]);
        // The valve broke its run: four pipes of line P-1003 now, two of them ending at the valve's ports.
        var runs = parts.Where(p => (string?)p!["kind"] == "pipe" && (string?)p!["props"]!["LineNumberTag"] == "P-1003").ToList();
        // The valve at x 100 stands on the last piece, which runs from x 60 to 126 at z 18, and
        // splits it in two, so line P-1003 ends up with four pipes.
        Assert.Equal(4, runs.Count);
        var valvePorts = valve["ports"]!.AsArray().Select(p => p!["at"]!.ToJsonString()).ToList();
        Assert.Equal(2, runs.Count(r => valvePorts.Contains(r!["start"]!.ToJsonString()) || valvePorts.Contains(r!["end"]!.ToJsonString())));
    }

    [Fact]
    public void TwoValvesOnOneNewPipeEachBreakTheRunTheyStandOn()
    {
        Open();
        // L7 runs from x 0 to 100 at y 300, and valves at x 30 and x 70 cut it into three pieces.
        var preview = Preview(new
        {
            pipes = new[] { new { id = "L7", spec = "AS", size = "4\"", points = new[] { new[] { 0.0, 300, 0 }, [100, 300, 0] } } },
            inline = new[] { new { id = "VA", on = "L7", at = new[] { 30.0, 300, 0 } }, new { id = "VB", on = "L7", at = new[] { 70.0, 300, 0 } } },
        });
        var applied = Ok("apply_changes", new { changeset_id = (string)preview["changesetId"]! });
        Assert.Empty(applied["errors"]!.AsArray());
        // Pipes are counted by a start y of 300, which picks out L7's pieces from the model's
        // other pipes.
        Assert.Equal(3, Parts().Count(p => (string?)p!["kind"] == "pipe" && (double)p["start"]![1]! == 300));
    }

    [Fact]
    public void ASizeTheSpecLacksIsReportedByApplyAndAddsNothing()
    {
        Open();
        var count = Parts().Count;
        // The preview is accepted; the 8" size, which the spec lacks, only fails at apply.
        var preview = Preview(new { pipes = new[] { new { id = "L9", spec = "AS", size = "8\"", points = new[] { new[] { 0.0, 0, 300 }, [50, 0, 300] } } } });
        var applied = Ok("apply_changes", new { changeset_id = (string)preview["changesetId"]! });
        // Exactly one error, naming the size, and the part count stays the same.
        Assert.Contains("8\"", Strings(applied["errors"]).Single());
        Assert.Equal(count, Parts().Count);
    }

    [Fact]
    public void ApplyIsRefusedWhenTheModelChangedSincePreview()
    {
        Open();
        // The first change set is previewed but not applied; the second one, which deletes P-101,
        // is applied ahead of it.
        var first = (string)Preview(new { equipment = new[] { new { id = "E1", package = "StandardPump", at = new[] { 300.0, 0, 0 } } } })["changesetId"]!;
        var second = (string)Preview(new { }, null, ["P-101"])["changesetId"]!;
        Ok("apply_changes", new { changeset_id = second });
        // Applying the older set after the model has changed is refused rather than run against
        // the new model.
        Assert.Contains("The model has changed since this change set was previewed", Error("apply_changes", new { changeset_id = first }));
    }

    [Fact]
    public void ReadPidFor3dListsTheLinesAndAPidItemGetsItsDataOnApply()
    {
        Open();
        var pid = Ok("read_pid_for_3d", new { drawing = "AI-DEMO-001" });
        var line = pid["groups"]!.AsArray().Single(g => (string?)g!["tag"] == "P-1001")!["lines"]!.AsArray().Single()!;
        Assert.Equal(("4\"", "T-101", "P-101"), ((string?)line["size3d"], (string?)line["from"]!["equipment"], (string?)line["to"]!["tag"]));
        var hv = line["inline"]!.AsArray().Single()!;
        Assert.Equal(("HV-101", "Valve", "GATE"), ((string?)hv["tag"], (string?)hv["classes3d"]![0], (string?)hv["subTypes3d"]![0]));
        // HV-101 has no 3D row yet, while its line's group is already placed in the model.
        Assert.Null(hv["placed3dRow"]);
        Assert.True(line["placed3dGroup"] != null);

        var pipe = (string)Parts().Where(p => (string?)p!["kind"] == "pipe").Last()!["handle"]!;
        // The last pipe's handle is the "on" target, and pid links the new valve to P&ID item
        // HV-101, whose tag it takes on apply.
        var id = (string)Preview(new { inline = new[] { new { id = "V9", on = pipe, at = new[] { 80.0, 0, 18 }, pid = "HV-101" } } })["changesetId"]!;
        Ok("apply_changes", new { changeset_id = id });
        Assert.Contains(Parts(), p => (string?)p!["tag"] == "HV-101");
    }

    [Fact]
    public void ZoomExtentsOnTheModelChangesTheView()
    {
        Open();
        var doc = Application.DocumentManager.MdiActiveDocument;
        // The view is read through HostLoop.Invoke so that the editor is only touched on the
        // host's main thread.
        var before = HostLoop.Invoke(() => doc.Editor.GetCurrentView().Width);
        Assert.Equal("model", (string?)Ok("zoom_extents")["kind"]);
        Assert.NotEqual(before, HostLoop.Invoke(() => doc.Editor.GetCurrentView().Width));
    }

    [Fact]
    public void DevProbeAnswersElbowsAndSpecPartsAndRefusesAnUnknownProbe()
    {
        Open();
        var elbows = Ok("dev_probe", new { what = "elbows", spec = "AS", size = "4\"" }).AsArray();
        // The angles are rounded and sorted, so small floating-point differences and the order of
        // the results don't matter.
        Assert.Equal(new[] { 45.0, 90 }, elbows.Select(e => Math.Round((double)e!["angle"]!)).Order());
        var valves = Ok("dev_probe", new { what = "specparts", spec = "AS", type = "Valve", size = "2\"" }).AsArray();
        Assert.Equal(new[] { "BALL", "GATE" }, valves.Select(v => (string)v!["props"]!["ValveBodyType"]!).Order());
        // An unknown probe name is returned as an error that names the probe.
        Assert.Contains("Unknown probe: nope", Error("dev_probe", new { what = "nope" }));
    }
}
