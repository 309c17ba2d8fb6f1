// Stand-in for the CAD host's API (not the real product): a reference from a project class to an external table, with its column map.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data.SQLite;

namespace Autodesk.ProcessPower.DataObjects;

public class PnPXDbReferenceCollection : Collection<PnPXDbReference>
{
    internal PnPXDbReferenceManager Manager { get; set; }

    protected override void InsertItem(int index, PnPXDbReference item)
    {
        item.Owner = this;
        base.InsertItem(index, item);
    }
}

public class PnPXDbReferencingKey(string tableName, StringCollection foreignKey)
{
    public string TableName { get; set; } = tableName;
    public StringCollection ForeignKey { get; set; } = foreignKey ?? new();
}

public class PnPXDbReferencedKey(string datasourceName, string tableName, StringCollection primaryKey)
{
    public string DatasourceName { get; set; } = datasourceName;
    public string TableName { get; set; } = tableName;
    public StringCollection PrimaryKey { get; set; } = primaryKey ?? new();
}

public class PnPXDbColumnMapEntry(string localColumn, string externalColumn)
{
    public string LocalColumn { get; set; } = localColumn;
    public string ExternalColumn { get; set; } = externalColumn;
}

/// <summary>What Validate found first (Valid when nothing is wrong).</summary>
public enum PnPXDbReferenceStatus
{
    Valid, IncompleteKey, NoLocalTable, NoLocalColumn, NoDatasource, NotConnected, NoExternalTable, NoExternalColumn,
}

/// <summary>
/// Local rows of class Referencing.TableName (and its subclasses) whose ForeignKey values equal the external
/// row's PrimaryKey values get the external ColumnMap values.
/// </summary>
public class PnPXDbReference(string name)
{
    public string Name { get; } = name;
    public PnPXDbReferencingKey Referencing { get; set; }
    public PnPXDbReferencedKey Referenced { get; set; }
    public Collection<PnPXDbColumnMapEntry> ColumnMap { get; } = new();
    public bool IsExtension { get; set; }

    internal PnPXDbReferenceCollection Owner { get; set; }
    PnPXDbReferenceManager Manager => Owner?.Manager;
    // External rows read by LoadReferencedRows / Fill, by local row id, with the key they were read for (Row null: none has it).
    readonly Dictionary<int, (string Key, Dictionary<string, object> Row)> loaded = new();

    public PnPXDbReferenceStatus Validate() => Validate(Manager);

    public PnPXDbReferenceStatus Validate(PnPXDbReferenceManager xman)
    {
        if (xman == null) throw new InvalidOperationException($"Reference '{Name}' belongs to no reference manager.");
        if (string.IsNullOrEmpty(Referencing?.TableName) || string.IsNullOrEmpty(Referenced?.TableName)
            || Referencing.ForeignKey.Count == 0 || Referencing.ForeignKey.Count != Referenced.PrimaryKey.Count)
            return PnPXDbReferenceStatus.IncompleteKey;
        if ((xman.Database ?? Manager?.Database) is { } db)
        {
            var table = db.Tables[Referencing.TableName];
            if (table == null) return PnPXDbReferenceStatus.NoLocalTable;
            if (!Referencing.ForeignKey.Cast<string>().Concat(ColumnMap.Select(c => c.LocalColumn)).All(table.AllColumns.Contains))
                return PnPXDbReferenceStatus.NoLocalColumn;
        }
        var ds = xman.Datasources[Referenced.DatasourceName];
        if (ds == null) return PnPXDbReferenceStatus.NoDatasource;
        if (!ds.IsConnected)
            try { ds.Connect(null, null); } catch { return PnPXDbReferenceStatus.NotConnected; }
        var external = ExternalColumns(ds.Connection);
        if (external.Count == 0) return PnPXDbReferenceStatus.NoExternalTable;
        return Referenced.PrimaryKey.Cast<string>().Concat(ColumnMap.Select(c => c.ExternalColumn)).All(external.Contains)
            ? PnPXDbReferenceStatus.Valid : PnPXDbReferenceStatus.NoExternalColumn;
    }

    /// <summary>Reads the external rows that the given local rows point to.</summary>
    public void LoadReferencedRows(PnPRowIdArray rows)
    {
        var conn = OpenConnection();
        foreach (int id in rows) loaded[id] = (KeyOf(id), Query(conn, id));
    }

    /// <summary>The external value of a map entry for a local row: from the loaded row if its key is unchanged, else read now.</summary>
    public object GetColumnValue(PnPXDbColumnMapEntry entry, PnPRow row)
    {
        var id = XDbLocal.RowId(row);
        var ext = loaded.TryGetValue(id, out var l) && l.Key == KeyOf(id) ? l.Row : Query(OpenConnection(), id);
        return ext != null && ext.TryGetValue(entry.ExternalColumn, out var v) ? v : null;
    }

    public void SetColumnValue(PnPXDbColumnMapEntry entry, PnPTableRow row, object value) =>
        XDbLocal.Set(row, entry.LocalColumn, value is null or DBNull ? null : value.ToString());

    /// <summary>Every project row of the class gets the mapped values of its external row (empty external values are skipped).</summary>
    public void Fill()
    {
        var xman = Manager ?? throw new InvalidOperationException($"Reference '{Name}' belongs to no reference manager.");
        var db = xman.Database ?? throw new InvalidOperationException("The reference manager belongs to no project database.");
        var ds = xman.Datasources[Referenced?.DatasourceName];
        if (ds is { IsConnected: false }) ds.Connect(null, null);
        var conn = OpenConnection();
        foreach (var id in XDbLocal.RowIds(xman, Referencing.TableName))
        {
            var ext = Query(conn, id);
            loaded[id] = (KeyOf(id), ext);
            if (ext == null || XDbLocal.Row(db, Referencing.TableName, id) is not { } row) continue;
            foreach (var entry in ColumnMap)
                if (ext.TryGetValue(entry.ExternalColumn, out var v) && v is not (null or DBNull) && v.ToString() != "")
                    SetColumnValue(entry, row, v);
        }
    }

    SQLiteConnection OpenConnection()
    {
        var ds = Manager?.Datasources[Referenced?.DatasourceName]
            ?? throw new InvalidOperationException($"Reference '{Name}': no datasource '{Referenced?.DatasourceName}'.");
        return ds.IsConnected ? ds.Connection : throw new InvalidOperationException($"Datasource '{ds.Name}' is not connected.");
    }

    static string Quote(string id) => "[" + id.Replace("]", "]]") + "]";

    HashSet<string> ExternalColumns(SQLiteConnection conn)
    {
        var parts = Referenced.TableName.Split('.');
        using var cmd = conn.CreateCommand();
        cmd.CommandText = parts.Length == 2 ? "SELECT name FROM pragma_table_info(?, ?)" : "SELECT name FROM pragma_table_info(?)";
        foreach (var p in parts.Length == 2 ? new[] { parts[1], parts[0] } : [Referenced.TableName])
            cmd.Parameters.Add(new SQLiteParameter { Value = p });
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) names.Add(rd.GetString(0));
        }
        catch (SQLiteException) { }   // e.g. a schema that is not attached: no such table
        return names;
    }

    string KeyOf(int rowId) => string.Join("\n", XDbLocal.Values(Manager, rowId, Referencing.ForeignKey));

    /// <summary>The external row whose primary key equals the local row's foreign key (null: none, or a key value is empty).</summary>
    Dictionary<string, object> Query(SQLiteConnection conn, int rowId)
    {
        var keys = XDbLocal.Values(Manager, rowId, Referencing.ForeignKey);
        if (keys.Any(string.IsNullOrEmpty)) return null;
        using var cmd = conn.CreateCommand();
        var where = Referenced.PrimaryKey.Cast<string>().Select((pk, i) => $"{Quote(pk)} = @k{i}");
        cmd.CommandText = $"SELECT * FROM {string.Join(".", Referenced.TableName.Split('.').Select(Quote))} WHERE {string.Join(" AND ", where)}";
        for (int i = 0; i < keys.Count; i++) cmd.Parameters.AddWithValue("@k" + i, keys[i]);
        using var rd = cmd.ExecuteReader();
        if (!rd.Read()) return null;
        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rd.FieldCount; i++) row[rd.GetName(i)] = rd.GetValue(i);
        return row;
    }
}
