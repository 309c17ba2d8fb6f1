// Stand-in for the CAD host's API (not the real product): a project part, its drawings, folders and database link.
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.ProjectManager;

public enum UnitsType { Imperial, Metric }

/// <summary>One part of a project ("PnId", "Piping", ...): its drawing folder, settings, drawings and class database.</summary>
public class Project
{
    internal Project() { }

    internal static Project New(string partName) =>
        string.Equals(partName, "Piping", StringComparison.OrdinalIgnoreCase) ? new PipingProject { PartName = partName } : new Project { PartName = partName };

    internal string PartName { get; init; }
    internal PlantProject Owner { get; set; }
    internal string Engine { get; set; }
    internal string DwgFolder { get; set; }
    internal PnPDatabase Database { get; private set; }

    internal void Attach(PnPDatabase db)
    {
        Database = db;
        DataLinksManager = new DataLinksManager(this);
    }

    public PlantProject OwnerPlantProject => Owner;
    public DataLinksManager DataLinksManager { get; private set; }
    public string ProjectDescription { get; set; } = "";
    public UnitsType ProjectUnitsType { get; set; }
    public string SpecSheetsDirectory { get; set; } = "";
    /// <summary>The folder of the part's drawings.</summary>
    public string ProjectDwgDirectory => DwgFolder;
    public string DwtTemplateFile { get; set; } = "";
    public string DwtTemplateRelativePath { get; set; } = "";
    /// <summary>The part's drawing folders (a tree of PnPProjectFolder).</summary>
    public List<PnPProjectItem> ProjectItems { get; } = new();

    /// <summary>Registers a folder under the folder with that guid ("" = the top) and makes it on disk; returns its guid.</summary>
    public string CreateFolder(string parentGuid, PnPProjectFolder folder)
    {
        List<PnPProjectItem> into = ProjectItems;
        if (!string.IsNullOrEmpty(parentGuid))
            into = (Find(ProjectItems, parentGuid) ?? throw new ArgumentException("No project folder " + parentGuid + ".")).Children;
        folder.Guid = Guid.NewGuid().ToString("B").ToUpperInvariant();
        if (!string.IsNullOrEmpty(folder.AbsoluteFolderPath)) Directory.CreateDirectory(folder.AbsoluteFolderPath);
        into.Add(folder);
        return folder.Guid;
    }

    private static PnPProjectFolder Find(IEnumerable<PnPProjectItem> items, string guid)
    {
        foreach (var f in items.OfType<PnPProjectFolder>())
        {
            if (string.Equals(f.Guid, guid, StringComparison.OrdinalIgnoreCase)) return f;
            if (Find(f.Children, guid) is { } hit) return hit;
        }
        return null;
    }

    /// <summary>Reads the part's classes and tag formats again from its database file.</summary>
    public void Reload() => Database.ReloadSchema();

    /// <summary>Writes the project file and the part databases.</summary>
    public void Save() => Owner.Save();

    public List<PnPProjectDrawing> GetPnPDrawingFiles() =>
        Database.Drawings.Select(d => new PnPProjectDrawing(d.Name, DrawingPath(d), d.Folder, d.Guid)).ToList();

    internal string DrawingPath(DrawingData d) => Owner.Full(d.File);

    /// <summary>
    /// Registers a drawing file of the part's drawing folder and returns its guid ("" when refused: no such file, or not in
    /// the part's folder). A drawing already registered gives its guid with inserted=false. folderGuid, title and copy are
    /// not used by the stand-in (the folder comes from the file's place under the drawing folder).
    /// </summary>
    public string AddPnPDrawingFile(string fileName, string folderGuid, string title, bool copy, ref bool inserted, ref bool dbChanged)
    {
        inserted = dbChanged = false;
        string full = Path.GetFullPath(fileName);
        if (!File.Exists(full)) return "";
        string rel = Path.GetRelativePath(DwgFolder, full);
        if (rel.StartsWith("..") || Path.IsPathRooted(rel)) return "";
        var known = Database.Drawings.FirstOrDefault(d => string.Equals(DrawingPath(d), full, StringComparison.OrdinalIgnoreCase));
        if (known != null) return known.Guid;
        string folder = Path.GetDirectoryName(rel) ?? "";
        var added = Database.AddDrawing(Path.GetFileName(full), Owner.Rel(full), folder);
        Database.Write();
        inserted = dbChanged = true;
        return added.Guid;
    }

    private DrawingData Drawing(string guid) =>
        Database.Drawings.FirstOrDefault(d => string.Equals(d.Guid, guid, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("No drawing " + guid + " in the project's " + PartName + " part.");

    /// <summary>Drawing properties wait until AcceptDrawingProperties.</summary>
    public void SetDrawingProperties(string guid, string category, List<KeyValuePair<string, string>> properties)
    {
        var d = Drawing(guid);
        if (!d.Pending.TryGetValue(category, out var cat)) d.Pending[category] = cat = new();
        foreach (var (k, v) in properties) cat[k] = v;
    }

    public void AcceptDrawingProperties(string guid)
    {
        var d = Drawing(guid);
        foreach (var (category, values) in d.Pending)
        {
            if (!d.Properties.TryGetValue(category, out var cat)) d.Properties[category] = cat = new();
            foreach (var (k, v) in values) cat[k] = v;
        }
        d.Pending.Clear();
        Database.Write();
    }

    /// <summary>Stamps the part's database with the current UTC time.</summary>
    public void SetWriteTimeToCurrentUtc()
    {
        Database.WriteTime = DateTime.UtcNow;
        Database.Write();
    }
}

/// <summary>A registered drawing of a part.</summary>
public class PnPProjectDrawing
{
    internal PnPProjectDrawing(string name, string absoluteFileName, string folder, string guid)
    {
        Name = name;
        AbsoluteFileName = absoluteFileName;
        Folder = folder;
        DrawingGuid = guid;
    }

    /// <summary>The file name, e.g. "PID-100.dwg".</summary>
    public string Name { get; }
    public string AbsoluteFileName { get; }
    /// <summary>The subfolder under the part's drawing folder ("" at the top).</summary>
    public string Folder { get; }
    public string DrawingGuid { get; }
}

public class PnPProjectItem
{
    public string Name { get; set; }
    internal string Guid { get; set; }
}

public class PnPProjectFolder : PnPProjectItem
{
    public string AbsoluteFolderPath { get; set; }
    public string RelativeFolderPath { get; set; }
    public string UniversalFileName { get; set; }
    public string TemplateFile { get; set; }
    public string TemplateRelativePath { get; set; }
    public string TemplateUniversalPath { get; set; }
    public bool PromptForTemplate { get; set; }
    public List<PnPProjectItem> Children { get; } = new();
}

/// <summary>How a part reaches its database: the engine and connection values (e.g. "Data Source" = the .dcf file).</summary>
public class PnPDatabaseLink
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public string DatabaseEngine { get; set; }
    public void Add(string key, string value) => _values[key] = value;
    internal string Get(string key) => _values.TryGetValue(key, out var v) ? v : null;
}

/// <summary>A path seen from the project folder.</summary>
public class FileHelper
{
    public FileHelper(string projectFolder, string path)
    {
        if (string.IsNullOrEmpty(path)) { RelativeFileName = UNCFileName = ""; return; }
        string full = Path.GetFullPath(Path.Combine(projectFolder, path));
        string rel = Path.GetRelativePath(projectFolder, full);
        RelativeFileName = rel.StartsWith("..") || Path.IsPathRooted(rel) ? full : rel;
        UNCFileName = full;
    }

    /// <summary>Relative to the project folder when inside it, else the full path.</summary>
    public string RelativeFileName { get; }
    /// <summary>The full path (there are no network shares in the stand-in).</summary>
    public string UNCFileName { get; }
}
