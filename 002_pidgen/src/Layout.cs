using System.Text.Json;
using System.Text.Json.Serialization;

namespace pidgen;

/// <summary>
/// "What to change in this drawing and that's it." CREATE adds new things;
/// UPDATE moves/retags/relinks existing ones (which may be in a DIFFERENT
/// drawing than this one -- a move); DELETE removes. Refs live in the domain
/// they apply to: obj:&lt;Ref&gt; for objects, stream:&lt;name&gt; for streams, and a
/// bare number for a link *index* (links use no unique key -- they are
/// defined by the two lists they connect).
/// </summary>
public sealed class ChangeSet
{
    /// <summary>The line-list / pipe-stream name this set belongs to.</summary>
    public string Drawing { get; set; }
    public Layout Create { get; set; } = new();
    public List<Update> Update { get; set; } = new();
    /// <summary>
    /// Entries use the same ref forms as Update.Ref.
    /// </summary>
    public List<string> Delete { get; set; } = new();
}

/// <summary>
/// One requested edit to an existing object, stream or link, picked by Ref; which fields apply
/// depends on the Ref's domain.
/// </summary>
public sealed class Update
{
    public string Ref { get; set; }                       // obj:<Ref> | stream:<name> | <link index>
    /// <summary>
    /// Null means no move; a non-null array places the object at these coordinates.
    /// </summary>
    public double[] MoveTo { get; set; }                  // move object (its group is unaffected)
    /// <summary>
    /// Nullable so that absent means leave the end as is, distinct from index 0.
    /// </summary>
    public int? LinkTo { get; set; }                      // stream:<name> only: repoint to this end object/label index
    public bool Unlink { get; set; }                      // stream:<name> only: clear that end back to unconnected
    public Dictionary<string, string> Props { get; set; } = new(); // one object
    /// <summary>
    /// Applies to every member of the line list, unlike Props, which touches only the referenced
    /// object.
    /// </summary>
    public Dictionary<string, string> GroupProps { get; set; } = new(); // whole line list: PTAGNO, PLINENO ...
}

/// <summary>
/// What to add to a P&amp;ID: the `create` part of a change set, and (with a name) a PIDGEN layout file.
/// Lists are never null, also when the JSON gives null for one.
/// </summary>
public sealed class Layout : IJsonOnDeserialized
{
    /// <summary>Reads change sets, stored change sets and layout files: camelCase keys, dictionary keys as written.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Shown by PIDGEN; null falls back to the file name.</summary>
    public string? Name { get; set; }
    public List<Item> Equipment { get; set; } = new();
    public List<Item> Instruments { get; set; } = new();
    public List<Item> Offpage { get; set; } = new();
    public List<Line> Lines { get; set; } = new();
    /// <summary>Valves and inline instruments; placed after the lines they sit on.</summary>
    public List<Item> Inline { get; set; } = new();

    public static Layout Load(string path) => JsonSerializer.Deserialize<Layout>(File.ReadAllText(path), JsonOptions)!;

    void IJsonOnDeserialized.OnDeserialized()
    {
        Equipment ??= new();
        Instruments ??= new();
        Offpage ??= new();
        Lines ??= new();
        Inline ??= new();
    }
}

/// <summary>One symbol to add: equipment, instrument, off-page connector or inline item.</summary>
public sealed class Item : IJsonOnDeserialized
{
    /// <summary>Key inside the change set; the real tag comes from Props through the tag format.</summary>
    public string? Id { get; set; }
    /// <summary>Symbol or off-page connector style name.</summary>
    public string? Style { get; set; }
    /// <summary>Insertion point, drawing inches.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Degrees; null means 0, or the host line's angle for an inline item.</summary>
    public double? Rotation { get; set; }
    public double Scale { get; set; } = 1.0;
    public Dictionary<string, string> Props { get; set; } = new();
    /// <summary>Label (annotation) style name.</summary>
    public string? Label { get; set; }
    /// <summary>[x, y] of the label.</summary>
    public double[]? LabelAt { get; set; }
    /// <summary>Off-page only: the row of the connector in another drawing to link to.</summary>
    public int? LinkTo { get; set; }

    void IJsonOnDeserialized.OnDeserialized() => Props ??= new();
}

/// <summary>One pipe line to add through its points.</summary>
public sealed class Line : IJsonOnDeserialized
{
    public string? Id { get; set; }
    /// <summary>Line style name.</summary>
    public string? Style { get; set; }
    /// <summary>[x, y] vertices, drawing inches.</summary>
    public List<double[]> Points { get; set; } = new();
    /// <summary>A new id, an existing tag, or "#handle"; null leaves the end open.</summary>
    public string? From { get; set; }
    public string? To { get; set; }
    /// <summary>Segment properties (e.g. Size, Spec).</summary>
    public Dictionary<string, string> Props { get; set; } = new();
    /// <summary>Line group properties (e.g. Service, LineNumber).</summary>
    public Dictionary<string, string> GroupProps { get; set; } = new();
    public string? Label { get; set; }
    public double[]? LabelAt { get; set; }

    void IJsonOnDeserialized.OnDeserialized()
    {
        Points ??= new();
        Props ??= new();
        GroupProps ??= new();
    }
}
