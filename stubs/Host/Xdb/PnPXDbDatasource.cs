// Stand-in for the CAD host's API (not the real product): an external datasource, a SQLite file named by its connection string.
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SQLite;

namespace Autodesk.ProcessPower.DataObjects;

public class PnPXDbDatasource(string name)
{
    // Xdb.cs reads this field by reflection (EnsureOpen, QueryByTrimmedKey).
    private SQLiteConnection m_connection;

    public string Name { get; } = name;
    /// <summary>OLE-DB style: "Provider=SQLite;Data Source=&lt;file&gt;[;…]"; a relative file is taken from the project folder.</summary>
    public string ConnectionString { get; set; }
    public Collection<PnPXDbConnectionParameter> Parameters { get; } = new();
    public bool IsConnected => m_connection?.State == ConnectionState.Open;

    internal PnPXDbReferenceManager Manager { get; set; }
    internal SQLiteConnection Connection => m_connection;

    /// <summary>Opens the SQLite file. A SQLite file has no accounts, so user and password are not used.</summary>
    public void Connect(string user, string password)
    {
        string provider = null, file = null;
        foreach (var part in (ConnectionString ?? "").Split(';'))
        {
            var kv = part.Split('=', 2);
            if (kv.Length != 2) continue;
            var key = kv[0].Trim().ToLowerInvariant();
            if (key == "provider") provider = kv[1].Trim();
            else if (key == "data source") file = kv[1].Trim();
        }
        if (provider != null && !provider.Contains("sqlite", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Datasource '{Name}': provider '{provider}' cannot be reached here; only SQLite files can.");
        if (string.IsNullOrEmpty(file))
            throw new InvalidOperationException($"Datasource '{Name}' has no 'Data Source' in its connection string.");
        file = Path.GetFullPath(file, string.IsNullOrEmpty(Manager?.BaseFolder) ? Directory.GetCurrentDirectory() : Manager.BaseFolder);
        if (!File.Exists(file)) throw new FileNotFoundException($"Datasource '{Name}': no database file {file}.", file);
        m_connection?.Dispose();
        m_connection = null;
        var conn = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file, FailIfMissing = true }.ConnectionString);
        conn.Open();
        m_connection = conn;
    }
}

public class PnPXDbConnectionParameter(string name, string value)
{
    public string Name { get; } = name;
    public string Value { get; set; } = value;
}
