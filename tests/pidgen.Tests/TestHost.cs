using Autodesk.AutoCAD.ApplicationServices;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pidgen.Tests;

/// <summary>Boots the stand-in host program in this process, the way `plant` starts, on a fresh copy of the demo project.</summary>
public static class TestHost
{
    private static Thread? _loop;
    public static StringWriter Output { get; } = new();

    /// <summary>A fresh copy of stubs/demo, opened as the current project with no drawing open; returns its folder.</summary>
    public static string Start()
    {
        foreach (var d in Application.DocumentManager.Cast<Document>().ToList()) d.CloseAndDiscard();
        var folder = Path.Combine(Path.GetTempPath(), "pidgen-test-" + Guid.NewGuid().ToString("N")[..8]);
        Copy(Path.Combine(Root, "stubs", "demo"), folder);
        HostLoop.Output = Output;
        PlantHost.Host.Boot(folder);
        if (_loop == null)
        {
            _loop = new Thread(() => HostLoop.Run(CancellationToken.None)) { IsBackground = true, Name = "host main" };
            _loop.Start();
        }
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

    /// <summary>One request through the plug-in's pipe, as a client sends it; returns the reply {ok, result|error}.</summary>
    public static JsonNode Call(string op, object? args = null)
    {
        using var pipe = new NamedPipeClientStream(".", "pidgen-" + Environment.UserName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        pipe.Connect(10000);
        var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        writer.WriteLine(JsonSerializer.Serialize(new { op, args = args ?? new { } }));
        return JsonNode.Parse(new StreamReader(pipe, new UTF8Encoding(false)).ReadLine()!)!;
    }

    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "pidgen.sln"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("pidgen.sln not found above " + AppContext.BaseDirectory);
        }
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
