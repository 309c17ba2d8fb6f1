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
