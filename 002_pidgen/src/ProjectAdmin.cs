/*
 * Creates a new Plant 3D project on disk from a template project, and lists or adds properties on
 * a P&ID class of the open project. CreateProject checks its inputs, builds the folder layout,
 * then loads or reuses the template. It creates the project with a SQLite database link and a
 * folder for each template part. Optional setup steps run through Try, so a failure in one of them
 * becomes a log note instead of aborting the run. The project is saved once so spec items can be
 * built from the copied spec files, and saved again after drawing folders are copied.
 * ListClassProperties and AddClassProperties both start from ClassTable, which throws unless a
 * project with a PnId part is open.
 */
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.P3dProjectParts;
using Autodesk.ProcessPower.PnPProjectSetup;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.PlantInstance;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace pidgen;

/// <summary>Creating the single Plant 3D project of a run and a few project-administration jobs.</summary>
internal static class ProjectAdmin
{
    private const StringComparison OIC = StringComparison.OrdinalIgnoreCase;

    // ---------------------------------------------------------------- create_project

    public static object CreateProject(string name, string parentFolder, string templateXml,
                                       string? description, Log log)
    {
        // The name becomes a folder under parentFolder, so blank names and names with characters
        // Path rejects in file names are refused before anything is created.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ApiException("Give a project name without path characters.");
        if (!Directory.Exists(parentFolder))
            throw new ApiException($"Folder not found: {parentFolder}");
        // A folder given as the template is taken to hold Project.xml, so both "C:\Tmpl" and
        // "C:\Tmpl\Project.xml" work.
        if (Directory.Exists(templateXml)) templateXml = Path.Combine(templateXml, "Project.xml");
        if (!File.Exists(templateXml))
            throw new ApiException($"Template project not found: {templateXml}");
        string projDir = Path.Combine(parentFolder, name);
        // An existing but empty folder is accepted; only a folder that already has entries is
        // refused.
        if (Directory.Exists(projDir) && Directory.EnumerateFileSystemEntries(projDir).Any())
            throw new ApiException($"{projDir} already exists and is not empty.");

        Directory.CreateDirectory(projDir);
        string pidDwg = Path.Combine(projDir, "PID DWG");
        string p3dModels = Path.Combine(projDir, "Plant 3D Models");
        string miscDir = Path.Combine(projDir, "Related Files");
        string specDir = Path.Combine(projDir, "Spec Sheets");
        string orthoDir = Path.Combine(projDir, "Orthos", "DWGs");
        foreach (var d in new[] { pidDwg, p3dModels, miscDir, specDir, orthoDir })
            Directory.CreateDirectory(d);

        // Install folder for the current UI culture (for example a subfolder named "en-US");
        // isometric, ortho and spec files fall back to it when the template has none.
        string acadPath = Path.Combine(RegUtils.GetLocalMachineVerticalEnvPath(),
                                       System.Globalization.CultureInfo.CurrentUICulture.Name);

        // A template that is already the current project is reused in place (and never
        // closed); otherwise it is loaded for the duration of this call and released afterwards.
        PlantProject? current = PlantApplication.CurrentProject;
        bool ownsTemplate = false;
        PlantProject tmpl;
        // The file names are compared as strings, ignoring case, so the same template reached
        // through a different path spelling is loaded a second time rather than reused.
        if (current != null && string.Equals(current.FileName, templateXml, StringComparison.OrdinalIgnoreCase))
        {
            tmpl = current;
        }
        else
        {
            tmpl = PlantProject.LoadProject(templateXml, true) ?? throw new ApiException("Plant 3D could not load the template project.");
            // Records that this call loaded the template and must close it in the finally block.
            ownsTemplate = true;
        }

        PlantProject? proj = null;
        try
        {
            var pnidTmpl = tmpl.ProjectParts["PnId"];
            var pipingTmpl = tmpl.ProjectParts["Piping"] as PipingProject;
            // An empty or whitespace description falls back to the template's P&ID description, or
            // to "" when the template has no PnId part.
            if (string.IsNullOrWhiteSpace(description)) description = pnidTmpl?.ProjectDescription ?? string.Empty;

            var dbLinks = new Dictionary<string, PnPDatabaseLink>(StringComparer.InvariantCultureIgnoreCase);
            var elements = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            var partNames = new List<string>();
            // Every part of the template gets a database link and a folder.
            foreach (Project part in tmpl.ProjectParts)
            {
                string pn = tmpl.ProjectPartName(part);
                partNames.Add(pn);
                dbLinks[pn] = new PnPDatabaseLink
                {
                    DatabaseEngine = PnPDatabase.SQLiteEngineClass,
                };
                // The P&ID part's database file is ProcessPower.dcf; any other part uses its own
                // name, for example Piping.dcf.
                dbLinks[pn].Add("Data Source", Path.Combine(projDir, (pn.Equals("PnId", StringComparison.OrdinalIgnoreCase) ? "ProcessPower" : pn) + ".dcf"));
                // PnId drawings go to "PID DWG", Ortho to "Orthos\DWGs" and Misc to "Related
                // Files"; every other part, Piping included, uses "Plant 3D Models".
                elements[pn] = pn.Equals("PnId", StringComparison.OrdinalIgnoreCase) ? pidDwg
                             : pn.Equals("Ortho", StringComparison.OrdinalIgnoreCase) ? orthoDir
                             : pn.Equals("Misc", StringComparison.OrdinalIgnoreCase) ? miscDir : p3dModels;
            }
            log.Info($"Creating project parts ({string.Join(", ", partNames)}) from template {tmpl.Name}.");

            proj = PlantProject.CreateProject(name, description, projDir, false, elements, dbLinks, tmpl);
            // Registers the spec, ortho and related-file folders with the project; they were
            // created on disk above.
            proj.ProjectPartDirectories.Add("SpecSheets", new FileHelper(projDir, specDir));
            proj.ProjectPartDirectories.Add("Ortho", new FileHelper(projDir, orthoDir));
            proj.ProjectPartDirectories.Add("Related Files", new FileHelper(projDir, miscDir));
            var pipingProj = proj.ProjectParts["Piping"] as PipingProject;
            if (pipingProj != null)
            {
                // The new piping part takes the template's unit system only when the template has
                // a Piping part.
                if (pipingTmpl != null)
                    ((Project)pipingProj).ProjectUnitsType = ((Project)pipingTmpl).ProjectUnitsType;

                // isometric output directories and settings
                Try(log, "isometric setup", () =>
                    Util.CreateIsometricDirectories(projDir, tmpl.FileName, acadPath, pipingProj, "Isometric"));
                Try(log, "iso defaults", () => Util.DefaultIsoSettings());
                // spec sheets and ortho object codes
                Try(log, "ortho setup", () =>
                {
                    // Ortho folders are copied from the template when that succeeds; otherwise
                    // they are built fresh from the install folder.
                    if (!Util.TryCopyOrthoDirectories(projDir, tmpl.ProjectFolderPath, orthoDir))
                        Util.CreateOrthosDirectories(projDir, acadPath, pipingProj);
                });
                // The template's spec folder is used only when it is set and exists. With no
                // piping template the null-conditional gives null, so the install folder is used.
                string specSrc = !string.IsNullOrEmpty(((Project)pipingTmpl)?.SpecSheetsDirectory)
                                 && Directory.Exists(((Project)pipingTmpl)!.SpecSheetsDirectory)
                    ? ((Project)pipingTmpl)!.SpecSheetsDirectory : acadPath;
                Try(log, "spec sheets copy", () => Util.CopySpecAndCatalogFiles(specSrc, specDir));
                ((Project)pipingProj).SpecSheetsDirectory = specDir;
                // The equipment snapshot folder is created here, since Plant 3D is only given its
                // path.
                string equipDir = Path.Combine(projDir, "Equipment Templates");
                Directory.CreateDirectory(equipDir);
                pipingProj.EquipmentSnapshotDirectory = equipDir;
            }
            // The class mapping files are copied as-is from the template, or from the install.
            foreach (string mapping in new[] { "PIDTo3dClassMapping.xml", "PIDToSpecClassMapping.xml" })
            {
                // Each mapping file is looked for in the template folder first, then in the
                // install. If neither has it, that file is skipped without a note.
                string src = Path.Combine(tmpl.ProjectFolderPath, mapping);
                if (!File.Exists(src)) src = RegUtils.GetAcadVerticalPath(mapping);
                if (File.Exists(src))
                    File.Copy(src, Path.Combine(projDir, mapping), true);
            }

            // Spec items are read from the spec files after this save, which is why the project is
            // saved here and again at the end.
            proj.Save();

            // PipeSpecItemRow rows from the copied spec files, after proj.Save().
            if (pipingProj != null)
                Try(log, "spec items", () => pipingProj.CreateSpecItemsFromSpecFolder());

            foreach (Project part in proj.ProjectParts)
            {
                string pn = proj.ProjectPartName(part);
                // Parts are matched to the template by part name; a part with no counterpart in
                // the template gets no drawing folders.
                Project tp = tmpl.ProjectParts[pn];
                if (tp != null)
                    Try(log, pn + " drawing folders", () => CopyFolderTree(part, part.ProjectDwgDirectory, tp));
            }
            // Clears the read-only flag on every file under the project, including those copied
            // from the template and the install.
            foreach (FileInfo fi in new DirectoryInfo(projDir).GetFiles("*", SearchOption.AllDirectories))
                if ((fi.Attributes & FileAttributes.ReadOnly) != 0)
                    fi.Attributes &= ~FileAttributes.ReadOnly;
            proj.Save();

            // connectionFiles lists only files directly in the project folder, such as the .dcf
            // files, sorted by name.
            return new
            {
                name = proj.Name,
                projectXml = proj.FileName,
                projectFolder = proj.ProjectFolderPath,
                partsCreated = partNames,
                templateUsed = tmpl.Name,
                connectionFiles = Directory.GetFiles(projDir).Select(Path.GetFileName).OrderBy(x => x).ToList(),
                storage = Storage.Describe(projDir),
                notes = log.Notes,
                nextStep = "Call open_project with this folder to work in it.",
            };
        }
        finally
        {
            // The new project is closed whether creation succeeded or not. Exceptions from Close
            // are swallowed so they cannot replace the exception already in flight. The template
            // is closed only when this call loaded it.
            try { proj?.Close(); } catch { }
            if (ownsTemplate) { try { tmpl.Close(); } catch { } }
        }
    }

    /// <summary>
    /// Runs one optional step. Any exception becomes a note "&lt;what&gt; skipped: &lt;type&gt;:
    /// &lt;message&gt;" and creation carries on.
    /// </summary>
    private static void Try(Log log, string what, Action a)
    {
        try { a(); }
        catch (Exception ex) { log.Note($"{what} skipped: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Recreates the template part's drawing folders under the given DWG folder.
    /// </summary>
    private static void CopyFolderTree(Project tgt, string dwgFolderPath, Project template)
    {
        List<PnPProjectItem>? items;
        // If the template part's items cannot be read or are null, no folders are copied; this is
        // not reported.
        try { items = template.ProjectItems; } catch { return; }
        if (items == null) return;
        foreach (var it in items)
            if (it is PnPProjectFolder f) CreateFolder(tgt, string.Empty, dwgFolderPath, f);
    }

    /// <summary>
    /// Recreates one template folder and its subtree. Top-level folders pass an empty parentGuid.
    /// The GUID returned by tgt.CreateFolder becomes the parent of the children, whose paths nest
    /// under this folder's path.
    /// </summary>
    private static void CreateFolder(Project tgt, string parentGuid, string dwgFolderPath, PnPProjectFolder folder)
    {
        string path = Path.Combine(dwgFolderPath, folder.Name);
        string projFolder = tgt.OwnerPlantProject.ProjectFolderPath;
        var f = new PnPProjectFolder
        {
            Name = folder.Name,
            AbsoluteFolderPath = path,
        };
        var fh = new FileHelper(projFolder, path);
        f.RelativeFolderPath = fh.RelativeFileName;
        f.UniversalFileName = fh.UNCFileName;
        // The template drawing keeps its stored name, but its relative and UNC forms are worked
        // out against the new project folder.
        var th = new FileHelper(projFolder, folder.TemplateFile);
        f.TemplateFile = folder.TemplateFile;
        f.TemplateRelativePath = th.RelativeFileName;
        f.TemplateUniversalPath = th.UNCFileName;
        f.PromptForTemplate = folder.PromptForTemplate;
        // The folder is created on disk before it is registered with the project part.
        Directory.CreateDirectory(path);
        string newGuid = tgt.CreateFolder(parentGuid, f);
        foreach (var it in folder.Children)
            if (it is PnPProjectFolder child) CreateFolder(tgt, newGuid, path, child);
    }

    // ---------------------------------------------------------------- class properties

    private static PnPTable ClassTable(string className, out Project pnid)
    {
        // Every class job goes through here, so each one fails with this message when no project
        // is open.
        pnid = PlantApplication.ProjectPart("PnId") ?? throw new ApiException("No Plant 3D project is open.");
        PnPDatabase db = pnid.DataLinksManager.GetPnPDatabase();
        if (!db.Tables.Contains(className))
            throw new ApiException($"No P&ID class named '{className}' in this project (class names are case-sensitive table names, e.g. Instrumentation, ControlValve).");
        return db.Tables[className];
    }

    public static object ListClassProperties(string className)
    {
        PnPTable t = ClassTable(className, out _);
        // Columns declared on the class table itself. AllColumns also holds inherited ones, which
        // report the name of the table that declares them.
        var own = new HashSet<string>(t.Columns.Cast<PnPColumn>().Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        // Attribute lookups return null on failure, so a missing attribute leaves one field empty
        // instead of failing the whole listing; type then falls back to the column's CLR type
        // name.
        string? Attr(string c, string a) { try { return t.GetColumnAttribute(c, a); } catch { return null; } }
        string? TableAttr(string a) { try { return t.GetTableAttributeValue(a); } catch { return null; } }
        // PnPID is left out of the listing.
        return new
        {
            @class = className,
            table = t.BaseTableName,
            tagFormat = TableAttr("TagFormatName"),
            symbol = TableAttr("AnnotationStyleName"),
            properties = t.AllColumns.Cast<PnPColumn>().Where(c => c.Name != "PnPID").Select(c => new
            {
                name = c.Name,
                type = Attr(c.Name, "type") ?? c.ColumnType.Name,
                label = Attr(c.Name, Autodesk.ProcessPower.DataObjects.PnPDatabase.DisplayNameAttribute),
                picklist = Attr(c.Name, "pickListName"),
                addedOnThisClass = own.Contains(c.Name) ? className : c.Table?.Name,
                maxLength = c.Length,
            }).ToList(),
        };
    }

    public static object AddClassProperties(string className, IList<string> names, Log log)
    {
        // An empty or missing list is refused before the project is touched.
        if (names == null || names.Count == 0) throw new ApiException("'properties' must list at least one name.");
        PnPTable t = ClassTable(className, out Project pnid);
        PlantProject db = pnid.OwnerPlantProject;
        var added = new List<string>();
        var existing = new List<string>();
        foreach (string raw in names)
        {
            // Null entries become "" and are rejected by the check below. Each name is checked as
            // the loop reaches it.
            string name = raw?.Trim() ?? "";
            // "Tag_2" passes; "2Tag", "my-prop" and "a b" fail.
            if (name.Length == 0 || !Regex.IsMatch(name, @"^[A-Za-z][A-Za-z0-9_]*$"))
                throw new ApiException($"'{raw}' is not a valid property name (letters, digits and _ only, starting with a letter).");
            // A name already present, whether on this class or inherited, is reported under
            // alreadyPresent and left unchanged.
            if (t.AllColumns.Contains(name)) { existing.Add(name); continue; }
            // new string data Field (PnPStringType)
            t.Columns.Add(new PnPColumn(name, typeof(string), Autodesk.ProcessPower.DataObjects.PnPDatabase.DefaultStringValueLength));
            // The new column is marked as a P&ID string property with an empty default value, and
            // its display name is the property name itself.
            t.SetColumnAttribute(name, "value", "");
            t.SetColumnAttribute(name, "type", "PnPStringType");
            t.SetColumnAttribute(name, Autodesk.ProcessPower.DataObjects.PnPDatabase.DisplayNameAttribute, name);
            t.SetColumnAttribute(name, "isNewCreation", "true");
            try
            {
                // Registers the property name as the localized label for this table's column.
                db.GetStringTableReader().SetLocalizedString(
                    Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType.TableStringTable, t.Name, name, name);
            }
            catch { /* the UI falls back to the column name */ }
            added.Add(name);
            log.Info($"Added {className}.{name} (string).");
        }
        // Nothing is saved when every name was already present. A failure to save the string
        // tables only adds a note; the project save and the reload of every part still run.
        if (added.Count > 0)
        {
            try { db.GetStringTableReader().SaveStringTables(); }
            catch (Exception ex) { log.Note("string tables not saved: " + ex.Message); }
            db.Save();
            foreach (var part in db.ProjectParts) part.Reload();
        }
        // projectSaved is true exactly when at least one property was added.
        return new
        {
            @class = className,
            added,
            alreadyPresent = existing,
            projectSaved = added.Count > 0,
            notes = log.Notes,
        };
    }
}
