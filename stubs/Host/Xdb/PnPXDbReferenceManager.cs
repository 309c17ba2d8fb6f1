// Stand-in for the CAD host's API (not the real product): the external-data configuration (XDB.edf) in a plain XML format.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Autodesk.ProcessPower.DataObjects;

/// <summary>
/// Datasources plus reference sets (per project part, or the older flat list). File format:
/// &lt;XDb&gt;&lt;Datasources&gt;&lt;Datasource&gt;Name, ConnectionString, Parameters/Parameter(Name, Value)&lt;/Datasource&gt;&lt;/Datasources&gt;
/// &lt;ProjectReferences&gt;&lt;ProjectReference&gt;Name, ProjectPart, References&lt;/ProjectReference&gt;&lt;/ProjectReferences&gt;
/// &lt;References&gt;…&lt;/References&gt;&lt;/XDb&gt;; each reference uses the element names of the mapping file Xdb.Write reads.
/// </summary>
public class PnPXDbReferenceManager
{
    public PnPXDbReferenceManager()
    {
        Datasources = new PnPXDbDatasourceCollection(this);
        ProjectReferences = new PnPXDbProjectReferenceCollection(this);
        References = new PnPXDbReferenceCollection { Manager = this };
    }

    public PnPXDbDatasourceCollection Datasources { get; }
    public PnPXDbProjectReferenceCollection ProjectReferences { get; }
    public PnPXDbReferenceCollection References { get; }

    /// <summary>The reference set of the part whose database loaded this manager.</summary>
    public PnPXDbProjectReference ProjectReference =>
        ProjectReferences.FirstOrDefault(p => string.Equals(p.ProjectPart, Part, StringComparison.OrdinalIgnoreCase));

    /// <summary>New-format files keep their references per project part.</summary>
    public bool IsNewXDb => ProjectReferences.Count > 0;

    /// <summary>The project database this manager belongs to (null for a file read on its own).</summary>
    internal PnPDatabase Database { get; set; }
    internal string Part { get; set; } = "PnId";
    /// <summary>Relative "Data Source" paths resolve against this folder (the project folder, or the file's folder).</summary>
    internal string BaseFolder { get; set; } = "";

    // Sets the project-open hook as soon as the stand-in assembly loads (PnPDatabase belongs to the project stand-in).
#pragma warning disable CA2255
    [ModuleInitializer]
    internal static void Hook() => PnPDatabase.XdbLoader = Load;
#pragma warning restore CA2255

    /// <summary>Project open: read &lt;project&gt;/XDB.edf if there is one and connect the datasources that can be reached.</summary>
    internal static void Load(PnPDatabase db, string projectFolder)
    {
        db.XDbReferenceManager = null;
        var path = Path.Combine(projectFolder, "XDB.edf");
        if (!File.Exists(path)) return;
        PnPXDbReferenceManager xman;
        try { xman = FromXmlFile(path); }
        catch (Exception) { return; }   // an unreadable file counts as none (xdb_parse shows why)
        xman.Database = db;
        xman.BaseFolder = projectFolder;
        foreach (var ds in xman.Datasources)
            try { ds.Connect(null, null); } catch { }   // unreachable ones stay unconnected, as a reload finds them
        db.XDbReferenceManager = xman;
    }

    public static PnPXDbReferenceManager FromXmlFile(string path)
    {
        var root = XDocument.Load(path).Root ?? throw new InvalidDataException("Empty XDB file: " + path);
        var xman = new PnPXDbReferenceManager { BaseFolder = Path.GetDirectoryName(Path.GetFullPath(path)) };
        foreach (var d in root.Elements("Datasources").Elements("Datasource"))
        {
            var ds = new PnPXDbDatasource(Text(d, "Name")) { ConnectionString = Text(d, "ConnectionString") };
            foreach (var p in d.Elements("Parameters").Elements("Parameter"))
                ds.Parameters.Add(new PnPXDbConnectionParameter(Text(p, "Name"), Text(p, "Value")));
            xman.Datasources.Add(ds);
        }
        foreach (var p in root.Elements("ProjectReferences").Elements("ProjectReference"))
        {
            var set = new PnPXDbProjectReference(Text(p, "ProjectPart"));
            if (Text(p, "Name") is { } name) set.Name = name;
            ReadReferences(p.Element("References"), set.References);
            xman.ProjectReferences.Add(set);
        }
        ReadReferences(root.Element("References"), xman.References);
        return xman;
    }

    public void ToXmlFile(string path)
    {
        var root = new XElement("XDb",
            new XElement("Datasources", Datasources.Select(ds => new XElement("Datasource",
                new XElement("Name", ds.Name),
                new XElement("ConnectionString", ds.ConnectionString),
                new XElement("Parameters", ds.Parameters.Select(p =>
                    new XElement("Parameter", new XElement("Name", p.Name), new XElement("Value", p.Value))))))),
            new XElement("ProjectReferences", ProjectReferences.Select(p => new XElement("ProjectReference",
                new XElement("Name", p.Name), new XElement("ProjectPart", p.ProjectPart), WriteReferences(p.References)))),
            WriteReferences(References));
        new XDocument(root).Save(path);
    }

    static string Text(XElement e, string name) => e.Element(name)?.Value;

    static StringCollection Strings(XElement e)
    {
        var sc = new StringCollection();
        if (e != null) foreach (var s in e.Elements("string")) sc.Add(s.Value);
        return sc;
    }

    static void ReadReferences(XElement list, PnPXDbReferenceCollection into)
    {
        if (list == null) return;
        foreach (var n in list.Elements())
        {
            var r = new PnPXDbReference(Text(n, "Name") ?? n.Name.LocalName);
            if (n.Element("Referencing") is { } ing)
                r.Referencing = new PnPXDbReferencingKey(Text(ing, "TableName"), Strings(ing.Element("ForeignKey")));
            if (n.Element("Referenced") is { } ed)
                r.Referenced = new PnPXDbReferencedKey(Text(ed, "DatasourceName"), Text(ed, "TableName"), Strings(ed.Element("PrimaryKey")));
            foreach (var m in n.Elements("ColumnMap").Elements())
                if (Text(m, "ExternalColumn") is { Length: > 0 } ext)
                    r.ColumnMap.Add(new PnPXDbColumnMapEntry(Text(m, "Name") ?? m.Name.LocalName, ext));
            r.IsExtension = string.Equals(Text(n, "IsExtension"), "true", StringComparison.OrdinalIgnoreCase);
            into.Add(r);
        }
    }

    static XElement WriteReferences(PnPXDbReferenceCollection refs) => new("References", refs.Select(r => new XElement("Reference",
        new XElement("Name", r.Name),
        r.Referencing == null ? null : new XElement("Referencing", new XElement("TableName", r.Referencing.TableName),
            new XElement("ForeignKey", r.Referencing.ForeignKey.Cast<string>().Select(s => new XElement("string", s)))),
        r.Referenced == null ? null : new XElement("Referenced", new XElement("DatasourceName", r.Referenced.DatasourceName),
            new XElement("TableName", r.Referenced.TableName),
            new XElement("PrimaryKey", r.Referenced.PrimaryKey.Cast<string>().Select(s => new XElement("string", s)))),
        new XElement("ColumnMap", r.ColumnMap.Select(c =>
            new XElement("Column", new XElement("Name", c.LocalColumn), new XElement("ExternalColumn", c.ExternalColumn)))),
        new XElement("IsExtension", r.IsExtension ? "true" : "false"))));
}

public class PnPXDbDatasourceCollection : Collection<PnPXDbDatasource>
{
    internal PnPXDbDatasourceCollection(PnPXDbReferenceManager manager) => Manager = manager;
    internal PnPXDbReferenceManager Manager { get; }

    /// <summary>The datasource of that name (ignoring case), or null.</summary>
    public PnPXDbDatasource this[string name] =>
        this.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

    protected override void InsertItem(int index, PnPXDbDatasource item)
    {
        item.Manager = Manager;
        base.InsertItem(index, item);
    }
}

public class PnPXDbProjectReferenceCollection : Collection<PnPXDbProjectReference>
{
    internal PnPXDbProjectReferenceCollection(PnPXDbReferenceManager manager) => Manager = manager;
    internal PnPXDbReferenceManager Manager { get; }

    protected override void InsertItem(int index, PnPXDbProjectReference item)
    {
        item.References.Manager = Manager;
        base.InsertItem(index, item);
    }
}

/// <summary>One project part's reference set.</summary>
public class PnPXDbProjectReference(string projectPart)
{
    public string ProjectPart { get; set; } = projectPart;
    public string Name { get; internal set; } = projectPart;
    public PnPXDbReferenceCollection References { get; } = new();
}
