using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace pidgen.mcp;

/// <summary>
/// The client side of the pidgen plug-in's pipe: one new connection per call, one JSON line {op, args} out,
/// one line back, returned unchanged. Failures on this side come back in the plug-in's own shape
/// {"ok":false,"error":...}, so callers can always parse the reply.
/// </summary>
public static class PlantPipe
{
    private const int ConnectTimeoutMs = 3000;

    public static async Task<string> Call(string op, object args, CancellationToken ct)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", "pidgen-" + Environment.UserName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await pipe.ConnectAsync(ConnectTimeoutMs, ct);
            var utf8 = new UTF8Encoding(false);
            using var writer = new StreamWriter(pipe, utf8, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, utf8, false, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { op, args }).AsMemory(), ct);
            return await reader.ReadLineAsync(ct)
                ?? Error("Plant 3D is not reachable: the pidgen plug-in closed the connection without an answer.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (TimeoutException)
        {
            return Error("Plant 3D is not reachable: no pidgen plug-in answered on this computer. Start Plant 3D with pidgen loaded and open a project.");
        }
        catch (Exception ex) { return Error("Plant 3D is not reachable: " + ex.Message); }
    }

    private static string Error(string message) => JsonSerializer.Serialize(new { ok = false, error = message });
}
