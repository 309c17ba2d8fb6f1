using System.Text.Json.Nodes;

namespace pidgen;

/// <summary>
/// PIDINFO: prints what the status operation reports (project, storage, active drawing, open documents,
/// the project's drawings, the writer lock), one line per field, on the command line.
/// </summary>
public static class InfoCommand
{
    public static void Run()
    {
        using var log = new Log("pidinfo");
        try
        {
            // The same reply the pipe's "status" gives, so the command and the AI tools never disagree.
            var reply = JsonNode.Parse(Api.Handle("status", "{}"))!;
            if (reply["ok"]?.GetValue<bool>() != true)
            {
                log.Error("PIDINFO failed: " + reply["error"]);
                return;
            }
            log.Info("pidgen " + reply["result"]?["version"]);
            var result = reply["result"]!.AsObject();
            // The reply leaves out what is null, so a missing project is said here.
            if (!result.ContainsKey("project")) log.Info("project: none open");
            foreach (var (key, value) in result)
                if (key != "version") Print(log, key, value);
        }
        catch (Exception ex) { log.Error("PIDINFO failed", ex); }
    }

    /// <summary>Objects become dotted names, arrays a comma list, empty ones "none".</summary>
    private static void Print(Log log, string name, JsonNode? value)
    {
        if (value is JsonObject obj)
        {
            foreach (var (key, inner) in obj) Print(log, name + "." + key, inner);
            if (obj.Count == 0) log.Info(name + ": none");
        }
        else if (value is JsonArray list)
            log.Info(name + ": " + (list.Count == 0 ? "none" : string.Join(", ", list.Select(x => x is JsonValue ? x.ToString() : x?.ToJsonString()))));
        else
            log.Info(name + ": " + (value?.ToString() ?? "none"));
    }
}
