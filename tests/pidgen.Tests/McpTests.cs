/*
 * Tests call the MCP server's Tools methods end to end and check their answers against what the
 * host itself returns through TestHost.Call. A reply is JSON with ok, result and error fields; the
 * Ok helper fails on ok false and hands back result. Tools that can return a picture give a
 * CallToolResult whose first text block holds the JSON and whose second explains why no picture
 * was made. Other tests cover the no-connection path: they stop the plug-in's pipe and restart it
 * in a finally block, or stand up a bare pipe server that never answers. Lists.Build and WriteXlsx
 * are also tested on a hand-written drawing without the host.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Runtime;
using MiniExcelLibs;
using ModelContextProtocol.Protocol;
using pidgen.mcp;
using Xunit;

namespace pidgen.Tests;

/// <summary>
/// The MCP server's own code as it is joined: a tool method -> PlantPipe -> the pipe that the plug-in serves in the
/// test host (ApiHost, started by the host's plug-in load) -> the core, on a fresh copy of the demo project.
/// </summary>
public class McpTests
{
    /// <summary>
    /// The whole reply is the assertion message, so a failing tool call shows its error text in the
    /// test output.
    /// </summary>
    private static JsonNode Ok(string reply)
    {
        var r = JsonNode.Parse(reply);
        Assert.True((bool)r["ok"], reply);
        return r["result"];
    }

    /// <summary>
    /// The cast throws if block i is not text, which fails the test as loudly as a wrong value
    /// would.
    /// </summary>
    private static string Text(CallToolResult r, int i) => ((TextContentBlock)r.Content[i]).Text;

    [Fact]
    public async Task PidToolsAnswerFromTheHost()
    {
        TestHost.Start();
        Ok(await Tools.OpenDrawing("AI-DEMO-001"));
        var read = await Tools.ReadDrawing("AI-DEMO-001.dwg");
        Assert.Equal(TestHost.Call("read_drawing").ToJsonString(), JsonNode.Parse(read).ToJsonString()); // passed on unchanged
        Assert.Contains("P-101", Ok(read)["items"].AsArray().Select(i => (string)i["tag"]));
        Assert.NotNull(Ok(await Tools.GetConventions("pump"))["filter"]);
        // An unknown drawing is reported as ok false with the name in the error, not thrown as an
        // exception.
        var refused = JsonNode.Parse(await Tools.OpenDrawing("NO-SUCH-DRAWING"));
        Assert.False((bool)refused["ok"]);
        Assert.Contains("NO-SUCH-DRAWING", (string)refused["error"]);
    }

    [Fact]
    public async Task PreviewApplyAndCheckReturnTheJsonAndSayWhyThereIsNoPicture()
    {
        TestHost.Start();
        Ok(await Tools.OpenDrawing("AI-DEMO-001"));
        // A change set that only deletes HV-101 from the open drawing.
        var changes = JsonDocument.Parse("""{"drawing":"AI-DEMO-001.dwg","delete":["HV-101"]}""").RootElement;
        // With zoom off no picture is taken, so the second block must begin "No picture: ".
        var preview = await Tools.PreviewChanges(changes, zoom: false);
        Assert.False(preview.IsError, Text(preview, 0));
        Assert.StartsWith("No picture: ", Text(preview, 1));
        // The changesetId comes from the preview's JSON block; applying it is what actually
        // removes HV-101.
        Ok(await Tools.ApplyChanges((string)Ok(Text(preview, 0))["changesetId"]));
        Assert.DoesNotContain("HV-101", Ok(await Tools.ReadDrawing())["items"].AsArray().Select(i => (string)i["tag"]));
        Ok(await Tools.ClearPreview(default));

        var check = await Tools.CheckDrawing(zoom: false);
        Assert.NotNull(Ok(Text(check, 0))["issues"]);
        Assert.StartsWith("No picture: ", Text(check, 1));
        // Checking a drawing other than the active one is an error result rather than an ok false
        // reply.
        Assert.True((await Tools.CheckDrawing("OTHER.dwg")).IsError);
    }

    [Fact]
    public async Task ModelToolsAnswerFromTheHost()
    {
        TestHost.Start();
        Assert.NotNull(Ok(await Tools.GetModelConventions())["specs"]);
        // Creating a model drawing also makes it active, which the status call then reports as
        // kind "model".
        Ok(await Tools.CreateDrawing("MODEL-MCP", "model"));
        Assert.Equal("model", (string)Ok(await Tools.GetStatus(default))["activeDrawing"]["kind"]);
        Ok(await Tools.ReadModel("MODEL-MCP.dwg"));
    }

    [Fact]
    public async Task ProjectToolsAnswerFromTheHost()
    {
        var folder = TestHost.Start();
        // Both sides go through GetFullPath so that a relative path or a trailing separator
        // doesn't fail the comparison.
        Assert.Equal(Path.GetFullPath(folder), Path.GetFullPath((string)Ok(await Tools.GetStatus(default))["project"]["folder"]));
        Assert.Contains("Number", Ok(await Tools.ListClassProperties("Equipment")).ToJsonString());
        Ok(await Tools.XdbStatus(default));
        Ok(await Tools.ListOffpageConnectors());
    }

    [Fact]
    public async Task ExportListsWritesTheDrawingsListsIntoOneWorkbook()
    {
        TestHost.Start();
        Ok(await Tools.OpenDrawing("AI-DEMO-001"));
        var folder = Directory.CreateTempSubdirectory("pidgen-lists-").FullName;
        var result = Ok(await Tools.ExportLists(folder));
        var file = (string)result["file"];
        // The workbook must be written straight into the folder that was passed, not into a
        // subfolder.
        Assert.Equal(folder, Path.GetDirectoryName(file));
        Assert.Equal(["Equipment", "Lines", "Valves", "Instruments"], MiniExcel.GetSheetNames(file));
        Assert.Equal(["Equipment", "Lines", "Valves", "Instruments"], result["sheets"].AsArray().Select(s => (string)s["Name"]));
        var equipment = MiniExcel.Query(file, true, "Equipment").Cast<IDictionary<string, object>>().ToList();
        // MiniExcel reads the first row as headers, so the data rows it returns must match the row
        // count the tool reported for the sheet.
        Assert.Equal((int)result["sheets"][0]["rows"], equipment.Count);
        Assert.Contains(equipment, r => (string)r["Tag"] == "P-101");
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ListsHoldTagsLineDataAndPropertiesWithBlanksLeftBlank()
    {
        // The nozzle #1D belongs on no sheet; line #2A joins the pump and the valve; line #2B has
        // only a "?" tag and no props, to test blank cells.
        var drawing = JsonNode.Parse("""
            {"drawing":"X.dwg","items":[
              {"handle":"#1A","kind":"equipment","class":"CentrifugalPump","tag":"P-101","x":5,"y":8,"lines":["#2A"],"props":{"Type":"P","Number":"101"}},
              {"handle":"#1B","kind":"valve","class":"GateValve","tag":"HV-102","lines":["#2A"],"props":{"Code":"HV","Size":""}},
              {"handle":"#1C","kind":"instrument","class":"Instrumentation","tag":"","props":{"Area":"10"}},
              {"handle":"#1D","kind":"nozzle","class":"Nozzle"}],
             "lines":[{"handle":"#2A","tag":"4\"-CS150-PW-1001","from":"P-101","to":"off-page #1E","lineNumber":"1001",
                       "service":"PW","props":{"Size":"4\"","Spec":"CS150"},"inline":["HV-102"]},
                      {"handle":"#2B","tag":"?","props":{}}]}
            """);
        var sheets = Lists.Build(drawing);
        var file = Path.Combine(Directory.CreateTempSubdirectory("pidgen-lists-").FullName, "x.xlsx");
        // A file already at the target path must be overwritten by WriteXlsx.
        File.WriteAllText(file, "an older export in the same minute");
        Lists.WriteXlsx(file, sheets);

        IDictionary<string, object> Row(string sheet, int i) => MiniExcel.Query(file, true, sheet).Cast<IDictionary<string, object>>().ElementAt(i);
        // One equipment (the nozzle is dropped), two lines, one valve and one instrument.
        Assert.Equal([1, 2, 1, 1], sheets.Select(s => s.Rows.Count));
        // The equipment's Lines cell shows the line's tag, not its handle #2A.
        Assert.Equal(("P-101", "101", "4\"-CS150-PW-1001"), (Row("Equipment", 0)["Tag"], Row("Equipment", 0)["Number"], Row("Equipment", 0)["Lines"]));
        var line = Row("Lines", 0);
        Assert.Equal(("1001", "PW", "4\"", "CS150", "off-page #1E", "HV-102"),
            (line["Line Number"], line["Service"], line["Size"], line["Spec"], line["To"], line["Inline Items"]));
        // A missing property reads back from the sheet as null, not as a string.
        Assert.Null(Row("Lines", 1)["Size"]);
        var valve = Row("Valves", 0);
        // The valve's Line Number, Size and Spec all match line #2A, so its own blank Size shows
        // as 4".
        Assert.Equal(("HV-102", "1001", "4\"", "CS150"), (valve["Tag"], valve["Line Number"], valve["Size"], valve["Spec"]));
        // An empty tag is written as a blank cell and reads back as null.
        Assert.Equal((null, "10"), (Row("Instruments", 0)["Tag"], Row("Instruments", 0)["Area"]));
        // A null drawing still builds the sheets, but every one of them is empty.
        Assert.Empty(Lists.Build(null).SelectMany(s => s.Rows));
        Directory.Delete(Path.GetDirectoryName(file), true);
    }

    [Fact]
    public async Task WithoutThePlugInToolsAnswerQuicklyThatPlant3dIsNotReachable()
    {
        TestHost.Start();
        var plugin = (IExtensionApplication)Activator.CreateInstance(AppDomain.CurrentDomain.GetAssemblies()
            .Single(a => a.GetName().Name == "pidgen").GetType("pidgen.App"));
        // Terminate on a new App instance is enough to stop the pipe, and the finally block
        // restarts it with Initialize so later tests can connect.
        plugin.Terminate(); // the plug-in stops serving its pipe
        try
        {
            // A short pause so the pipe server is really gone before the call below is made.
            await Task.Delay(200);
            var started = DateTime.UtcNow;
            var status = JsonNode.Parse(await Tools.GetStatus(default));
            Assert.Contains("not reachable", (string)status["error"]);
            // A missing pipe must be reported within ten seconds, not left to hang until some long
            // timeout.
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
            Assert.True((await Tools.CheckDrawing()).IsError);

            // A pipe that closes without an answer.
            using (var pipe = new NamedPipeServerStream("pidgen-" + Environment.UserName, PipeDirection.InOut, 1,
                       PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly))
            {
                // The call starts before WaitForConnectionAsync so that the client connects to
                // this server, whose name matches the one the ping test expects.
                var call = Tools.GetStatus(default);
                await pipe.WaitForConnectionAsync();
                await new StreamReader(pipe).ReadLineAsync();
                // Hanging up after reading the request line, without writing an answer, must also
                // be reported as not reachable.
                pipe.Disconnect();
                Assert.Contains("not reachable", (string)JsonNode.Parse(await call)["error"]);
            }
        }
        finally { plugin.Initialize(); }
    }

    [Fact]
    public async Task PingIsAnsweredWhileTheHostsMainThreadIsBusy()
    {
        TestHost.Start();
        using var busy = new ManualResetEventSlim();
        // The posted job keeps the host's main thread blocked for up to ten seconds; a ping that
        // still comes back shows the pipe answers it without that thread.
        Autodesk.AutoCAD.ApplicationServices.HostLoop.Post(() => busy.Wait(10000));
        // The finally block releases the main thread even if the assertion fails, so later tests
        // are not stuck behind it.
        try { Assert.Equal("pidgen-" + Environment.UserName, (string)Ok(await PlantPipe.Call("ping", new { }, default))["pipe"]); }
        finally { busy.Set(); }
    }

    [Fact]
    public void BulkEditPromptCarriesTheEdit()
        => Assert.Contains("Bulk edit in the active P&ID: renumber lines 3001-3005 to 4001-4005.", Prompts.BulkEdit("renumber lines 3001-3005 to 4001-4005"));
}
