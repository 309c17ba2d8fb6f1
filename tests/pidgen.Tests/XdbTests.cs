/*
 * Tests editing class properties and the link to the external database through the operations
 * list_class_properties, add_class_properties, xdb_status, xdb_parse, xdb_write and
 * reload_mapped_properties. Each test starts on a fresh demo copy from TestHost.Start. Reload
 * results are checked by opening a drawing and reading an item's props through Props. The demo's
 * instrument index supplies the values the reload tests expect, such as WIKA for Manufacturer and
 * Area 200 for Location.
 */
using System.Text.Json.Nodes;
using Xunit;
using static pidgen.Tests.TestHost;

namespace pidgen.Tests;

/// <summary>Class properties and the external database (issue 6), through the plug-in's pipe on a copy of the demo project.</summary>
public class XdbTests
{
    private const string Drawing = "AI-DEMO-001";   // its instrument PI-101 is in the demo index: WIKA, Area 100

    /// <summary>
    /// Opens the drawing first so that read_drawing reads it. First throws if no item has the tag.
    /// </summary>
    private static JsonNode Props(string drawing, string tag)
    {
        Ok("open_drawing", new { name = drawing });
        return Ok("read_drawing")["items"]!.AsArray().First(i => i!["tag"]?.GetValue<string>() == tag)!["props"]!;
    }

    [Fact]
    public void ClassPropertiesAreListedAddedAndRefused()
    {
        TestHost.Start();
        var list = Ok("list_class_properties", new { @class = "Instrumentation" });
        Assert.Equal("Instrument Tag", list["tagFormat"]!.GetValue<string>());
        // Tag is inherited: it reports EngineeringItems, not Instrumentation, as the class it was
        // added on.
        Assert.Contains(list["properties"]!.AsArray(), p => p!["name"]!.GetValue<string>() == "Tag" && p["addedOnThisClass"]!.GetValue<string>() == "EngineeringItems");
        Assert.Contains("No P&ID class", Error("list_class_properties", new { @class = "NoSuchClass" }));

        // Adding saves the project. Repeating the add reports both names as already present, and a
        // name starting with a digit is refused.
        var add = Ok("add_class_properties", new { @class = "Instrumentation", properties = new[] { "RegistryKey", "RegistryTag" } });
        Assert.Equal(2, add["added"]!.AsArray().Count);
        Assert.True(add["projectSaved"]!.GetValue<bool>());
        var names = Ok("list_class_properties", new { @class = "Instrumentation" })["properties"]!.AsArray().Select(p => p!["name"]!.GetValue<string>());
        Assert.Contains("RegistryTag", names);
        Assert.Equal(2, Ok("add_class_properties", new { @class = "Instrumentation", properties = new[] { "RegistryKey", "RegistryTag" } })["alreadyPresent"]!.AsArray().Count);
        Assert.Contains("not a valid property name", Error("add_class_properties", new { @class = "Instrumentation", properties = new[] { "2bad" } }));
    }

    [Fact]
    public void XdbStatusShowsTheDatasourceAndTheReference()
    {
        TestHost.Start();
        var s = Ok("xdb_status");
        var ds = s["datasources"]![0]!;
        // One SQLite datasource named InstrumentIndex, connected, with a valid reference from
        // Instrumentation that maps two columns.
        Assert.Equal(("InstrumentIndex", "SQLite", true), (ds["name"]!.GetValue<string>(), ds["kind"]!.GetValue<string>(), ds["connected"]!.GetValue<bool>()));
        var r = s["references"]![0]!;
        Assert.Equal(("Instrumentation", "Valid", 2), (r["referencingTable"]!.GetValue<string>(), r["valid"]!.GetValue<string>(), r["columnMap"]!.AsArray().Count));
    }

    [Fact]
    public void XdbParseListsTheDemoFile()
    {
        var folder = TestHost.Start();
        // xdb_parse reads an .edf file by path, and a missing file is an error.
        var p = Ok("xdb_parse", new { path = Path.Combine(folder, "XDB.edf") });
        Assert.Equal("InstrumentIndex", p["datasources"]![0]!.GetValue<string>());
        Assert.Equal("InstIdx", p["projectReferences"]![0]!["references"]![0]!["name"]!.GetValue<string>());
        Assert.Contains("File not found", Error("xdb_parse", new { path = Path.Combine(folder, "none.edf") }));
    }

    [Fact]
    public void XdbWriteWritesAClosedProjectAndRefusesTheOpenOne()
    {
        var closed = TestHost.Start();
        var open = TestHost.Start();   // a second copy: the first one is closed now
        string Src(string f) => Path.Combine(closed, "xdb", f);
        // Writing to the closed copy keeps the old file as XDB.edf.bak and returns a re-parse
        // under verify. The same write to the open project is refused.
        var w = Ok("xdb_write", new { project = closed, sourceXdb = Src("source.edf"), mappingFile = Src("mapping.xml") });
        Assert.True(File.Exists(Path.Combine(closed, "XDB.edf.bak")));
        Assert.Equal("InstIdx", w["verify"]!["projectReferences"]![0]!["references"]![0]!.GetValue<string>());
        Assert.Contains("open", Error("xdb_write", new { project = open, sourceXdb = Src("source.edf"), mappingFile = Src("mapping.xml") }));
    }

    [Fact]
    public void ReloadForADrawingPutsIndexValuesOnItsInstruments()
    {
        TestHost.Start();
        // With no class given, at least one instrument of the drawing must be updated from the
        // index.
        var set = Ok("reload_mapped_properties", new { drawing = Drawing })["sets"]![0]!;
        Assert.True(set["updated"]!.GetValue<int>() >= 1, set.ToJsonString());
        Assert.Equal("WIKA", Props(Drawing, "PI-101")["Manufacturer"]!.GetValue<string>());
        Assert.Single(Ok("reload_mapped_properties", new { @class = "EngineeringItems", drawing = Drawing })["sets"]!.AsArray());   // a base class matches
        // Equipment has no mapping, so the reload is refused.
        Assert.Contains("No mapping applies", Error("reload_mapped_properties", new { @class = "Equipment" }));
    }

    [Fact]
    public void ReloadForTheProjectFillsTheValues()
    {
        TestHost.Start();
        Ok("open_drawing", new { name = "AI-DEMO-002" });
        // With no drawing named, the reload covers the project, and the set reports that it filled
        // values.
        Assert.True(Ok("reload_mapped_properties")["sets"]![0]!["filled"]!.GetValue<bool>());
        Ok("close_drawing");   // without saving: the filled values were accepted into the project database
        // After the unsaved close, reopening still shows TI-201 with the index's Location.
        Assert.Equal("Area 200", Props("AI-DEMO-002", "TI-201")["Location"]!.GetValue<string>());
    }

    [Fact]
    public void ReloadGivesADuplicateTagItsValuesThroughTheTrimmedKey()
    {
        TestHost.Start();
        Ok("open_drawing", new { name = "AI-DEMO-002" });
        // Renaming TI-201 to PI-101 duplicates the tag of AI-DEMO-001's instrument, and it reads
        // back as PI-101?. The reload still matches it to the index row for PI-101, giving exactly
        // one update and WIKA.
        var changes = new { drawing = "AI-DEMO-002.dwg", update = new[] { new { @ref = "TI-201", props = new { Type = "PI", Number = "101" } } } };
        Ok("apply_changes", new { changeset_id = Ok("preview_changes", new { changes })["changesetId"]!.GetValue<string>() });
        var set = Ok("reload_mapped_properties", new { drawing = "AI-DEMO-002" })["sets"]![0]!;
        Assert.Equal(1, set["updated"]!.GetValue<int>());
        Assert.Equal("WIKA", Props("AI-DEMO-002", "PI-101?")["Manufacturer"]!.GetValue<string>());
    }
}
