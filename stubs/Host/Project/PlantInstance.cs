// Stand-in for the CAD host's API (not the real product): the open project, its parts and its Project.xml.
//
// Project.xml in this stand-in is plain XML; paths are relative to the project folder when they lie inside it:
//   <PlantProject Name="Demo" Description="..." Collaboration="false">      Collaboration="true": a collaboration project
//     <Part Name="PnId" Engine="SQLite" Database="ProcessPower.dcf" DrawingFolder="PID DWG" Description="..."
//           DwtTemplateFile="" DwtTemplateRelativePath="" Units="Imperial"
//           SpecSheets="" EquipmentSnapshots="">                               (the last two on the Piping part)
//       <Folder Guid="{...}" Name="Area 100" TemplateFile="" PromptForTemplate="false"> <Folder .../> </Folder>
//     </Part>
//     <Directory Key="SpecSheets" Path="Spec Sheets" />                         ProjectPartDirectories
//     <String Type="TableStringTable" Table="Instrumentation" Key="RegistryKey" Value="RegistryKey" />
//   </PlantProject>
// Each part's classes, drawings and rows are in its database file (JSON, see DataObjects.cs).
using System.Collections;
using System.Xml.Linq;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.ProjectManager;

namespace Autodesk.ProcessPower.PlantInstance;

public static class PlantApplication
{
    public static PlantProject CurrentProject { get; private set; }

    /// <summary>A part of the current project ("PnId", "Piping"), or null.</summary>
    public static Project ProjectPart(string partName) => CurrentProject?.ProjectParts[partName];

    /// <summary>Makes the project of that Project.xml (or folder) the current one; the old one is closed.</summary>
    internal static void Open(string projectXmlPath)
    {
        if (Directory.Exists(projectXmlPath)) projectXmlPath = Path.Combine(projectXmlPath, "Project.xml");
        var p = PlantProject.Read(projectXmlPath);
        Close();
        SetCurrent(p);
    }

    internal static void SetCurrent(PlantProject p)
    {
        CurrentProject = p;
        var pnid = p.ProjectParts["PnId"];
        if (pnid != null) PnPDatabase.XdbLoader?.Invoke(pnid.Database, p.ProjectFolderPath);
    }

    internal static void Close()
    {
        var p = CurrentProject;
        CurrentProject = null;
        p?.Close();
    }
}

public class PlantProject
{
    private AppStringTableReader _strings;

    internal PlantProject(string fileName)
    {
        FileName = Path.GetFullPath(fileName);
        ProjectParts = new PlantProjectParts();
    }

    public string Name { get; internal set; }
    /// <summary>The full path of Project.xml.</summary>
    public string FileName { get; }
    public string ProjectFolderPath => Path.GetDirectoryName(FileName);
    public PlantProjectParts ProjectParts { get; }
    /// <summary>Named project directories (SpecSheets, Ortho, Related Files).</summary>
    public Dictionary<string, FileHelper> ProjectPartDirectories { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal string Description { get; set; } = "";
    internal bool Collaboration { get; set; }
    internal bool Closed { get; private set; }

    public string ProjectPartName(Project part) => part.PartName;

    /// <summary>True for a collaboration project (Collaboration="true" in Project.xml).</summary>
    public bool IsCloudProject() => Collaboration;

    public AppStringTableReader GetStringTableReader() => _strings ??= new AppStringTableReader(this);

    /// <summary>Writes Project.xml and every part's database file.</summary>
    public void Save()
    {
        WriteXml();
        foreach (var part in ProjectParts) part.Database.Write();
    }

    public void Close()
    {
        if (Closed) return;
        Closed = true;
        if (ReferenceEquals(PlantApplication.CurrentProject, this)) PlantApplication.Close();
    }

    /// <summary>Loads a project from its Project.xml without making it current; null when it cannot be read.</summary>
    public static PlantProject LoadProject(string projectXmlPath, bool noPrompt)
    {
        try { return Read(projectXmlPath); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A new project in projectDir: one part per database link, each with the template part's classes and tag formats
    /// (no drawings, no rows) and settings, its drawing folder from partFolders; the template's symbol styles
    /// (projSymbolStyle.dwg) and drawing templates inside the template folder are copied. Project.xml is written.
    /// </summary>
    public static PlantProject CreateProject(string name, string description, string projectDir, bool makeCurrent,
        Dictionary<string, string> partFolders, Dictionary<string, PnPDatabaseLink> dbLinks, PlantProject template)
    {
        Directory.CreateDirectory(projectDir);
        var p = new PlantProject(Path.Combine(projectDir, "Project.xml")) { Name = name, Description = description ?? "" };
        foreach (var tp in template.ProjectParts)
        {
            if (!dbLinks.TryGetValue(tp.PartName, out var link)) continue;
            string file = link.Get("Data Source") ?? throw new ArgumentException("The database link of " + tp.PartName + " has no Data Source.");
            var part = Project.New(tp.PartName);
            part.Owner = p;
            part.Engine = link.DatabaseEngine;
            part.DwgFolder = Path.GetFullPath(partFolders.TryGetValue(tp.PartName, out var f) ? f
                : throw new ArgumentException("No drawing folder is given for the part " + tp.PartName + "."));
            Directory.CreateDirectory(part.DwgFolder);
            part.ProjectDescription = tp.ProjectDescription;
            part.ProjectUnitsType = tp.ProjectUnitsType;
            (part.DwtTemplateFile, part.DwtTemplateRelativePath) = CopyTemplateFile(template, p, tp);
            tp.Database.WriteTo(file, withRows: false);
            part.Attach(PnPDatabase.Load(file));
            p.ProjectParts.Add(part);
        }
        string styles = Path.Combine(template.ProjectFolderPath, "projSymbolStyle.dwg");
        if (File.Exists(styles)) File.Copy(styles, Path.Combine(projectDir, "projSymbolStyle.dwg"), true);
        p.Save();
        if (makeCurrent) { PlantApplication.Close(); PlantApplication.SetCurrent(p); }
        return p;
    }

    /// <summary>A part's drawing template: copied along when it lies in the template project's folder.</summary>
    private static (string, string) CopyTemplateFile(PlantProject template, PlantProject p, Project tp)
    {
        string src = tp.DwtTemplateFile;
        if (string.IsNullOrEmpty(src) || !File.Exists(src)) return (src ?? "", tp.DwtTemplateRelativePath ?? "");
        string rel = Path.GetRelativePath(template.ProjectFolderPath, src);
        if (rel.StartsWith("..") || Path.IsPathRooted(rel)) return (src, tp.DwtTemplateRelativePath ?? "");
        string dest = Path.Combine(p.ProjectFolderPath, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.Copy(src, dest, true);
        return (dest, rel);
    }

    // ------------------------------------------------------------------ Project.xml

    internal static PlantProject Read(string projectXmlPath)
    {
        var root = XDocument.Load(projectXmlPath).Root;
        if (root?.Name.LocalName != "PlantProject") throw new InvalidDataException(projectXmlPath + " is not a project file.");
        var p = new PlantProject(projectXmlPath)
        {
            Name = (string)root.Attribute("Name") ?? Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(projectXmlPath))),
            Description = (string)root.Attribute("Description") ?? "",
            Collaboration = (bool?)root.Attribute("Collaboration") ?? false,
        };
        foreach (var e in root.Elements("Part"))
        {
            var part = Project.New((string)e.Attribute("Name"));
            part.Owner = p;
            part.Engine = (string)e.Attribute("Engine") ?? PnPDatabase.SQLiteEngineClass;
            part.DwgFolder = p.Full((string)e.Attribute("DrawingFolder") ?? "");
            part.ProjectDescription = (string)e.Attribute("Description") ?? "";
            part.ProjectUnitsType = Enum.TryParse<UnitsType>((string)e.Attribute("Units"), true, out var u) ? u : UnitsType.Imperial;
            part.DwtTemplateFile = p.FullOrEmpty((string)e.Attribute("DwtTemplateFile"));
            part.DwtTemplateRelativePath = (string)e.Attribute("DwtTemplateRelativePath") ?? "";
            part.SpecSheetsDirectory = p.FullOrEmpty((string)e.Attribute("SpecSheets"));
            if (part is PipingProject piping) piping.EquipmentSnapshotDirectory = p.FullOrEmpty((string)e.Attribute("EquipmentSnapshots"));
            foreach (var fe in e.Elements("Folder")) part.ProjectItems.Add(ReadFolder(p, fe, part.DwgFolder));
            part.Attach(PnPDatabase.Load(p.Full((string)e.Attribute("Database") ?? part.PartName + ".dcf")));
            p.ProjectParts.Add(part);
        }
        foreach (var e in root.Elements("Directory"))
            p.ProjectPartDirectories[(string)e.Attribute("Key")] = new FileHelper(p.ProjectFolderPath, p.Full((string)e.Attribute("Path")));
        foreach (var e in root.Elements("String"))
            p.GetStringTableReader().SetLocalizedString(Enum.Parse<AppStringTableReader.StringTableType>((string)e.Attribute("Type")),
                (string)e.Attribute("Table"), (string)e.Attribute("Key"), (string)e.Attribute("Value"));
        return p;
    }

    private static PnPProjectFolder ReadFolder(PlantProject p, XElement e, string parentPath)
    {
        string path = Path.Combine(parentPath, (string)e.Attribute("Name"));
        var fh = new FileHelper(p.ProjectFolderPath, path);
        var th = new FileHelper(p.ProjectFolderPath, p.FullOrEmpty((string)e.Attribute("TemplateFile")));
        var f = new PnPProjectFolder
        {
            Guid = (string)e.Attribute("Guid") ?? System.Guid.NewGuid().ToString("B").ToUpperInvariant(),
            Name = (string)e.Attribute("Name"),
            AbsoluteFolderPath = path, RelativeFolderPath = fh.RelativeFileName, UniversalFileName = fh.UNCFileName,
            TemplateFile = p.FullOrEmpty((string)e.Attribute("TemplateFile")),
            TemplateRelativePath = th.RelativeFileName, TemplateUniversalPath = th.UNCFileName,
            PromptForTemplate = (bool?)e.Attribute("PromptForTemplate") ?? false,
        };
        foreach (var c in e.Elements("Folder")) f.Children.Add(ReadFolder(p, c, path));
        return f;
    }

    internal void WriteXml()
    {
        var root = new XElement("PlantProject",
            new XAttribute("Name", Name ?? ""), new XAttribute("Description", Description ?? ""),
            new XAttribute("Collaboration", Collaboration ? "true" : "false"));
        foreach (var part in ProjectParts)
        {
            var e = new XElement("Part",
                new XAttribute("Name", part.PartName), new XAttribute("Engine", part.Engine ?? PnPDatabase.SQLiteEngineClass),
                new XAttribute("Database", Rel(part.Database.FilePath)), new XAttribute("DrawingFolder", Rel(part.DwgFolder)),
                new XAttribute("Description", part.ProjectDescription ?? ""), new XAttribute("Units", part.ProjectUnitsType),
                new XAttribute("DwtTemplateFile", Rel(part.DwtTemplateFile)),
                new XAttribute("DwtTemplateRelativePath", part.DwtTemplateRelativePath ?? ""));
            if (!string.IsNullOrEmpty(part.SpecSheetsDirectory)) e.Add(new XAttribute("SpecSheets", Rel(part.SpecSheetsDirectory)));
            if (part is PipingProject piping && !string.IsNullOrEmpty(piping.EquipmentSnapshotDirectory))
                e.Add(new XAttribute("EquipmentSnapshots", Rel(piping.EquipmentSnapshotDirectory)));
            foreach (var f in part.ProjectItems.OfType<PnPProjectFolder>()) e.Add(WriteFolder(f));
            root.Add(e);
        }
        foreach (var (key, fh) in ProjectPartDirectories)
            root.Add(new XElement("Directory", new XAttribute("Key", key), new XAttribute("Path", fh.RelativeFileName)));
        if (_strings != null)
            foreach (var s in _strings.Entries)
                root.Add(new XElement("String", new XAttribute("Type", s.Type), new XAttribute("Table", s.Table),
                    new XAttribute("Key", s.Key), new XAttribute("Value", s.Value ?? "")));
        Directory.CreateDirectory(ProjectFolderPath);
        var doc = new XDocument(new XComment(" Stand-in for the CAD host's data (not the real product): the project file, see stubs/Host/Project/PlantInstance.cs. "), root);
        using var w = System.Xml.XmlWriter.Create(FileName, new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true, Indent = true });
        doc.Save(w);
    }

    private XElement WriteFolder(PnPProjectFolder f)
    {
        var e = new XElement("Folder", new XAttribute("Guid", f.Guid ?? ""), new XAttribute("Name", f.Name ?? ""),
            new XAttribute("TemplateFile", Rel(f.TemplateFile)), new XAttribute("PromptForTemplate", f.PromptForTemplate ? "true" : "false"));
        foreach (var c in f.Children.OfType<PnPProjectFolder>()) e.Add(WriteFolder(c));
        return e;
    }

    internal string Full(string path) => Path.GetFullPath(Path.Combine(ProjectFolderPath, path ?? ""));
    internal string FullOrEmpty(string path) => string.IsNullOrEmpty(path) ? "" : Full(path);
    internal string Rel(string path) => string.IsNullOrEmpty(path) ? "" : new FileHelper(ProjectFolderPath, path).RelativeFileName;
}

/// <summary>The parts of a project by name ("PnId", "Piping", ...), in project order.</summary>
public class PlantProjectParts : IEnumerable<Project>
{
    private readonly List<Project> _parts = new();

    /// <summary>The part of that name (ignoring case), or null.</summary>
    public Project this[string name] => _parts.FirstOrDefault(p => string.Equals(p.PartName, name, StringComparison.OrdinalIgnoreCase));
    internal int Count => _parts.Count;
    internal void Add(Project p) => _parts.Add(p);
    public IEnumerator<Project> GetEnumerator() => _parts.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
