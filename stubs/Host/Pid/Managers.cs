// Stand-in for the CAD host's API (not the real product): line groups and off-page links, kept as data-link rows.
using System.Collections.Specialized;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.PnIDObjects;

/// <summary>A line group is a PipeLineGroup row; each segment's row names it in its hidden value PnPGroupRow.</summary>
public class LineGroupManager(DataLinksManager dlm)
{
    internal const string GroupKey = "PnPGroupRow";

    /// <summary>The group row of a line segment; 0 when the object is not a segment or is in no group.</summary>
    public int GroupId(ObjectId segment)
    {
        if (segment.IsNull || segment.IsErased || segment.Database.Get(segment) is not LineSegment) return 0;
        return int.TryParse(dlm.Value(dlm.FindAcPpRowId(segment), GroupKey), out var g) ? g : 0;
    }

    public string LineNumber(int group) => dlm.GetProperties(group, new StringCollection { "LineNumber" }, true)[0];

    public string Service(int group) => dlm.GetProperties(group, new StringCollection { "Service" }, true)[0];
}

/// <summary>Links between off-page connectors: each of the two rows names the other in its hidden value PnPLinkedRow,
/// so the pair persists with the project's data links.</summary>
public class OffpageConnectionManager(DataLinksManager dlm)
{
    internal const string LinkKey = "PnPLinkedRow";

    public bool IsConnected(int row) => GetConnectedRowId(row) > 0;
    public bool IsConnected(ObjectId id) => IsConnected(dlm.FindAcPpRowId(id));
    public bool IsConnected(PpObjectId id) => IsConnected(Row(id));

    /// <summary>The linked connector's row; 0 when not linked, or when the other row is gone or does not name this one
    /// (a half of a pair that was not saved).</summary>
    public int GetConnectedRowId(int row) => Partner(row) is > 0 and var r && Exists(r) && Partner(r) == row ? r : 0;
    public int GetConnectedRowId(ObjectId id) => GetConnectedRowId(dlm.FindAcPpRowId(id));

    public void Connect(PpObjectId a, PpObjectId b) => Connect(Row(a), Row(b));
    public void Connect(ObjectId a, ObjectId b) => Connect(dlm.FindAcPpRowId(a), dlm.FindAcPpRowId(b));

    public void Disconnect(ObjectId id) => Disconnect(dlm.FindAcPpRowId(id));

    private void Connect(int a, int b)
    {
        foreach (var row in new[] { a, b })
            if (row <= 0 || !string.Equals(dlm.GetObjectClassname(row), "OffPageConnector", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Row " + row + " is not an off-page connector.");
        if (a == b) throw new ArgumentException("A connector cannot be linked to itself.");
        // A connector has one partner: an earlier link of either end is dropped.
        Disconnect(a);
        Disconnect(b);
        dlm.SetValue(a, LinkKey, b.ToString());
        dlm.SetValue(b, LinkKey, a.ToString());
    }

    private void Disconnect(int row)
    {
        var other = GetConnectedRowId(row);
        dlm.SetValue(row, LinkKey, "");
        if (other > 0) dlm.SetValue(other, LinkKey, "");
    }

    private bool Exists(int row)
    {
        try { dlm.GetObjectClassname(row); return true; }
        catch (ArgumentException) { return false; }
    }

    private int Partner(int row) => int.TryParse(dlm.Value(row, LinkKey), out var r) ? r : 0;

    /// <summary>The row of a data-link id, also for a drawing that is not open.</summary>
    private int Row(PpObjectId id) => int.Parse(dlm.GetProperties(id, new StringCollection { "PnPID" }, true)[0]);
}
