/*
 * Exercises project and drawing management through the same JSON operations the host serves:
 * create, open, save, close and export drawings, create and open projects, the writer lock file,
 * and the storage kind that status reports. Most tests begin with NewPid, which boots a fresh demo
 * copy and creates the empty P&ID PID-400. AddPump then makes an unsaved change through preview
 * and apply. Status is read after steps to check the active drawing's kind and unsaved flag, the
 * writer and the storage. Files on disk are checked directly where an operation should have
 * written or copied them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static pidgen.Tests.TestHost;

namespace pidgen.Tests;

/// <summary>Drawings and projects (status, open/close/create drawing, save, export, open/create project, the writer
/// lock, storage kinds) through Api.Handle on the host's main thread, on a fresh copy of the demo project.</summary>
public class ProjectTests
{
    private static JsonNode Status() => Ok("status");

    /// <summary>A fresh project with a new empty P&amp;ID PID-400 open and active.</summary>
    private static string NewPid()
    {
        var folder = TestHost.Start();
        Ok("create_drawing", new { name = "PID-400" });
        return folder;
    }

    /// <summary>Adds pump P-&lt;number&gt; to the active P&amp;ID through preview and apply.</summary>
    private static void AddPump(string number)
    {
        // Every pump sits at 5,5 and only the number differs, so reusing a number would give a
        // duplicate tag.
        var changes = new
        {
            drawing = "PID-400.dwg",
            create = new { equipment = new[] { new { id = "p", style = "ISA Centrifugal Pump 2", x = 5.0, y = 5.0, props = new { Type = "P", Number = number } } } },
        };
        var id = (string)Ok("preview_changes", new { changes, zoom = false })["changesetId"]!;
        Ok("apply_changes", new { changeset_id = id });
    }

    private static bool HasTag(string tag) =>
        Ok("read_drawing")["items"]!.AsArray().Any(i => (string?)i!["tag"] == tag);

    private static void CloseAll()
    {
        // Status is read once and turned into a list before any drawing is closed.
        foreach (var name in Status()["documents"]!.AsArray().Select(d => (string)d!).ToList())
            Ok("close_drawing", new { name });
    }

    [Fact]
    public void StatusShowsProjectStorageAndActiveDrawing()
    {
        // Right after Start, no project drawing has been opened and no writer lock exists yet.
        TestHost.Start();
        var s = Status();
        Assert.Equal("pidgen demo", (string?)s["project"]!["name"]);
        Assert.Equal("local", (string?)s["storage"]!["kind"]);
        Assert.Equal("other", (string?)s["activeDrawing"]!["kind"]);
        Assert.False((bool)s["activeDrawing"]!["unsavedChanges"]!);
        Assert.NotNull(s["otherPlantWindows"]);
        Assert.Null(s["writer"]);
    }

    [Fact]
    public void CreateDrawingRegistersAndOpensPidAndModelDrawings()
    {
        // The new P&ID file goes under the project's PID DWG folder, and creating it also makes it
        // the active drawing.
        var folder = NewPid();
        Assert.True(File.Exists(Path.Combine(folder, "PID DWG", "PID-400.dwg")));
        Assert.Equal("pid", (string?)Status()["activeDrawing"]!["kind"]);
        var model = Ok("create_drawing", new { name = "MODEL-400", kind = "model" });
        Assert.Equal("The new 3D model drawing is open, saved and empty.", (string?)model["note"]);
        var s = Status();
        Assert.Equal("model", (string?)s["activeDrawing"]!["kind"]);
        Assert.Contains("PID-400.dwg", s["pidDrawings"]!.AsArray().Select(d => (string)d!));
        Assert.Contains("MODEL-400.dwg", s["modelDrawings"]!.AsArray().Select(d => (string)d!));
        // A second create under an existing name is refused.
        Assert.Contains("already exists", Error("create_drawing", new { name = "PID-400" }));
    }

    [Fact]
    public void OpenDrawingSwitchesAndAnUnknownNameListsTheDrawings()
    {
        NewPid();
        Ok("create_drawing", new { name = "MODEL-400", kind = "model" });
        // open_drawing accepts the name with or without .dwg.
        Assert.Equal("pid", (string?)Ok("open_drawing", new { name = "PID-400" })["kind"]);
        Assert.Equal("pid", (string?)Status()["activeDrawing"]!["kind"]);
        Ok("open_drawing", new { name = "MODEL-400.dwg" });
        Assert.Equal("model", (string?)Status()["activeDrawing"]!["kind"]);
        // The error for an unknown name lists the existing drawings.
        var error = Error("open_drawing", new { name = "NOPE-1" });
        Assert.Contains("PID-400.dwg", error);
        Assert.Contains("MODEL-400.dwg", error);
    }

    [Fact]
    public void SavedChangesSurviveCloseAndUnsavedOnesAreLost()
    {
        NewPid();
        AddPump("401");
        // An apply marks the drawing as changed, and save_drawing clears the flag.
        Assert.True((bool)Status()["activeDrawing"]!["unsavedChanges"]!);
        Ok("save_drawing");
        Assert.False((bool)Status()["activeDrawing"]!["unsavedChanges"]!);
        Ok("close_drawing", new { name = "PID-400" });
        Ok("open_drawing", new { name = "PID-400" });
        Assert.True(HasTag("P-401"));

        AddPump("402");
        Assert.True(HasTag("P-402"));
        // With no name, close_drawing closes the active drawing without saving and reports saved
        // false. The reopen then lacks P-402.
        Assert.False((bool)Ok("close_drawing")["saved"]!);
        Ok("open_drawing", new { name = "PID-400" });
        Assert.False(HasTag("P-402"));
        AddPump("402");
        Assert.True(HasTag("P-402"));   // no stale row of the discarded pump marks it as a duplicate
    }

    [Fact]
    public void ExportCopiesTheSavedFileOnly()
    {
        var folder = NewPid();
        var to = Directory.CreateTempSubdirectory("pidgen-export").FullName;
        AddPump("401");
        // Export is refused while the drawing has unsaved changes. After a save it copies the file
        // byte for byte, and an existing target needs overwrite = true.
        Assert.Contains("unsaved changes", Error("export_dwg", new { folder = to }));
        Ok("save_drawing");
        var path = (string)Ok("export_dwg", new { folder = to })["path"]!;
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "PID DWG", "PID-400.dwg")), File.ReadAllBytes(path));
        Assert.Contains("already exists", Error("export_dwg", new { folder = to }));
        Ok("export_dwg", new { folder = to, overwrite = true });
    }

    [Fact]
    public void CreateProjectFromTheDemoThenOpenIt()
    {
        var demo = TestHost.Start();
        var parent = Directory.CreateTempSubdirectory("pidgen-projects").FullName;
        // template points at the demo folder, and the new project lands in parent/name.
        var r = Ok("create_project", new { name = "Plant B", folder = parent, template = demo });
        var dir = Path.Combine(parent, "Plant B");
        // Only the PnId and Piping parts are created, in this order.
        Assert.Equal(new[] { "PnId", "Piping" }, r["partsCreated"]!.AsArray().Select(p => (string)p!));
        Assert.Contains("ProcessPower.dcf", r["connectionFiles"]!.AsArray().Select(p => (string)p!));
        Assert.True(Directory.Exists(Path.Combine(dir, "PID DWG", "Area 100")));
        Assert.True(Directory.Exists(Path.Combine(dir, "Equipment Templates")));
        Assert.Contains("already exists", Error("create_project", new { name = "Plant B", folder = parent, template = demo }));
        // A folder that holds no project is refused as a template.
        Assert.Contains("Template project not found", Error("create_project", new { name = "C", folder = parent, template = parent }));

        // open_project is refused while documents are open, which is why CloseAll runs first.
        Assert.Contains("Close the open drawings first", Error("open_project", new { path = dir }));
        CloseAll();
        Assert.Equal("Plant B", (string?)Ok("open_project", new { path = dir })["project"]);
        var s = Status();
        Assert.Equal(dir, (string?)s["project"]!["folder"]);
        Assert.Empty(s["pidDrawings"]!.AsArray());
        // The new project carries over the template's tag formats and symbol styles.
        Assert.Equal("Equipment Tag", (string?)Ok("list_class_properties", new { @class = "Equipment" })["tagFormat"]);
        Assert.NotEmpty(Ok("get_conventions", new { search = "pump" })["filter"]!["symbolStyles"]!.AsArray());
    }

    [Fact]
    public void WriterLockIsTakenByApplyAndReleasedOnlyByItsHolder()
    {
        var folder = NewPid();
        var lockFile = Path.Combine(folder, "pidgen.writer.lock");
        AddPump("401");
        // The apply inside AddPump took the lock for this process. Releasing it works once, and a
        // second release returns false.
        Assert.True((bool)Status()["writer"]!["isMe"]!);
        Assert.True((bool)Ok("release_lock")["released"]!);
        Assert.Null(Status()["writer"]);
        Assert.False((bool)Ok("release_lock")["released"]!);

        // Writes a lock file as another user on another machine, dated at the given time.
        void Other(DateTime at) => File.WriteAllText(lockFile, JsonSerializer.Serialize(new { User = "someone", Machine = "elsewhere", At = at }));
        Other(DateTime.UtcNow);
        // A fresh foreign lock blocks saving and cannot be released from here.
        Assert.Contains("someone on elsewhere", Error("save_drawing"));
        Assert.Contains("only they can release it", Error("release_lock"));
        // A lock 31 minutes old is reported as stale, and a save then takes the lock over for this
        // process.
        Other(DateTime.UtcNow.AddMinutes(-31));
        Assert.True((bool)Status()["writer"]!["stale"]!);
        Ok("save_drawing");
        Assert.True((bool)Status()["writer"]!["isMe"]!);
    }

    [Fact]
    public void StorageIsPlantCloudForACollaborationProjectAndDesktopConnectorOnADrive()
    {
        var folder = NewPid();
        AddPump("401");
        var settings = Path.Combine(folder, "dc.json");
        var dwg = Path.Combine(folder, "PID DWG", "PID-400.dwg");
        // A Desktop Connector settings file, found through PIDGEN_DC_SETTINGS, maps the project
        // folder onto a drive and marks PID-400.dwg as locked by another user.
        File.WriteAllText(settings, JsonSerializer.Serialize(new
        {
            drives = new[] { new { name = "Autodesk Docs", root = folder, projects = new[] { new { hub = "Acme", name = "Plant A", folder, type = "Docs" } } } },
            files = new[] { new { path = dwg, lockOwner = "jdoe", lockTime = DateTime.UtcNow } },
        }));
        // The variable is cleared in finally, so tests that follow do not see these settings.
        Environment.SetEnvironmentVariable("PIDGEN_DC_SETTINGS", settings);
        try
        {
            var s = Status();
            Assert.Equal("desktopConnector", (string?)s["storage"]!["kind"]);
            Assert.Equal("Acme", (string?)s["storage"]!["hub"]);
            Assert.Equal("LockedByOther", (string?)s["activeDrawing"]!["autodeskDocs"]!["lock"]);
            Assert.Contains("locked in Autodesk Docs by jdoe", Error("save_drawing"));
        }
        finally { Environment.SetEnvironmentVariable("PIDGEN_DC_SETTINGS", null); }

        var xml = Path.Combine(folder, "Project.xml");
        // Setting Collaboration to true in Project.xml makes the project report plantCloud storage
        // once it is opened again.
        File.WriteAllText(xml, File.ReadAllText(xml).Replace("Collaboration=\"false\"", "Collaboration=\"true\""));
        // Start switches to another fresh copy, and the edited project is then loaded anew through
        // open_project.
        TestHost.Start();
        CloseAll();
        Ok("open_project", new { path = folder });
        Assert.Equal("plantCloud", (string?)Status()["storage"]!["kind"]);
    }
}
