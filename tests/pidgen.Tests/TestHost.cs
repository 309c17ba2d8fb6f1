using Autodesk.AutoCAD.ApplicationServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pidgen.Tests;

/// <summary>Boots the stand-in host program in this process, the way `acad` starts, on a fresh copy of the demo project.</summary>
public static class TestHost
{
    private static Thread? _loop;
    public static StringWriter Output { get; } = new();

    /// <summary>A fresh copy of stubs/demo, opened as the current project with no drawing open; returns its folder.</summary>
    public static string Start()
    {
        foreach (var d in Application.DocumentManager.Cast<Document>().ToList()) d.CloseAndDiscard();
        var folder = Demo();
        HostLoop.Output = Output;
        PlantHost.Host.Boot(folder);
        if (_loop == null)
        {
            _loop = new Thread(() => HostLoop.Run(CancellationToken.None)) { IsBackground = true, Name = "host main" };
            _loop.Start();
        }
        return folder;
    }

    /// <summary>A fresh copy of stubs/demo in the temp folder; returns its folder.</summary>
    public static string Demo()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pidgen-test-" + Guid.NewGuid().ToString("N")[..8]);
        Copy(Path.Combine(Root, "stubs", "demo"), folder);
        return folder;
    }

    /// <summary>Types lines into the host, waits until they ran, and returns what the host printed meanwhile.</summary>
    public static string Type(params string[] lines)
    {
        var before = Output.ToString().Length;
        foreach (var l in lines) HostLoop.Type(l);
        HostLoop.Invoke(() => 0);
        return Output.ToString()[before..];
    }

    /// <summary>A pipe operation as ApiHost runs it: on the host's main thread, through the core's Api.Handle.</summary>
    public static JsonNode Call(string op, object? args = null) =>
        JsonNode.Parse(HostLoop.Invoke(() => Api.Handle(op, JsonSerializer.Serialize(args ?? new { }))))!;

    /// <summary>The result of an operation that must succeed.</summary>
    public static JsonNode Ok(string op, object? args = null)
    {
        var r = Call(op, args);
        Assert.True((bool)r["ok"]!, r.ToJsonString());
        return r["result"]!;
    }

    /// <summary>The error of an operation that must fail.</summary>
    public static string Error(string op, object? args = null)
    {
        var r = Call(op, args);
        Assert.False((bool)r["ok"]!, r.ToJsonString());
        return (string)r["error"]!;
    }

    /// <summary>The strings of a JSON array.</summary>
    public static IEnumerable<string> Strings(JsonNode? a) => a!.AsArray().Select(x => (string)x!);

    /// <summary>The checkout's root folder, found from this source file's path.</summary>
    public static string Root { get; } = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourcePath())!, "..", ".."));

    private static string SourcePath([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
