/*
 * Drives the P&ID operations end to end. Each test calls Open, which boots a fresh copy of the
 * demo project and opens AI-DEMO-001, and then sends JSON operations through TestHost.Ok or Call.
 * Changes take two steps: preview_changes returns a changesetId, and apply_changes consumes it.
 * Results are checked by reading the drawing back with read_drawing, and Item and Line find
 * entries in that result by tag or by line number. Because every Open starts from a new copy, tags
 * created, renamed or deleted in one test do not reach another.
 */
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;
using static pidgen.Tests.TestHost;

namespace pidgen.Tests;

/// <summary>The P&amp;ID jobs through Api.Handle on the host's main thread, on a fresh copy of the demo project.</summary>
public class PidTests
{
    /// <summary>
    /// Change sets name the drawing with the extension, while Open's default name has none.
    /// open_drawing takes both forms.
    /// </summary>
    private const string Dwg = "AI-DEMO-001.dwg";

    /// <summary>
    /// Every test starts here, so every test works on its own copy of the demo project.
    /// </summary>
    private static void Open(string name = "AI-DEMO-001")
    {
        TestHost.Start();
        Ok("open_drawing", new { name });
    }

    /// <summary>
    /// Returns only the changeset id that apply_changes consumes.
    /// </summary>
    private static string Preview(object changes) => (string)Ok("preview_changes", new { changes, zoom = false })["changesetId"]!;

    /// <summary>
    /// Preview and apply in one call, both required to succeed. It is used wherever the preview
    /// itself is not under test.
    /// </summary>
    private static JsonNode Apply(object changes) => Ok("apply_changes", new { changeset_id = Preview(changes) });

    private static JsonNode Read() => Ok("read_drawing");
    /// <summary>
    /// SingleOrDefault gives null for an absent tag, which the tests use to prove a deletion. It
    /// throws if the tag appears twice.
    /// </summary>
    private static JsonNode? Item(JsonNode read, string tag) => read["items"]!.AsArray().SingleOrDefault(i => (string?)i!["tag"] == tag);
    private static JsonNode Line(JsonNode read, string lineNumber) => read["lines"]!.AsArray().Single(l => (string?)l!["lineNumber"] == lineNumber)!;

    /// <summary>
    /// Props Type P and Number n give the tag P-n, as the reads of P-105 and the duplicate P-101
    /// below rely on.
    /// </summary>
    private static object Pump(string id, double x, double y, string number) =>
        new { id, style = "ISA Centrifugal Pump 2", x, y, props = new { Type = "P", Number = number } };

    [Fact]
    public void ReadDrawingListsItemsAndLines()
    {
        Open();
        var r = Read();
        var pump = Item(r, "P-101")!;
        Assert.Equal("equipment", (string?)pump["kind"]);
        Assert.Equal("ISA Centrifugal Pump 2", (string?)pump["style"]);
        Assert.Equal(2, pump["ports"]!.AsArray().Count);
        var line = Line(r, "1001");
        Assert.Equal(("T-101", "P-101"), ((string?)line["from"], (string?)line["to"]));
        Assert.Contains("HV-101", Strings(line["inline"]));
    }

    [Fact]
    public void GetConventionsGivesOffPageConnectorsAndFiltersBySearch()
    {
        Open();
        // With no search, the filter lists off-page connector styles and has no labelStyles key at
        // all.
        var all = Ok("get_conventions")["filter"]!;
        Assert.Contains("Off-Page Connector", all["offPageConnectors"]!.AsArray().Select(s => (string)s!["name"]!));
        Assert.Null(all["labelStyles"]);
        // With a search, every returned symbol style name contains Pump, and tagFormats still
        // includes [Type]-[Number].
        var pumps = Ok("get_conventions", new { search = "pump" });
        Assert.All(pumps["filter"]!["symbolStyles"]!.AsArray(), s => Assert.Contains("Pump", (string)s!["name"]!));
        Assert.Contains(pumps["tagFormats"]!.AsArray(), f => (string?)f!["format"] == "[Type]-[Number]");
    }

    [Fact]
    public void PreviewThenApplyCreatesConnectedItemsOnce()
    {
        Open();
        var changes = new
        {
            drawing = Dwg,
            create = new
            {
                equipment = new[]
                {
                    new { id = "T2", style = "ISA Tank Vessel", x = 4.0, y = 13.0, props = new { Type = "T", Number = "102" }, label = (string?)null },
                    new { id = "P2", style = "ISA Centrifugal Pump 2", x = 12.0, y = 13.0, props = new { Type = "P", Number = "102" }, label = (string?)"Equipment Tag" },
                },
                lines = new[]
                {
                    new { id = "L2", style = "Primary Line Segment", points = new[] { new[] { 6.0, 14.5 }, new[] { 8.0, 14.5 }, new[] { 8.0, 13.0 }, new[] { 10.796, 13.0 } },
                          from = "T2", to = "P2", props = new { Size = "2\"", Spec = "CS150" }, groupProps = new { Service = "P", LineNumber = "1003" } },
                },
                inline = new[] { new { id = "V2", style = "ISA Gate Valve", x = 9.5, y = 13.0, props = new { Code = "HV", Number = "102" } } },
            },
            update = new[] { new { @ref = "T-101", props = new { Number = "111" } } },
            delete = new[] { "PI-101" },
        };
        // Six plan steps: two equipment, one line, one inline valve, one update and one delete.
        var preview = Ok("preview_changes", new { changes, zoom = false });
        Assert.Equal(6, preview["plan"]!.AsArray().Count);
        Assert.NotNull(preview["shownInPlant3d"]);
        var id = (string)preview["changesetId"]!;

        var applied = Ok("apply_changes", new { changeset_id = id });
        Assert.Empty(applied["errors"]!.AsArray());
        Assert.Contains("P-102", applied["created"]!.AsArray().Select(c => (string?)c!["tag"]));
        var r = Read();
        var line = Line(r, "1003");
        Assert.Equal(("T-102", "P-102"), ((string?)line["from"], (string?)line["to"]));
        Assert.Equal(["HV-102"], Strings(line["inline"]));
        // The line's handle must also appear in the pump's own list of lines, so the connection is
        // recorded on both ends.
        Assert.Contains((string)line["handle"]!, Strings(Item(r, "P-102")!["lines"]));
        Assert.NotNull(Item(r, "T-111"));
        Assert.Null(Item(r, "PI-101"));
        // Call rather than Ok, because a second apply of the same id must fail: a changeset is
        // applied at most once.
        Assert.False((bool)Call("apply_changes", new { changeset_id = id })["ok"]!);
    }

    [Fact]
    public void InvalidChangeSetIsRefusedWithItsErrors()
    {
        Open();
        // The entry lacks an id and names an unknown style. Both errors are reported together, and
        // an invalid set gets no changesetId.
        var r = Ok("preview_changes", new { changes = new { drawing = Dwg, create = new { equipment = new[] { new { style = "No Such Style", x = 1, y = 1 } } } } });
        Assert.False((bool)r["valid"]!);
        var errors = string.Join("\n", Strings(r["errors"]));
        Assert.Contains("needs an 'id'", errors);
        Assert.Contains("unknown style 'No Such Style'", errors);
        Assert.Null(r["changesetId"]);
    }

    [Fact]
    public void ApplyIsRefusedWhenTheDrawingChangedSincePreview()
    {
        Open();
        // The first set is only previewed, and another set is then applied, which changes the
        // drawing. The stale preview is then refused.
        var first = Preview(new { drawing = Dwg, create = new { equipment = new[] { Pump("P3", 20, 15, "103") } } });
        Apply(new { drawing = Dwg, create = new { equipment = new[] { Pump("P4", 24, 15, "104") } } });
        var r = Call("apply_changes", new { changeset_id = first });
        Assert.Contains("changed since", (string?)r["error"]);
    }

    [Fact]
    public void CheckFindsOpenEndsAndDuplicateTagsAndClearRemovesTheMarks()
    {
        Open();
        // P9 reuses number 101, which gives a second P-101, and L9 connects to nothing, so its
        // ends stay open.
        Apply(new
        {
            drawing = Dwg,
            create = new
            {
                equipment = new[] { Pump("P9", 22, 16, "101") },
                lines = new[] { new { id = "L9", style = "Primary Line Segment", points = new[] { new[] { 2.0, 18.0 }, new[] { 8.0, 18.0 } } } },
            },
        });
        var checks = Ok("check_drawing", new { zoom = false })["issues"]!.AsArray().Select(i => (string)i!["check"]!).ToList();
        Assert.Contains("open-end", checks);
        Assert.Contains("tag-duplicate", checks);
        // The first clear removes the marks check_drawing left, and the second finds nothing left
        // to clear.
        Assert.True((int)Ok("clear_preview")["cleared"]! > 0);
        Assert.Equal(0, (int)Ok("clear_preview")["cleared"]!);
    }

    [Fact]
    public void OffPageConnectorsLinkAcrossDrawingsAndUnlink()
    {
        Open(Dwg);   // AI-DEMO-002 stays closed: its connector is read from its file
        // Connectors from across the project, with the active drawing's first. The local one is
        // addressed by handle, the other drawing's by row.
        var list = Ok("list_offpage_connectors").AsArray();
        Assert.Equal(["AI-DEMO-001.dwg", "AI-DEMO-002.dwg"], list.Select(c => (string)c!["drawing"]!));
        var (mine, other) = ((string)list[0]!["handle"]!, (int)list[1]!["row"]!);

        // linkTo takes the other connector's row. Later, unlink true with a null linkTo removes
        // the link.
        Apply(new { drawing = Dwg, update = new[] { new { @ref = mine, linkTo = (int?)other, unlink = false } } });
        JsonNode Opc() => Read()["items"]!.AsArray().Single(i => (string?)i!["kind"] == "offpage")!;
        Assert.Equal(other, (int)Opc()["linkedTo"]!["row"]!);
        // The link also shows on the other connector's entry in the list.
        Assert.True((bool)Ok("list_offpage_connectors")[1]!["linked"]!);

        Apply(new { drawing = Dwg, update = new[] { new { @ref = mine, linkTo = (int?)null, unlink = true } } });
        Assert.Null(Opc()["linkedTo"]);
    }

    [Fact]
    public void ZoomExtentsFitsTheViewToTheContent()
    {
        Open();
        // The view centre is captured before zooming, and a moved centre is the evidence that
        // zoom_extents changed the view.
        var view = Application.DocumentManager.MdiActiveDocument!.Editor.GetCurrentView();
        var r = Ok("zoom_extents");
        Assert.True((bool)r["zoomed"]!);
        Assert.NotEqual(view.CenterPoint, Application.DocumentManager.MdiActiveDocument!.Editor.GetCurrentView().CenterPoint);
    }

    [Fact]
    public void TwoPointLineSnappedAtItsStartStaysSquare()
    {
        Open();
        // The start (13.2, 2.5) snaps to the pump's discharge port (13.196, 3), off the line's axis.
        Apply(new
        {
            drawing = Dwg,
            create = new
            {
                equipment = new[] { Pump("P5", 12, 2, "105") },
                lines = new[] { new { id = "L5", style = "Primary Line Segment", points = new[] { new[] { 13.2, 2.5 }, new[] { 18.0, 2.5 } }, from = "P5" } },
            },
        });
        // The start point must end up on the port, 0.5 above the given y of 2.5. Every consecutive
        // pair of points must then share x or y, so no segment is diagonal.
        var r = Read();
        // Single: the new pump is connected to exactly one line.
        var handle = Strings(Item(r, "P-105")!["lines"]).Single();
        var pts = r["lines"]!.AsArray().Single(l => (string?)l!["handle"] == handle)!["points"]!.AsArray()
            .Select(p => (x: (double)p![0]!, y: (double)p[1]!)).ToList();
        Assert.Equal((13.196, 3.0), pts[0]);
        Assert.All(pts.Zip(pts.Skip(1)), s => Assert.True(s.First.x == s.Second.x || s.First.y == s.Second.y, $"diagonal {s}"));
    }

    [Fact]
    public void RefWithTrailingQuestionMarkIsFoundAtApply()
    {
        Open();
        // The ref P-101? still finds P-101, and setting Number renumbers it to P-106.
        var r = Apply(new { drawing = Dwg, update = new[] { new { @ref = "P-101?", props = new { Number = "106" } } } });
        Assert.Empty(r["errors"]!.AsArray());
        Assert.NotNull(Item(Read(), "P-106"));
    }
}
