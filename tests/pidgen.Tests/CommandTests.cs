/*
 * Tests run each typed plug-in command the way a user would: TestHost.Type sends a command and the
 * answers to its prompts, in order, and returns what the host printed. TestHost.Call then asks the
 * plug-in for JSON to check the command's effect. Each test but the last begins with
 * TestHost.Start, which returns the project folder. The last test starts the host program as its
 * own process, types into its standard input and reads its standard output to the end.
 */
using Xunit;

namespace pidgen.Tests;

/// <summary>The typed commands, run as the host runs them: typed at the host program's prompt, loaded through CoreLoader.</summary>
public class CommandTests
{
    /// <summary>
    /// The demo layout that PIDGEN draws; one test also reads this file to work out a tag it
    /// expects to see.
    /// </summary>
    private static string Layout => Path.Combine(TestHost.Root, "002_pidgen", "layouts", "demo-pid.json");

    [Fact]
    public void PidNewDwgCreatesRegistersAndRefusesBadOrTakenNames()
    {
        var folder = TestHost.Start();
        // The second argument answers PIDNEWDWG's name prompt; the drawing is expected in the
        // project's "PID DWG" folder, with ".dwg" added to the typed name.
        var said = TestHost.Type("PIDNEWDWG", "PID-300");
        var path = Path.Combine(folder, "PID DWG", "PID-300.dwg");
        Assert.Contains("Created " + path, said);
        Assert.True(File.Exists(path));
        var status = TestHost.Call("status")["result"]!;
        Assert.Equal("PID-300.dwg", (string)status["activeDrawing"]!["name"]!);
        Assert.Equal("pid", (string)status["activeDrawing"]!["kind"]!);
        Assert.Contains("PID-300.dwg", status["pidDrawings"]!.AsArray().Select(d => (string)d!));

        // Both refusals come after PID-300 exists: a name with a slash is invalid, and typing
        // PID-300 again hits the existing file.
        Assert.Contains("not a valid file name", TestHost.Type("PIDNEWDWG", "bad/name"));
        Assert.Contains("already exists", TestHost.Type("PIDNEWDWG", "PID-300"));
    }

    [Fact]
    public void PidGenDrawsTheLayoutOnceIntoAnEmptyPid()
    {
        TestHost.Start();
        TestHost.Type("PIDNEWDWG", "PID-300");
        var said = TestHost.Type("PIDGEN", Layout);
        // The pattern requires "0 errors", so any failed object fails the test even when the
        // command finishes.
        Assert.Matches(@"PIDGEN done: \d+ objects, 0 errors", said);
        var read = TestHost.Call("read_drawing")["result"]!;
        // The expected tag is built from the second equipment entry's Type and Number props, so a
        // Type of P and a Number of 101 would have to appear as tag P-101.
        var pump = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Layout))!["equipment"]![1]!["props"]!;
        Assert.Contains(read["items"]!.AsArray(), i => (string?)i!["tag"] == $"{pump["Type"]}-{pump["Number"]}");
        Assert.NotEmpty(read["lines"]!.AsArray());

        // A second PIDGEN on a drawing that now has objects is refused, and a missing layout file
        // gives a failure message rather than stopping the host.
        Assert.Contains("Drawing already has", TestHost.Type("PIDGEN", Layout));
        Assert.Contains("PIDGEN failed", TestHost.Type("PIDGEN", Layout + ".missing"));
    }

    [Fact]
    public void PidClearAsksAndErasesOnlyOnYes()
    {
        TestHost.Start();
        TestHost.Type("PIDNEWDWG", "PID-300", "PIDGEN", Layout);
        var count = TestHost.Call("read_drawing")["result"]!["items"]!.AsArray().Count;
        Assert.True(count > 0);

        // Answering No must leave the item count exactly as before; only Yes erases.
        TestHost.Type("PIDCLEAR", "No");
        Assert.Equal(count, TestHost.Call("read_drawing")["result"]!["items"]!.AsArray().Count);
        Assert.Matches(@"PIDCLEAR erased \d+ P&ID objects", TestHost.Type("PIDCLEAR", "Yes"));
        Assert.Empty(TestHost.Call("read_drawing")["result"]!["items"]!.AsArray());
    }

    [Fact]
    public void PidInfoPrintsTheProjectAndTheActiveDrawing()
    {
        TestHost.Start();
        // Opening AI-DEMO-001 makes it the active drawing, which PIDINFO prints next to the
        // project's name.
        TestHost.Call("open_drawing", new { name = "AI-DEMO-001" });
        var said = TestHost.Type("PIDINFO");
        Assert.Contains("pidgen demo", said);
        Assert.Contains("AI-DEMO-001.dwg", said);
    }

    [Fact]
    public void TheHostProgramRunsAsAcadSoPidInfoCountsNoOtherWindow()
    {
        // TestHost.Demo() becomes the host's first argument, the project folder or Project.xml
        // path that Boot opens.
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "acad"), TestHost.Demo())
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Its own temp folder keeps its pipe apart from the in-process host's.
        start.Environment["TMPDIR"] = Directory.CreateTempSubdirectory().FullName;
        using var host = System.Diagnostics.Process.Start(start)!;
        host.StandardInput.WriteLine("PIDINFO");
        // QUIT cancels the host's loop, so the process exits and closes its output; without it
        // ReadToEnd would never return.
        host.StandardInput.WriteLine("QUIT");
        var said = host.StandardOutput.ReadToEnd();
        // The wait is bounded at 60 seconds so a hung host fails the test instead of blocking the
        // run.
        Assert.True(host.WaitForExit(60_000));
        // The host process is started from the file named acad, and PIDINFO must still report no
        // other Plant window.
        Assert.Contains("otherPlantWindows: 0", said);
    }
}
