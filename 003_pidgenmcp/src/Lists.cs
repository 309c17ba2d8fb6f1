using System.Data;
using System.Text.Json.Nodes;
using MiniExcelLibs;

namespace pidgen.mcp;

/// <summary>
/// The equipment, line, valve and instrument lists of a read_drawing result, and the workbook they are written to.
/// </summary>
public static class Lists
{
    /// <summary>One list: its column headers and its rows (column name -> value; absent = blank cell).</summary>
    public sealed record Sheet(string Name, List<string> Columns, List<Dictionary<string, object>> Rows);

    public static List<Sheet> Build(JsonNode? result)
    {
        var items = Objects(result?["items"]);
        var lines = Objects(result?["lines"]);
        var lineByHandle = new Dictionary<string, JsonObject>();
        foreach (var l in lines)
            if (Str(l["handle"]) is string h) lineByHandle.TryAdd(h, l);
        List<JsonObject> Hosts(JsonObject o) => Strings(o["lines"]).Where(lineByHandle.ContainsKey).Select(h => lineByHandle[h]).ToList();
        string LineTags(JsonObject o) => Join(Strings(o["lines"]).Select(h => lineByHandle.TryGetValue(h, out var l) ? Str(l["tag"]) ?? h : h).Distinct());
        IEnumerable<JsonObject> Kind(string kind) => items.Where(i => Str(i["kind"]) == kind);

        var equipment = NewSheet("Equipment", Kind("equipment"), ["Tag", "Class", "Style", "Handle", "X", "Y", "Lines"],
            i => new() { ["X"] = Num(i["x"]), ["Y"] = Num(i["y"]), ["Lines"] = LineTags(i) });
        var lineList = NewSheet("Lines", lines,
            ["Tag", "Line Number", "Service", "Size", "Spec", "From", "To", "Inline Items", "Class", "Style", "Handle"],
            l => new()
            {
                ["Line Number"] = Str(l["lineNumber"]), ["Service"] = Str(l["service"]), ["Size"] = Str(l["props"]?["Size"]),
                ["Spec"] = Str(l["props"]?["Spec"]), ["From"] = Str(l["from"]), ["To"] = Str(l["to"]), ["Inline Items"] = Join(Strings(l["inline"])),
            });
        // Valves take their spec and size from the line they sit in, unless they carry their own.
        var valves = NewSheet("Valves", Kind("valve"), ["Tag", "Class", "Style", "Handle", "Line", "Line Number", "Size", "Spec"],
            v => new()
            {
                ["Line"] = LineTags(v), ["Line Number"] = Hosts(v).Select(l => Str(l["lineNumber"])).FirstOrDefault(s => s != null),
                ["Size"] = Str(v["props"]?["Size"]) ?? Hosts(v).Select(l => Str(l["props"]?["Size"])).FirstOrDefault(s => s != null),
                ["Spec"] = Str(v["props"]?["Spec"]) ?? Hosts(v).Select(l => Str(l["props"]?["Spec"])).FirstOrDefault(s => s != null),
            });
        var instruments = NewSheet("Instruments", Kind("instrument"), ["Tag", "Class", "Style", "Handle", "Lines"],
            i => new() { ["Lines"] = LineTags(i) });
        return [equipment, lineList, valves, instruments];
    }

    /// <summary>Writes one .xlsx with one worksheet per sheet (header row, then the rows); replaces an existing file.</summary>
    public static void WriteXlsx(string file, List<Sheet> sheets)
    {
        var book = new Dictionary<string, object>();
        foreach (var s in sheets)
        {
            var table = new DataTable(s.Name);
            foreach (var c in s.Columns) table.Columns.Add(c, typeof(object));
            foreach (var r in s.Rows) table.Rows.Add(s.Columns.Select(c => r.GetValueOrDefault(c)).ToArray());
            book[s.Name] = table;
        }
        MiniExcel.SaveAs(file, book, overwriteFile: true);
    }

    // Rows hold Tag, Class, Style, Handle and the row's own cells, then one column per property (first-seen order)
    // whose name is not a fixed column (a line's Size and Spec are).
    private static Sheet NewSheet(string name, IEnumerable<JsonObject> source, List<string> columns,
        Func<JsonObject, Dictionary<string, object>> cells)
    {
        var fixedColumns = columns.ToList();
        var rows = new List<Dictionary<string, object>>();
        foreach (var o in source)
        {
            var row = cells(o);
            row["Tag"] = Str(o["tag"]);
            row["Class"] = Str(o["class"]);
            row["Style"] = Str(o["style"]);
            row["Handle"] = Str(o["handle"]);
            foreach (var (key, value) in o["props"] as JsonObject ?? [])
            {
                if (fixedColumns.Contains(key, StringComparer.OrdinalIgnoreCase)) continue;
                if (!columns.Contains(key, StringComparer.OrdinalIgnoreCase)) columns.Add(key);
                row[columns.First(c => c.Equals(key, StringComparison.OrdinalIgnoreCase))] = Str(value);
            }
            rows.Add(row);
        }
        return new Sheet(name, columns, rows);
    }

    private static List<JsonObject> Objects(JsonNode? array) => (array as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
    private static IEnumerable<string> Strings(JsonNode? array) => (array as JsonArray)?.Select(Str).OfType<string>() ?? [];
    private static string? Str(JsonNode? node) => node is JsonValue v && v.ToString() is { Length: > 0 } s ? s : null;
    private static object? Num(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
    private static string? Join(IEnumerable<string> parts) => string.Join(", ", parts) is { Length: > 0 } s ? s : null;
}
