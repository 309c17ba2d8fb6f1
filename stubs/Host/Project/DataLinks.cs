// Stand-in for the CAD host's API (not the real product): data links between drawing objects and a part's property rows.
//
// One DataLinksManager per project part, over that part's PnPDatabase. A row is linked to drawing objects by
// (drawing id, handle, sub-object index); drawing ids are the part's registered drawings, and a Database is a drawing of
// the part when its Filename is a registered drawing's path. Erasing a linked object deletes its rows; saving a drawing
// commits its rows to the part's file (see DataObjects.cs).
//
// Internal plumbing for the other stand-in areas: AddObjectRow, AddRow, Link, DeleteRow, RowOf, Value, SetValue (which
// also takes hidden "PnP..." values such as PnPGroupRow), Part.
using System.Collections.Specialized;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.DataLinks;

/// <summary>A data-link id: a drawing id, an object handle and a sub-object index (0 = the object itself).</summary>
public class PpObjectId
{
    internal PpObjectId(int dwgId, long handle, int sub)
    {
        DwgId = dwgId;
        dbHandle = handle;
        SubIndex = sub;
    }

    public int DwgId { get; }
    public long dbHandle { get; }
    internal int SubIndex { get; }
}

public class DataLinksManager
{
    static DataLinksManager()
    {
        Database.ObjectErased += o => Each(m => m.OnErased(o));
        Database.Saved += db => Each(m => m.OnSaved(db));
    }

    private static void Each(Action<DataLinksManager> a)
    {
        var project = PlantApplication.CurrentProject;
        if (project == null) return;
        foreach (Project part in project.ProjectParts) a(part.DataLinksManager);
    }

    internal DataLinksManager(Project part)
    {
        Part = part;
        Db.OpenDrawing = GetDrawing;
    }

    internal Project Part { get; }
    private PnPDatabase Db => Part.Database;

    public PnPDatabase GetPnPDatabase() => Db;

    // ------------------------------------------------------------------ drawings

    /// <summary>The part's drawing id of a drawing database (by its file), or -1.</summary>
    public int GetDrawingId(Database db)
    {
        if (db == null || string.IsNullOrEmpty(db.Filename)) return -1;
        var d = Db.Drawings.FirstOrDefault(x => SamePath(Part.DrawingPath(x), db.Filename));
        return d?.Id ?? -1;
    }

    /// <summary>The drawing id of a registered drawing's guid, or -1.</summary>
    public int GetDrawingId(string drawingGuid) =>
        Db.Drawings.FirstOrDefault(x => string.Equals(x.Guid, drawingGuid, StringComparison.OrdinalIgnoreCase))?.Id ?? -1;

    /// <summary>The open document's database of that drawing, or null.</summary>
    public Database GetDrawing(int dwgId)
    {
        var d = Db.Drawings.FirstOrDefault(x => x.Id == dwgId);
        if (d == null) return null;
        string path = Part.DrawingPath(d);
        return Application.DocumentManager.Cast<Document>().Select(x => x.Database)
            .FirstOrDefault(db => db != null && SamePath(db.Filename, path));
    }

    private static bool SamePath(string a, string b) =>
        !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------ objects and rows

    private int DrawingOf(ObjectId id) =>
        id.IsNull ? throw new ArgumentException("Null object id.")
        : GetDrawingId(id.Database) is > 0 and var d ? d
        : throw new InvalidOperationException("The object is not in a drawing of the project's " + Part.PartName + " part.");

    /// <summary>The row linked to a drawing object (or one of its sub-objects), or -1.</summary>
    internal int RowOf(ObjectId id, int sub = 0)
    {
        if (id.IsNull || GetDrawingId(id.Database) is not (> 0 and var dwg)) return -1;
        return RowOf(dwg, id.Handle.Value, sub);
    }

    private int RowOf(int dwg, long handle, int sub)
    {
        Db.Sync();
        return Db.Rows.Values.FirstOrDefault(r => r.Links.Any(l => l.Dwg == dwg && l.Handle == handle && l.Sub == sub))?.Id ?? -1;
    }

    public int FindAcPpRowId(ObjectId id) =>
        RowOf(id) is > 0 and var row ? row : throw new InvalidOperationException("The object " + id.Handle + " has no data row.");

    private int RowOf(PpObjectId p) =>
        RowOf(p.DwgId, p.dbHandle, p.SubIndex) is > 0 and var row ? row
        : throw new InvalidOperationException($"No data row for object {p.dbHandle:X} (sub {p.SubIndex}) of drawing {p.DwgId}.");

    public LinkedList<PpObjectId> FindAcPpObjectIds(int rowId) =>
        new(Db.Row(rowId).Links.Select(l => new PpObjectId(l.Dwg, l.Handle, l.Sub)));

    public PpObjectId MakeAcPpObjectId(ObjectId id) => MakeAcPpObjectId(id, 0);

    public PpObjectId MakeAcPpObjectId(ObjectId id, int subIndex) => new(DrawingOf(id), id.Handle.Value, subIndex);

    /// <summary>The object in the open drawing; one of a drawing that is not open comes from its file, read into a side
    /// database; a null id when the object is gone.</summary>
    public ObjectId MakeAcDbObjectId(PpObjectId p) => MakeAcDbObjectId(p, GetDrawing(p.DwgId) ?? ReadClosed(p.DwgId));

    private Database ReadClosed(int dwgId)
    {
        var d = Db.Drawings.FirstOrDefault(x => x.Id == dwgId);
        if (d == null || !File.Exists(Part.DrawingPath(d))) return null;
        var db = new Database(false, true);
        db.ReadDwgFile(Part.DrawingPath(d), FileOpenMode.OpenForReadAndAllShare, true, "");
        return db;
    }

    public ObjectId MakeAcDbObjectId(PpObjectId p, Database db)
    {
        if (db == null) return ObjectId.Null;
        try { return db.GetObjectId(false, new Handle(p.dbHandle), 0); }
        catch (ArgumentException) { return ObjectId.Null; }
    }

    public string GetObjectClassname(int rowId) => Db.Row(rowId).Class;

    /// <summary>Rows of the class (and classes derived from it) in one drawing.</summary>
    public PnPRowIdArray SelectAcPpRowIds(int dwgId, string className)
    {
        Db.Sync();
        return new PnPRowIdArray(Db.Rows.Values
            .Where(r => (r.Dwg == dwgId || r.Links.Any(l => l.Dwg == dwgId)) && Db.Tables[r.Class]?.IsKindOf(className) == true)
            .Select(r => r.Id));
    }

    // ------------------------------------------------------------------ properties

    public StringCollection GetProperties(int rowId, StringCollection names, bool includeHidden)
    {
        var r = Db.Row(rowId);
        var values = new StringCollection();
        foreach (string n in names) values.Add(Db.Value(r, n));
        return values;
    }

    public StringCollection GetProperties(ObjectId id, StringCollection names, bool includeHidden) =>
        GetProperties(FindAcPpRowId(id), names, includeHidden);

    public StringCollection GetProperties(PpObjectId id, StringCollection names, bool includeHidden) =>
        GetProperties(RowOf(id), names, includeHidden);

    /// <summary>Every property of the object's class in column order (root class first), hidden PnP values left out.</summary>
    public List<KeyValuePair<string, string>> GetAllProperties(ObjectId id, bool includeEmpty)
    {
        var r = Db.Row(FindAcPpRowId(id));
        var table = Db.Tables[r.Class];
        return table.AllColumns.Where(c => !c.Name.StartsWith("PnP"))
            .Select(c => new KeyValuePair<string, string>(c.Name, Db.Value(r, c.Name)))
            .Where(kv => includeEmpty || kv.Value.Length > 0).ToList();
    }

    /// <summary>Sets the class's properties; unknown names, hidden PnP names and a Tag computed from a tag format are
    /// left as they are.</summary>
    public void SetProperties(int rowId, StringCollection names, StringCollection values)
    {
        var r = Db.Row(rowId);
        var columns = Db.Tables[r.Class]?.AllColumns;
        bool changed = false;
        for (int i = 0; i < names.Count && i < values.Count; i++)
        {
            string n = names[i];
            if (n == null || n.StartsWith("PnP") || columns?.Contains(n) != true) continue;
            if (n.Equals("Tag", StringComparison.OrdinalIgnoreCase) && Db.TagFormatOf(r.Class) != null) continue;
            string v = values[i] ?? "";
            if (r.Values.TryGetValue(n, out var old) && old == v) continue;
            r.Values[columns[n].Name] = v;
            changed = true;
        }
        if (changed) Db.Changed(r);
    }

    public void SetProperties(ObjectId id, StringCollection names, StringCollection values) =>
        SetProperties(FindAcPpRowId(id), names, values);

    // ------------------------------------------------------------------ plumbing for the other stand-in areas

    /// <summary>A new row of the class, linked to the object (or its sub-object).</summary>
    internal int AddObjectRow(ObjectId id, string className, int sub = 0)
    {
        int dwg = DrawingOf(id);
        var r = Db.NewRow(className, dwg);
        r.Links.Add(new LinkData { Dwg = dwg, Handle = id.Handle.Value, Sub = sub });
        Db.Changed(r);
        return r.Id;
    }

    /// <summary>A new row with no object (e.g. a line group); it belongs to the given drawing (else the active one) when
    /// that is one of the part's.</summary>
    internal int AddRow(string className, Database db = null)
    {
        int dwg = GetDrawingId(db ?? Application.DocumentManager.MdiActiveDocument?.Database);
        return Db.NewRow(className, Math.Max(dwg, 0)).Id;
    }

    internal void Link(int rowId, ObjectId id, int sub = 0)
    {
        int dwg = DrawingOf(id);
        var r = Db.Row(rowId);
        r.Links.RemoveAll(l => l.Dwg == dwg && l.Handle == id.Handle.Value && l.Sub == sub);
        r.Links.Add(new LinkData { Dwg = dwg, Handle = id.Handle.Value, Sub = sub });
        if (r.Dwg == 0) r.Dwg = dwg;
        Db.Changed(r);
    }

    internal void DeleteRow(int rowId) => Db.Remove(Db.Row(rowId));

    /// <summary>A value as GetProperties reports it (hidden PnP values included).</summary>
    internal string Value(int rowId, string name) => Db.Value(Db.Row(rowId), name);

    /// <summary>Stores any value on the row, hidden "PnP..." bookkeeping values included (PnPID excepted).</summary>
    internal void SetValue(int rowId, string name, string value)
    {
        if (name.Equals("PnPID", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("PnPID is read-only.");
        var r = Db.Row(rowId);
        if (r.Values.TryGetValue(name, out var old) && old == (value ?? "")) return;
        r.Values[name] = value ?? "";
        Db.Changed(r);
    }

    // ------------------------------------------------------------------ host events

    private void OnErased(DBObject o)
    {
        if (o.ObjectId.IsNull || GetDrawingId(o.Database) is not (> 0 and var dwg)) return;
        Db.Sync();
        long h = o.Handle.Value;
        foreach (var r in Db.Rows.Values.Where(r => r.Links.Any(l => l.Dwg == dwg && l.Handle == h)).ToList())
        {
            r.Links.RemoveAll(l => l.Dwg == dwg && l.Handle == h);
            if (r.Links.Count == 0) Db.Remove(r);
            else Db.Changed(r);
        }
    }

    private void OnSaved(Database db)
    {
        if (GetDrawingId(db) is > 0 and var dwg) Db.CommitDrawing(dwg);
    }
}
