using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace pidgen;

/// <summary>
/// JSON requests over a named pipe, one request/response per line. Requests arrive on a pipe thread; a UI control
/// (created at startup) marshals each onto the AutoCAD main thread. One request at a time, so the client can't
/// overlap operations on the single-threaded editor.
/// </summary>
internal static class ApiHost
{
    // Serializes requests (pipe thread → main thread). Never held while touching the editor from outside the main thread.
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    private static System.Windows.Forms.Control _ui = null!;
    private static CancellationTokenSource _cts = null!;

    /// <summary>
    /// The per-user suffix keeps each Windows user on a separate pipe and a separate mutex, so
    /// sessions from different users never serve each other's clients.
    /// </summary>
    public static string PipeName => "pidgen-" + Environment.UserName;

    /// <summary>
    /// Call on the AutoCAD main thread (from IExtensionApplication.Initialize). A background thread takes the pipe's
    /// mutex; once this instance holds it, the listener starts serving. If another instance holds it, this one waits
    /// and takes over when that one closes.
    /// </summary>
    public static void Start()
    {
        _ui = new System.Windows.Forms.Control();
        _ui.CreateControl(); // force-create the handle on the main thread so BeginInvoke works from the pipe thread
        _cts = new CancellationTokenSource();

        var owner = new ManualResetEventSlim(); // set once this instance holds the mutex

        // Plain background thread (not a Task): a mutex must be released by the thread that acquired it.
        new Thread(() => HoldServerMutex(owner, _cts.Token)) { IsBackground = true, Name = "pidgen mutex" }.Start();
        // The listener waits on the same event before accepting anything, so only the instance
        // holding the mutex ever answers on this pipe name.
        Task.Run(() => Listen(owner, _cts.Token));
    }

    public static void Stop() => _cts?.Cancel();

    /// <summary>
    /// Holds a named mutex for the pipe name while this instance serves it, and releases it on shutdown so the next
    /// instance can take over.
    /// </summary>
    private static void HoldServerMutex(ManualResetEventSlim owner, CancellationToken ct)
    {
        using var mutex = new Mutex(false, @"Local\" + PipeName);

        try
        {
            // A one-second wait keeps the loop checking for shutdown while another instance still
            // owns the mutex.
            while (!mutex.WaitOne(1000))
            {
                if (ct.IsCancellationRequested) return;
            }
        }
        catch (AbandonedMutexException) { }

        // An abandoned mutex is owned by this thread once the exception is thrown, so falling
        // through to serve is correct.
        owner.Set();
        ct.WaitHandle.WaitOne();

        // Release happens on the thread that acquired the mutex; doing it from any other thread
        // would throw.
        mutex.ReleaseMutex();
    }

    // Waits until this instance holds the mutex, then accepts clients one connection after another.
    private static async Task Listen(ManualResetEventSlim owner, CancellationToken ct)
    {
        await Task.Run(() => owner.Wait(ct), ct);

        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;

            try
            {
                // Allowing the maximum number of instances lets a new listener stream exist while
                // earlier clients are still connected, so several clients can hold connections at
                // once.
                pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);

                var client = pipe;
                // Each client is served in the background so the loop can immediately open the
                // next listener instance.
                _ = Task.Run(() => Serve(client, ct));
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                return;
            }
            catch (Exception)
            {
                pipe?.Dispose();
                // The one-second pause stops a persistent pipe creation failure from turning into
                // a busy loop.
                await Task.Delay(1000, ct);
            }
        }
    }

    private static async Task Serve(NamedPipeServerStream pipe, CancellationToken ct)
    {
        using (pipe)
        {
            var reader = new StreamReader(pipe, new UTF8Encoding(false));
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };

            try
            {
                string line;

                while ((line = await reader.ReadLineAsync(ct)) != null)
                {
                    await writer.WriteLineAsync(await Execute(line));
                }
            }
            catch (Exception) { /* client disconnected or framing error; serve the next one */ }
        }
    }

    private static async Task<string> Execute(string line)
    {
        string op, args;

        try
        {
            JsonNode? req = JsonNode.Parse(line);
            op = req?["op"]?.GetValue<string>() ?? throw new FormatException("missing op");
            args = req!["args"]?.ToJsonString() ?? "{}";
        }
        catch (Exception ex)
        {
            return Error("Bad request: " + ex.Message);
        }

        // The ping reply bypasses the semaphore and the main thread, so it still answers while the
        // editor is blocked.
        if (op == "ping") return JsonSerializer.Serialize(new { ok = true, result = new { pipe = PipeName } });

        await OneAtATime.WaitAsync();

        try
        {
            var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Marshalling goes through the control created in Start, whose handle belongs to the
            // main thread.
            _ui.BeginInvoke(() => OnMainThread(op, args, reply));

            // If something blocks the main thread (MessageBox, modeless dialog, running command) we wait, not crash.
            if (await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromMinutes(3))) == reply.Task)
                return reply.Task.Result;

            // After a timeout the queued call can still run later; the semaphore is released
            // anyway, so the next request may be queued behind it.
            return Error("Timed out waiting for Plant 3D (3 minutes). It may be showing a dialog or running a command.");
        }
        finally
        {
            OneAtATime.Release();
        }
    }

    /// <summary>Runs a request on AutoCAD's main thread. Everything that touches the database or editor lives here.</summary>
    private static void OnMainThread(string op, string args, TaskCompletionSource<string> reply)
    {
        try
        {
            // Don't fight the application's own state: hands off while a command is running.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            // With no active document the request still goes to the core library, which must cope
            // with a null document.
            if (doc != null && !doc.Editor.IsQuiescent)
            {
                reply.TrySetResult(Error("Plant 3D is busy: a command is running. Finish or cancel it (Esc) in Plant 3D, then try again."));
                return;
            }

            // TrySetResult is used so a reply that arrives after a timeout does nothing instead of
            // throwing.
            reply.TrySetResult(CoreLoader.Handle(op, args));
        }
        catch (Exception ex)
        {
            reply.TrySetResult(Error(ex.Message));
        }
    }

    private static string Error(string message) => JsonSerializer.Serialize(new { ok = false, error = message });
}
