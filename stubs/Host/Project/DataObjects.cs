// Stand-in for the CAD host's API (not the real product): a project part's class database (tables, columns, rows).
//
// One PnPDatabase per project part, read from and written to the part's .dcf file, which in this stand-in is plain
// JSON (camelCase):
//   { "comment": "Stand-in for the CAD host's data ...", "format": "pidgen stand-in part database 1",
//     "tables":   [ { "name", "base" (null at a root), "attributes": {name: value},
//                     "columns": [ { "name", "type" ("String", "Int32", "Double"), "length", "attributes": {..} } ] } ],
//     "tagFormats": { "<format name>": { "className", "formatString" ("[Type]-[Number]") } },
//     "drawings": [ { "id", "guid", "name" ("X.dwg"), "file" (relative to the project folder), "folder" (subfolder of the
//                     part's drawing folder, "" at the top), "properties": { "<category>": { name: value } } } ],
//     "rows":     [ { "id", "class", "dwg" (the drawing the row belongs to, 0 = none),
//                     "links": [ { "dwg", "handle" (decimal, as in the drawing file), "sub" (0 = the object itself) } ],
//                     "values": { "<column>": "<text>", "PnP...": hidden bookkeeping values } } ],
//     "nextRowId", "nextDrawingId", "writeTime" }
// Rows live in memory; the file holds the last committed state. Rows of a drawing that is open are committed when that
// drawing is saved and dropped back to the file's state when it is closed unsaved; rows of a drawing that is not open
// (and rows of no drawing) are committed as soon as they change.
using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.DataObjects;

public class PnPDatabase
{
    /// <summary>The column attribute that holds a property's display name.</summary>
    public static string DisplayNameAttribute => "DisplayName";
    /// <summary>Length of a new string column.</summary>
    public static int DefaultStringValueLength => 255;
    /// <summary>The engine name a part's database link records (the stand-in's part file is JSON whatever it says).</summary>
    public static string SQLiteEngineClass => "SQLite";

    /// <summary>Filled at project open by the external-data stand-in (stubs/Host/Xdb).</summary>
    internal static Action<PnPDatabase, string>? XdbLoader;

    internal PnPDatabase(string file)
    {
        FilePath = file;
        Tables = new PnPTables(this);
    }

    public PnPTables Tables { get; }
    /// <summary>The external-data references of the project (null when the project has no XDB.edf).</summary>
    public PnPXDbReferenceManager XDbReferenceManager { get; internal set; }

    internal string FilePath { get; }
    internal Dictionary<string, TagFormatDef> TagFormats { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
    internal List<DrawingData> Drawings { get; private set; } = new();
    internal DateTime? WriteTime { get; set; }
    /// <summary>The rows as they are now.</summary>
    internal SortedDictionary<int, RowData> Rows { get; } = new();
    /// <summary>The rows as the file holds them.</summary>
    private readonly SortedDictionary<int, RowData> _committed = new();
    /// <summary>Drawings with row changes not yet in the file, with the open drawing database that made them.</summary>
    private readonly Dictionary<int, Database> _pending = new();
    private int _nextRowId = 1, _nextDrawingId = 1;
    /// <summary>Tells which open database a drawing id has (set by the part's DataLinksManager).</summary>
    internal Func<int, Database?> OpenDrawing = _ => null;

    // ------------------------------------------------------------------ file

    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    internal static PnPDatabase Load(string file)
    {
        var db = new PnPDatabase(file);
        var f = File.Exists(file) ? JsonSerializer.Deserialize<PartFile>(File.ReadAllText(file), Json)! : new PartFile();
        db.ReadSchema(f);
        db.Drawings = f.Drawings ?? new();
        foreach (var r in f.Rows ?? new())
        {
            db._committed[r.Id] = r.Clone();
            db.Rows[r.Id] = r.Clone();
        }
        db._nextRowId = Math.Max(f.NextRowId, db.Rows.Keys.DefaultIfEmpty(0).Max() + 1);
        db._nextDrawingId = Math.Max(f.NextDrawingId, db.Drawings.Select(d => d.Id).DefaultIfEmpty(0).Max() + 1);
        db.WriteTime = f.WriteTime;
        return db;
    }

    private void ReadSchema(PartFile f)
    {
        Tables.Clear();
        foreach (var t in f.Tables ?? new())
        {
            var table = new PnPTable(Tables, t.Name, t.Base) { Attributes = new(t.Attributes ?? new(), StringComparer.OrdinalIgnoreCase) };
            foreach (var c in t.Columns ?? new())
                table.Columns.Add(new PnPColumn(c.Name, ColumnFile.TypeOf(c.Type), c.Length)
                    { Attributes = new(c.Attributes ?? new(), StringComparer.OrdinalIgnoreCase) });
            Tables.Add(table);
        }
        TagFormats = new(f.TagFormats ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Reads the class schema and tag formats again from the file (rows stay as they are).</summary>
    internal void ReloadSchema()
    {
        if (File.Exists(FilePath)) ReadSchema(JsonSerializer.Deserialize<PartFile>(File.ReadAllText(FilePath), Json)!);
    }

    /// <summary>The schema, the drawings and the committed rows, as the file holds them.</summary>
    internal PartFile ToFile(bool withRows) => new()
    {
        Tables = Tables.Select(t => new TableFile
        {
            Name = t.Name, Base = t.BaseTableName, Attributes = new(t.Attributes),
            Columns = t.Columns.Select(c => new ColumnFile { Name = c.Name, Type = c.ColumnType.Name, Length = c.Length, Attributes = new(c.Attributes) }).ToList(),
        }).ToList(),
        TagFormats = new(TagFormats),
        Drawings = withRows ? Drawings : new(),
        Rows = withRows ? _committed.Values.ToList() : new(),
        NextRowId = withRows ? _nextRowId : 1,
        NextDrawingId = withRows ? _nextDrawingId : 1,
        WriteTime = WriteTime,
    };

    internal void Write() => WriteTo(FilePath, true);

    internal void WriteTo(string file, bool withRows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllText(file, JsonSerializer.Serialize(ToFile(withRows), Json));
    }

    // ------------------------------------------------------------------ public members the code calls

    /// <summary>Commits every row as it is now (also those of drawings open with unsaved edits) and writes the part's file.</summary>
    public void AcceptChanges()
    {
        Sync();
        Commit(Rows.Keys.Union(_committed.Keys).ToList());
    }

    /// <summary>The same for the given rows.</summary>
    public void AcceptChanges(PnPRowIdArray rows)
    {
        Sync();
        Commit(rows.Cast<int>().ToList());
    }

    private void Commit(List<int> ids)
    {
        foreach (int id in ids)
        {
            if (Rows.TryGetValue(id, out var live)) _committed[id] = live.Clone();
            else if (!_committed.Remove(id)) throw new ArgumentException("No row " + id + ".");
        }
        Write();
    }

    // ------------------------------------------------------------------ drawings

    internal DrawingData AddDrawing(string name, string file, string folder)
    {
        var d = new DrawingData { Id = _nextDrawingId++, Guid = Guid.NewGuid().ToString("B").ToUpperInvariant(), Name = name, File = file, Folder = folder };
        Drawings.Add(d);
        return d;
    }

    // ------------------------------------------------------------------ rows

    internal RowData Row(int id)
    {
        Sync();
        return Rows.TryGetValue(id, out var r) ? r : throw new ArgumentException("No row " + id + " in the project database.");
    }

    internal RowData NewRow(string className, int dwg)
    {
        if (Tables[className] == null) throw new ArgumentException("No class " + className + " in the project database.");
        Sync();
        var r = new RowData { Id = _nextRowId++, Class = className, Dwg = dwg };
        Rows[r.Id] = r;
        Changed(r);
        return r;
    }

    internal void Remove(RowData r)
    {
        Rows.Remove(r.Id);
        Changed(r);
    }

    /// <summary>A row changed: mark its open drawing modified and keep the change with it, or commit it now.</summary>
    internal void Changed(RowData r)
    {
        var db = r.Dwg > 0 ? OpenDrawing(r.Dwg) : null;
        if (db != null)
        {
            _pending[r.Dwg] = db;
            db.MarkModified();
            return;
        }
        if (Rows.TryGetValue(r.Id, out var live)) _committed[r.Id] = live.Clone();
        else _committed.Remove(r.Id);
        Write();
    }

    /// <summary>A drawing of the part was saved: its rows go into the file.</summary>
    internal void CommitDrawing(int dwg)
    {
        Sync();
        foreach (var id in _committed.Where(kv => kv.Value.Dwg == dwg).Select(kv => kv.Key).ToList()) _committed.Remove(id);
        foreach (var r in Rows.Values.Where(r => r.Dwg == dwg)) _committed[r.Id] = r.Clone();
        _pending.Remove(dwg);
        Write();
    }

    /// <summary>Drops the row changes of drawings that were closed without saving (or reopened from their file).</summary>
    internal void Sync()
    {
        foreach (var (dwg, db) in _pending.ToList())
        {
            if (ReferenceEquals(OpenDrawing(dwg), db)) continue;
            foreach (var id in Rows.Where(kv => kv.Value.Dwg == dwg).Select(kv => kv.Key).ToList()) Rows.Remove(id);
            foreach (var r in _committed.Values.Where(r => r.Dwg == dwg)) Rows[r.Id] = r.Clone();
            _pending.Remove(dwg);
        }
    }

    // ------------------------------------------------------------------ values and tags

    /// <summary>A property as the project reports it: PnPID, the computed Tag, a stored value, or "".</summary>
    internal string Value(RowData r, string name)
    {
        if (name.Equals("PnPID", StringComparison.OrdinalIgnoreCase)) return r.Id.ToString();
        if (name.Equals("PnPClassName", StringComparison.OrdinalIgnoreCase)) return r.Class;
        if (name.Equals("Tag", StringComparison.OrdinalIgnoreCase) && TagFormatOf(r.Class) is { } f) return Tag(r, f);
        return r.Values.TryGetValue(name, out var v) ? v ?? "" : "";
    }

    /// <summary>The tag format of a class or its nearest base class that names one.</summary>
    internal TagFormatDef? TagFormatOf(string className)
    {
        for (var t = Tables[className]; t != null; t = t.BaseTable)
            if (t.GetTableAttributeValue("TagFormatName") is { Length: > 0 } n)
                return TagFormats.TryGetValue(n, out var f) ? f : null;
        return null;
    }

    private static readonly Regex Field = new(@"\[([^\]]+)\]");

    /// <summary>The format filled from the row (or its group row); "?" for an empty field, and a trailing "?" when a row
    /// with a lower id (not of the same line group) already has the same complete tag.</summary>
    private string Tag(RowData r, TagFormatDef f)
    {
        var tag = Fill(r, f);
        if (tag.Contains('?')) return tag;
        int group = Group(r);
        foreach (var o in Rows.Values)
        {
            if (o.Id >= r.Id) break;
            if (group > 0 && (Group(o) == group || o.Id == group)) continue;
            if (TagFormatOf(o.Class) is { } of && string.Equals(Fill(o, of), tag, StringComparison.OrdinalIgnoreCase))
                return tag + "?";
        }
        return tag;
    }

    private string Fill(RowData r, TagFormatDef f) => Field.Replace(f.FormatString ?? "", m =>
    {
        string name = m.Groups[1].Value;
        string v = r.Values.TryGetValue(name, out var s) ? s : null;
        if (string.IsNullOrEmpty(v) && Group(r) is > 0 and var g && Rows.TryGetValue(g, out var gr))
            v = gr.Values.TryGetValue(name, out var gs) ? gs : null;
        return string.IsNullOrEmpty(v) ? "?" : v;
    });

    private static int Group(RowData r) =>
        r.Values.TryGetValue("PnPGroupRow", out var g) && int.TryParse(g, out int id) ? id : 0;
}

/// <summary>A tag format: which class it is for and its format string of [Field] tokens.</summary>
internal sealed class TagFormatDef
{
    public string ClassName { get; set; }
    public string FormatString { get; set; }
}

public class PnPTables : IEnumerable<PnPTable>
{
    private readonly Dictionary<string, PnPTable> _tables = new(StringComparer.Ordinal);
    private readonly List<PnPTable> _order = new();

    internal PnPTables(PnPDatabase db) => Database = db;
    internal PnPDatabase Database { get; }

    /// <summary>The table of that exact name, or null.</summary>
    public PnPTable this[string name] => name != null && _tables.TryGetValue(name, out var t) ? t : null;
    /// <summary>Exact (case-sensitive) name.</summary>
    public bool Contains(string name) => name != null && _tables.ContainsKey(name);
    internal int Count => _order.Count;

    internal void Add(PnPTable t)
    {
        _tables[t.Name] = t;
        _order.Add(t);
    }

    internal void Clear()
    {
        _tables.Clear();
        _order.Clear();
    }

    public IEnumerator<PnPTable> GetEnumerator() => _order.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PnPTable
{
    private readonly PnPTables _owner;

    internal PnPTable(PnPTables owner, string name, string baseName)
    {
        _owner = owner;
        Name = name;
        BaseTableName = baseName;
        Columns = new PnPColumns(this);
    }

    public string Name { get; }
    public string BaseTableName { get; }
    public PnPTable BaseTable => string.IsNullOrEmpty(BaseTableName) ? null : _owner[BaseTableName];
    /// <summary>The table's own columns.</summary>
    public PnPColumns Columns { get; }
    internal Dictionary<string, string> Attributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Own and inherited columns, the root's first.</summary>
    public PnPColumns AllColumns
    {
        get
        {
            var chain = new List<PnPTable>();
            for (var t = this; t != null; t = t.BaseTable) chain.Insert(0, t);
            var all = new PnPColumns(null);
            foreach (var t in chain)
                foreach (var c in t.Columns) all.Add(c);
            return all;
        }
    }

    /// <summary>True for this class and every class it derives from.</summary>
    public bool IsKindOf(string className)
    {
        for (var t = this; t != null; t = t.BaseTable)
            if (t.Name == className) return true;
        return false;
    }

    public string GetTableAttributeValue(string attribute) => Attributes.TryGetValue(attribute, out var v) ? v : null;

    private PnPColumn Column(string column) =>
        AllColumns[column] ?? throw new ArgumentException($"Class {Name} has no property {column}.");

    /// <summary>An attribute of an own or inherited column (null when unset); an unknown column throws.</summary>
    public string GetColumnAttribute(string column, string attribute) =>
        Column(column).Attributes.TryGetValue(attribute, out var v) ? v : null;

    public void SetColumnAttribute(string column, string attribute, string value) => Column(column).Attributes[attribute] = value;

    /// <summary>Rows of this class (or a class derived from it) matching a filter "PnPID=n".</summary>
    public List<PnPRow> Select(string filter)
    {
        var m = Regex.Match(filter ?? "", @"^\s*PnPID\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase);
        if (!m.Success) throw new NotSupportedException("The stand-in selects rows by \"PnPID=<n>\" only.");
        var db = _owner.Database;
        db.Sync();
        int id = int.Parse(m.Groups[1].Value);
        var result = new List<PnPRow>();
        if (db.Rows.TryGetValue(id, out var r) && db.Tables[r.Class]?.IsKindOf(Name) == true)
            result.Add(new PnPTableRow(db, id));
        return result;
    }
}

public class PnPColumns : IEnumerable<PnPColumn>
{
    private readonly PnPTable? _table;
    private readonly List<PnPColumn> _columns = new();

    internal PnPColumns(PnPTable? table) => _table = table;

    internal int Count => _columns.Count;
    /// <summary>The column of that name (ignoring case), or null.</summary>
    internal PnPColumn this[string name] => _columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    public bool Contains(string name) => this[name] != null;

    /// <summary>Adds a column to the table (a name the class already has, own or inherited, is refused).</summary>
    public void Add(PnPColumn column)
    {
        if (_table != null)
        {
            if (_table.AllColumns.Contains(column.Name)) throw new ArgumentException($"Class {_table.Name} already has a property {column.Name}.");
            column.Table = _table;
        }
        _columns.Add(column);
    }

    public IEnumerator<PnPColumn> GetEnumerator() => _columns.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PnPColumn(string name, Type type, int length)
{
    public string Name { get; } = name;
    public Type ColumnType { get; } = type;
    public int Length { get; } = length;
    /// <summary>The table that declares the column.</summary>
    public PnPTable Table { get; internal set; }
    internal Dictionary<string, string> Attributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A row handed out by a table: reads and writes go to the project's row.</summary>
public class PnPRow
{
    private protected readonly PnPDatabase Db;

    internal PnPRow(PnPDatabase db, int id)
    {
        Db = db;
        RowId = id;
    }

    internal int RowId { get; }
    public string ClassName => Db.Row(RowId).Class;

    /// <summary>A value as the project reports it (the Tag computed from its format).</summary>
    internal string this[string column]
    {
        get => Db.Value(Db.Row(RowId), column);
        set
        {
            var r = Db.Row(RowId);
            if (!(Db.Tables[r.Class]?.AllColumns.Contains(column) ?? false) && !column.StartsWith("PnP"))
                throw new ArgumentException($"Class {r.Class} has no property {column}.");
            if (column.Equals("PnPID", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("PnPID is read-only.");
            if (column.Equals("Tag", StringComparison.OrdinalIgnoreCase) && Db.TagFormatOf(r.Class) != null) return;   // computed
            r.Values[column] = value ?? "";
            Db.Changed(r);
        }
    }
}

public class PnPTableRow : PnPRow
{
    internal PnPTableRow(PnPDatabase db, int id) : base(db, id) { }
}

public class PnPRowIdArray : IEnumerable<int>
{
    private readonly List<int> _ids;

    public PnPRowIdArray(int[] ids) => _ids = new List<int>(ids ?? Array.Empty<int>());
    internal PnPRowIdArray(IEnumerable<int> ids) => _ids = ids.ToList();

    public int Count => _ids.Count;
    internal int this[int index] => _ids[index];
    public IEnumerator<int> GetEnumerator() => _ids.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// ---------------------------------------------------------------------- file shapes

internal sealed class PartFile
{
    public string Comment { get; set; } = "Stand-in for the CAD host's data (not the real product): a project part's classes, drawings and rows.";
    public string Format { get; set; } = "pidgen stand-in part database 1";
    public List<TableFile> Tables { get; set; } = new();
    public Dictionary<string, TagFormatDef> TagFormats { get; set; } = new();
    public List<DrawingData> Drawings { get; set; } = new();
    public List<RowData> Rows { get; set; } = new();
    public int NextRowId { get; set; } = 1;
    public int NextDrawingId { get; set; } = 1;
    public DateTime? WriteTime { get; set; }
}

internal sealed class TableFile
{
    public string Name { get; set; }
    public string Base { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = new();
    public List<ColumnFile> Columns { get; set; } = new();
}

internal sealed class ColumnFile
{
    public string Name { get; set; }
    public string Type { get; set; } = "String";
    public int Length { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = new();

    internal static Type TypeOf(string name) => name switch
    {
        "Int32" => typeof(int),
        "Int64" => typeof(long),
        "Double" => typeof(double),
        "Boolean" => typeof(bool),
        _ => typeof(string),
    };
}

/// <summary>A drawing registered in a part.</summary>
internal sealed class DrawingData
{
    public int Id { get; set; }
    public string Guid { get; set; }
    public string Name { get; set; }
    /// <summary>Relative to the project folder (or absolute when outside it).</summary>
    public string File { get; set; }
    public string Folder { get; set; } = "";
    public Dictionary<string, Dictionary<string, string>> Properties { get; set; } = new();
    [JsonIgnore] internal Dictionary<string, Dictionary<string, string>> Pending { get; } = new();
}

internal sealed class RowData
{
    public int Id { get; set; }
    public string Class { get; set; }
    public int Dwg { get; set; }
    public List<LinkData> Links { get; set; } = new();
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    internal RowData Clone() => new()
    {
        Id = Id, Class = Class, Dwg = Dwg,
        Links = Links.Select(l => new LinkData { Dwg = l.Dwg, Handle = l.Handle, Sub = l.Sub }).ToList(),
        Values = new(Values, StringComparer.OrdinalIgnoreCase),
    };
}

internal sealed class LinkData
{
    public int Dwg { get; set; }
    public long Handle { get; set; }
    public int Sub { get; set; }
}
