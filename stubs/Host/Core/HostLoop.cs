// Stand-in for the CAD host (not the real product): the host's main thread, a queue of work and typed input.
using System.Collections.Concurrent;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>
/// The one main thread of the stand-in host: the host program runs <see cref="Run"/>; work posted from other threads
/// (the plug-in's pipe) and typed input lines are done there, one at a time.
/// </summary>
public static class HostLoop
{
    private static readonly BlockingCollection<Action> Work = new();
    private static readonly BlockingCollection<string> Input = new();

    /// <summary>The thread that runs the loop; null until it runs.</summary>
    internal static Thread? MainThread { get; private set; }
    /// <summary>True while a typed command runs (the editor is not quiescent).</summary>
    public static bool CommandActive { get; set; }
    /// <summary>Runs a typed command line (set by the host program).</summary>
    public static Action<string>? CommandRunner { get; set; }
    /// <summary>Where the editor writes (the host program's standard output by default).</summary>
    public static TextWriter Output { get; set; } = Console.Out;

    public static void Post(Action work) => Work.Add(work);

    /// <summary>A typed line: a command name, or the answer to the prompt of the running command.</summary>
    public static void Type(string line)
    {
        Input.Add(line);
        // Each line gets one turn of the loop; a line a prompt already took leaves its turn empty.
        Post(() => { if (Input.TryTake(out var l)) CommandRunner?.Invoke(l); });
    }

    /// <summary>No more typed input: a pending prompt is cancelled.</summary>
    public static void EndInput() => Input.CompleteAdding();

    /// <summary>The next typed line for a prompt, or null when input has ended.</summary>
    internal static string? NextLine()
    {
        try { return Input.Take(); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Does posted work on the calling thread until <paramref name="ct"/> is cancelled.</summary>
    public static void Run(CancellationToken ct)
    {
        MainThread = Thread.CurrentThread;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                Action work;
                try { work = Work.Take(ct); }
                catch (OperationCanceledException) { return; }
                try { work(); }
                catch (Exception ex) { Output.WriteLine("\nUnhandled: " + ex.Message); }
            }
        }
        finally { MainThread = null; }
    }

    /// <summary>Runs <paramref name="work"/> on the main thread and waits for it (the caller's own thread when no loop runs).</summary>
    public static T Invoke<T>(Func<T> work)
    {
        if (MainThread == null || MainThread == Thread.CurrentThread) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }
}
